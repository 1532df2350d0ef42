namespace SelsaTor.Services;

/// <summary>
/// What an archive distribution has installed: pack hashes by id and, when known, each pack's
/// files relative to the game folder.
/// </summary>
public sealed class DistributionInstallState
{
    public string Channel { get; set; } = "";
    public Dictionary<string, string> Packages { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, List<string>?>? Files { get; set; }
    public bool HasUntrackedFiles { get; set; }
}

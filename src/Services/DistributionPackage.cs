namespace SelsaTor.Services;

/// <summary>
/// One layer of an archive distribution: "base", "music", "mods" or "admin".
/// </summary>
public sealed class DistributionPackage
{
    public string Id { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string Url { get; set; } = "";
}

namespace SelsaTor.Models;

public sealed class PackageInstallState
{
    public string Version { get; set; } = "";

    /// <summary>
    /// Paths relative to the game folder.
    /// </summary>
    public List<string> InstalledFiles { get; set; } = new();
}

namespace SelsaTor.Models;

/// <summary>
/// The installed packages of the live client, keyed by package key (Cache/mods-state.json).
/// </summary>
public sealed class LauncherStateFile
{
    public Dictionary<string, PackageInstallState> Packages { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

namespace SelsaTor.Models;

/// <summary>
/// One entry of the mods manifest. Source is "Thunderstore" or the launcher's own zip packages.
/// </summary>
public sealed class ModPackage
{
    public string Name { get; set; } = "";
    public string Source { get; set; } = "";
    public string Version { get; set; } = "";
    public string Url { get; set; } = "";
}

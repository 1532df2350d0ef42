/*
 * Mods manifest: the list of package entries, empty until filled.
 */
namespace SelsaTor.Models;

public sealed class ModsManifest
{
    public List<ModPackage> Packages { get; set; } = new();
}

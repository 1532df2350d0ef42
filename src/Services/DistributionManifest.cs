/*
 * Manifest of an archive distribution: its version and its packs.
 */
namespace SelsaTor.Services;

public sealed class DistributionManifest
{
    public string Version { get; set; } = "";
    public List<DistributionPackage> Packages { get; set; } = new();
}

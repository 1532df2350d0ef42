using System.IO;
using System.Text.Json;

namespace SelsaTor.Services;

/// <summary>
/// Reads and writes the install state of an archive distribution, kept in the game folder as
/// .zaltevo-packages.json.
/// </summary>
public static class DistributionPackages
{
    private const string StateFileName = ".zaltevo-packages.json";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// Null when nothing is recorded, when the file cannot be read as a state, or when it belongs
    /// to another channel: each of these means a full install.
    /// </summary>
    public static DistributionInstallState? ReadState(string gamePath, string channel)
    {
        var path = Path.Combine(gamePath, StateFileName);
        if (!File.Exists(path)) return null;
        DistributionInstallState? state;
        try { state = JsonSerializer.Deserialize<DistributionInstallState>(File.ReadAllText(path), JsonOptions); }
        catch (JsonException) { return null; }
        return state != null && state.Channel == channel ? state : null;
    }

    public static void WriteState(string gamePath, string channel, IReadOnlyList<DistributionPackage> selected,
        Dictionary<string, List<string>?> files, bool preservesUntracked)
    {
        var state = new DistributionInstallState
        {
            Channel = channel,
            Packages = selected.ToDictionary(package => package.Id, package => package.Sha256, StringComparer.Ordinal),
            Files = files,
            HasUntrackedFiles = preservesUntracked
        };
        var path = InstallationStorage.ChildPath(gamePath, StateFileName);
        // Written beside the target then moved over it, so a crash never leaves half a state.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(state, JsonOptions));
        File.Move(path + ".tmp", path, overwrite: true);
    }

    public static void ValidateRelativePath(string path)
    {
        var segments = path.Split('/', '\\');
        if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path) || path.Contains(':') ||
            segments.Any(segment => segment == ".."))
            throw new InvalidDataException($"Chemin de pack invalide : {path}");
    }

    /// <summary>
    /// Copies the protected files of the current install over the staged one, so a full install
    /// keeps the player's settings. Links are not followed.
    /// </summary>
    public static void PreserveProtectedFiles(string gamePath, string stagingGamePath, Func<string, bool> isProtected)
    {
        if (!Directory.Exists(gamePath)) return;
        var options = new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint };
        foreach (var file in Directory.EnumerateFiles(gamePath, "*", options))
        {
            var relative = Path.GetRelativePath(gamePath, file);
            if (!isProtected(relative)) continue;
            var target = InstallationStorage.ChildPath(stagingGamePath, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
        }
    }
}

/*
 * Plans and applies an update of a game directory from layered packages, comparing the selected
 * packages with the install state saved for the channel. The constructor splits the selection into
 * changed packages (new hash or newly added) and removed ones, and decides whether a full install
 * is required. Callers loop, taking NextDownloads and registering each extracted package through
 * AddPrepared, until nothing is left to fetch. ApplyPatch then deletes and moves files, and
 * WriteState records the new inventories.
 */
using System.IO;

namespace SelsaTor.Services;

public sealed class DistributionUpdate
{
    /// <summary>
    /// Order matters: Owner scans from the end, so admin wins over mods, mods over music and music
    /// over base when several packs list the same path. Only these ids get their previous file
    /// lists loaded.
    /// </summary>
    public static readonly string[] Layers = ["base", "music", "mods", "admin"];

    private readonly string _gamePath;
    private readonly string _channel;
    private readonly IReadOnlyList<DistributionPackage> _selected;
    private readonly DistributionInstallState? _previous;
    /// <summary>
    /// Packages registered by AddPrepared, keyed by id; their files sit under the prepared
    /// directory until ApplyPatch moves them.
    /// </summary>
    private readonly Dictionary<string, PreparedPack> _prepared = new(StringComparer.Ordinal);
    /// <summary>
    /// Saved inventories, kept only for layer ids still listed as installed; paths compare
    /// case-insensitively.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _previousFiles = new(StringComparer.Ordinal);
    private readonly HashSet<string> _changed;
    private readonly HashSet<string> _removed;

    public bool FullInstall { get; }
    public bool HasChanges => FullInstall || _changed.Count > 0 || _removed.Count > 0;

    /// <summary>
    /// True when the saved state already flagged untracked files, or when a changed package was
    /// installed before without a saved file list, so its old files cannot be identified and stay
    /// on disk.
    /// </summary>
    public bool PreservesUntrackedFiles => !FullInstall &&
                                           (_previous?.HasUntrackedFiles == true ||
                                            _changed.Any(id => _previous!.Packages.ContainsKey(id) && !_previousFiles.ContainsKey(id)));

    public DistributionUpdate(string gamePath, string channel, IReadOnlyList<DistributionPackage> selected, bool forceFull)
    {
        _gamePath = gamePath;
        _channel = channel;
        _selected = selected;
        _previous = DistributionPackages.ReadState(gamePath, channel);
        if (_previous?.Files != null)
        {
            foreach (var value in _previous.Files)
                if (Layers.Contains(value.Key) && value.Value != null && _previous.Packages.ContainsKey(value.Key))
                {
                    foreach (var path in value.Value) DistributionPackages.ValidateRelativePath(path);
                    _previousFiles[value.Key] = value.Value.ToHashSet(StringComparer.OrdinalIgnoreCase);
                }
        }
        // Packages never installed before also count as changed, because SameHash fails when the
        // id is absent.
        _changed = selected.Where(package => !SameHash(package.Id, package.Sha256)).Select(package => package.Id).ToHashSet(StringComparer.Ordinal);
        _removed = (_previous?.Packages.Keys ?? Enumerable.Empty<string>()).Where(id => !selected.Any(package => package.Id == id)).ToHashSet(StringComparer.Ordinal);
        // A removed package with no inventory forces a full install, since the files it left
        // behind cannot be known.
        FullInstall = forceFull || !File.Exists(Path.Combine(gamePath, "valheim.exe")) || _previous == null ||
                      _changed.Contains("base") || _removed.Any(id => !_previousFiles.ContainsKey(id));
    }

    private bool SameHash(string id, string hash)
    {
        return _previous != null && _previous.Packages.TryGetValue(id, out var installed) &&
               string.Equals(installed, hash, StringComparison.OrdinalIgnoreCase);
    }

    public void AddPrepared(DistributionPackage package, string directory, List<string> files)
    {
        // The package must match a selected entry by both id and hash; registering the same id
        // twice throws from Dictionary.Add.
        if (!_selected.Any(p => p.Id == package.Id && p.Sha256 == package.Sha256))
            throw new InvalidDataException("Pack préparé absent de la sélection.");
        foreach (var path in files) DistributionPackages.ValidateRelativePath(path);
        _prepared.Add(package.Id, new PreparedPack(directory, files, files.ToHashSet(StringComparer.OrdinalIgnoreCase)));
    }

    public List<string>? ReusableFiles(string id)
    {
        // Null for changed packages, unknown or empty inventories, or when any listed file is
        // missing on disk; otherwise the sorted list lets the caller skip a download.
        if (_changed.Contains(id) || !_previousFiles.TryGetValue(id, out var files) || files.Count == 0) return null;
        return files.All(path => File.Exists(InstallationStorage.ChildPath(_gamePath, path)))
            ? files.OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToList()
            : null;
    }

    private HashSet<string>? NewFiles(string id)
    {
        // Null means the new contents are unknown: a changed package not yet prepared, or an
        // unchanged one without a saved inventory.
        if (_prepared.TryGetValue(id, out var prepared)) return prepared.FileSet;
        return _changed.Contains(id) ? null : _previousFiles.GetValueOrDefault(id);
    }

    private HashSet<string>? OldFiles(string id)
    {
        // An unchanged package without a saved inventory falls back to its prepared set, since an
        // identical hash implies identical contents; a changed one without a saved list yields
        // null.
        return _previousFiles.TryGetValue(id, out var old) ? old : _changed.Contains(id) ? null : _prepared.TryGetValue(id, out var prepared) ? prepared.FileSet : null;
    }

    private HashSet<string> AffectedFiles()
    {
        HashSet<string> result = new(StringComparer.OrdinalIgnoreCase);
        // For a changed package without a saved inventory, only its new files are collected.
        foreach (var id in _changed.Concat(_removed))
        {
            if (OldFiles(id) is { } old) result.UnionWith(old);
            if (_changed.Contains(id) && _prepared.TryGetValue(id, out var prepared)) result.UnionWith(prepared.FileSet);
        }
        return result;
    }

    private (string? Owner, bool Incomplete) Owner(string path, bool before)
    {
        // Returns the highest selected layer listing the path; a selected layer with an unknown
        // file set ends the search as incomplete, since it might hold the path.
        foreach (var id in Layers.Reverse())
        {
            var selected = before ? _previous?.Packages.ContainsKey(id) == true : _selected.Any(p => p.Id == id);
            if (!selected) continue;
            var files = before ? OldFiles(id) : NewFiles(id);
            if (files == null) return (id, true);
            if (files.Contains(path)) return (id, false);
        }
        return (null, false);
    }

    public List<DistributionPackage> NextDownloads(Func<string, bool> isProtected)
    {
        // Changed packages are fetched first; only once all are prepared can the owner of each
        // affected path be resolved.
        if (FullInstall) return _selected.Where(p => !_prepared.ContainsKey(p.Id)).ToList();
        var coarse = _selected.Where(p => _changed.Contains(p.Id) && !_prepared.ContainsKey(p.Id)).ToList();
        if (coarse.Count > 0) return coarse;
        HashSet<string> needed = new(StringComparer.Ordinal);
        foreach (var path in AffectedFiles())
        {
            if (isProtected(path) && File.Exists(InstallationStorage.ChildPath(_gamePath, path))) continue;
            var newOwner = Owner(path, false);
            if (newOwner.Incomplete) needed.Add(newOwner.Owner!);
            else if (newOwner.Owner != null && !_prepared.ContainsKey(newOwner.Owner))
            {
                // An unchanged pack is fetched again when it now owns a path another layer owned
                // before, or whose file is missing. Example: base and mods both list a path and
                // mods is removed; the new owner base differs from the old owner mods, so base is
                // added.
                var oldOwner = Owner(path, true);
                if (oldOwner.Incomplete || oldOwner.Owner != newOwner.Owner || !File.Exists(InstallationStorage.ChildPath(_gamePath, path)))
                    needed.Add(newOwner.Owner);
            }
        }
        return _selected.Where(p => needed.Contains(p.Id) && !_prepared.ContainsKey(p.Id)).ToList();
    }

    public void WriteState(string gamePath)
    {
        Dictionary<string, List<string>?> files = new(StringComparer.Ordinal);
        foreach (var package in _selected)
        {
            // Prepared packages keep their given file order, reused inventories are written
            // sorted, and a package with neither gets no entry.
            if (_prepared.TryGetValue(package.Id, out var prepared)) files[package.Id] = prepared.Files;
            else if (_previousFiles.TryGetValue(package.Id, out var old))
                files[package.Id] = old.OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToList();
        }
        DistributionPackages.WriteState(gamePath, _channel, _selected, files, PreservesUntrackedFiles);
    }

    public void ApplyPatch(Func<string, bool> isProtected)
    {
        // Refuses to run until every needed package is prepared, so ownership below never rests on
        // an unknown inventory.
        if (FullInstall || NextDownloads(isProtected).Count > 0)
            throw new InvalidOperationException("Les packs nécessaires ne sont pas tous prêts.");
        List<string> deletions = new();
        List<(string Source, string Target)> installs = new();
        foreach (var relative in AffectedFiles())
        {
            if (relative.Equals(".zaltevo-packages.json", StringComparison.OrdinalIgnoreCase) ||
                relative.Equals("zaltevo.version", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Un pack ne peut pas remplacer le suivi d'installation.");
            var target = InstallationStorage.ChildPath(_gamePath, relative);
            if (isProtected(relative) && File.Exists(target)) continue;
            var owner = Owner(relative, false);
            if (owner.Incomplete) throw new InvalidDataException("Inventaire du pack incomplet.");
            // No remaining owner means deletion; an owner that is not prepared already has the
            // right file on disk, so nothing is done for that path.
            if (owner.Owner == null) deletions.Add(target);
            else if (_prepared.TryGetValue(owner.Owner, out var prepared))
            {
                var source = InstallationStorage.ChildPath(prepared.Directory, relative);
                if (!File.Exists(source)) throw new InvalidDataException($"Fichier préparé absent : {relative}.");
                installs.Add((source, target));
            }
        }
        foreach (var file in deletions)
        {
            InstallationStorage.DeleteFile(file);
            RemoveEmptyParents(Path.GetDirectoryName(file)!);
        }
        foreach (var (source, target) in installs)
        {
            // The existing target is removed first because File.Move without overwrite fails when
            // the target exists.
            InstallationStorage.DeleteFile(target);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Move(source, target);
        }
        WriteState(_gamePath);
    }

    private void RemoveEmptyParents(string directory)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_gamePath));
        // Stops at the game root, so the root itself is never removed, or at the first missing or
        // non-empty directory.
        while (!string.Equals(directory, root, StringComparison.OrdinalIgnoreCase))
        {
            var safe = InstallationStorage.ChildPath(root, Path.GetRelativePath(root, directory));
            if (!Directory.Exists(safe) || Directory.EnumerateFileSystemEntries(safe).Any()) return;
            Directory.Delete(safe);
            directory = Path.GetDirectoryName(safe)!;
        }
    }

    private sealed record PreparedPack(string Directory, List<string> Files, HashSet<string> FileSet);
}

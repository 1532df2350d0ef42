/*
 * Keeps file operations for an install inside one root folder and refuses paths that leave it or
 * pass through a reparse point (link or junction). NormalizeRoot checks the root, and ChildPath
 * checks every relative path below it; GamePath, Activate, the delete helpers and cleanup all
 * resolve paths through ChildPath. A pending marker in Cache flags an interrupted install. It is
 * written before a game folder is deleted or replaced, and MarkComplete removes it. Workspace and
 * CleanupLegacy each hold an exclusive lock file on the root while they clean leftovers, and
 * Workspace keeps one transient install folder until Close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SelsaTor.Services;

public static class InstallationStorage
{
    /// <summary>
    /// GamePath accepts only these three channel names, compared case-sensitively.
    /// </summary>
    private static readonly string[] GameFolders = ["Valheim", "Concours", "Zaltevo"];
    private static readonly Regex OldInstall = new(@"^(Valheim|Concours|Zaltevo)[-_]\d{8}[_-]?\d{6,9}([_-][a-f0-9]{32})?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex OldProtected = new(@"^\d{8}_\d{6}([_-][a-f0-9]{32})?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex OldStage = new(@"^(Client|concours|alpha)_\d{8}_\d{6}_[a-f0-9]{32}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches the names Workspace gives its transient folders ("install-" plus a Guid in N
    /// format), so pruning Cache\Transient removes folders left by earlier sessions.
    /// </summary>
    private static readonly Regex WorkName = new(@"^install-[a-f0-9]{32}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Pack archives named base, mods or admin with a 64-hex-digit hash, optionally ending in
    /// .download; one found in a distribution folder makes the root count as recognized.
    /// </summary>
    private static readonly Regex OldPack = new(@"^(base|mods|admin)-[a-f0-9]{64}\.zip(\.download)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The root must be absolute, must not be a drive root, and must not itself be a reparse point.
    /// A trailing separator is removed, so "D:\Zaltevo\" becomes "D:\Zaltevo".
    /// </summary>
    public static string NormalizeRoot(string root)
    {
        if (!Path.IsPathFullyQualified(root))
            throw new IOException("Choisis un chemin d'installation complet.");
        var normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        // A drive root such as "D:\" equals its own path root here and is refused.
        if (string.Equals(normalized, Path.TrimEndingDirectorySeparator(Path.GetPathRoot(normalized)!), StringComparison.OrdinalIgnoreCase))
            throw new IOException("Choisis un dossier Zaltevo, pas la racine d'un disque.");
        // Attributes returns null for a missing folder, so a root that does not exist yet passes
        // and can be created later.
        if (Attributes(normalized) is { } attributes && attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("Le dossier Zaltevo doit être un dossier réel, pas un lien ou une jonction.");
        return normalized;
    }

    /// <summary>
    /// Resolves relative under the normalized root, then walks from the root one segment at a time
    /// and refuses any existing segment that is a reparse point, so a junction cannot redirect a
    /// delete outside the root. With allowLeafLink the last segment is not checked, which lets
    /// callers remove a link itself. An empty or "." relative resolves to the root and is refused.
    /// </summary>
    public static string ChildPath(string root, string relative, bool allowLeafLink = false)
    {
        root = NormalizeRoot(root);
        var path = Path.GetFullPath(Path.Combine(root, relative));
        // Comparing against the root with its separator appended makes "D:\Zaltevo2" fail for the
        // root "D:\Zaltevo".
        if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Chemin hors du dossier Zaltevo.");
        var current = root;
        // Example: root "D:\Zaltevo" and relative "Game\Valheim" give segments "Game" and
        // "Valheim", checked as "D:\Zaltevo\Game" and then "D:\Zaltevo\Game\Valheim".
        var segments = Path.GetRelativePath(root, path).Split(Path.DirectorySeparatorChar);
        for (var index = 0; index < segments.Length; index++)
        {
            current = Path.Combine(current, segments[index]);
            if (allowLeafLink && index == segments.Length - 1)
                break;
            // Segments that do not exist are skipped, so paths yet to be created are accepted.
            if (Attributes(current) is { } attributes && attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException($"Nettoyage refusé à travers un lien ou une jonction : {current}");
        }
        return path;
    }

    public static string GamePath(string root, string folder, bool allowLeafLink = false)
    {
        if (!GameFolders.Contains(folder, StringComparer.Ordinal))
            throw new IOException("Canal d'installation inconnu.");
        return ChildPath(root, Path.Combine("Game", folder), allowLeafLink);
    }

    private static string PendingPath(string root, string folder)
    {
        // Called only to reject an unknown channel before a marker path is built; its result is
        // discarded.
        GamePath(root, folder, allowLeafLink: true);
        return ChildPath(root, Path.Combine("Cache", $"install-{folder}.pending"));
    }

    /// <summary>
    /// A leftover marker means an earlier install or delete for this channel never reached
    /// MarkComplete.
    /// </summary>
    public static bool RequiresRepair(string root, string folder) => File.Exists(PendingPath(root, folder));

    public static void MarkIncomplete(string root, string folder)
    {
        var path = PendingPath(root, folder);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "Une installation a été interrompue. Réinstaller les packs.");
    }

    public static void MarkComplete(string root, string folder) => DeleteFile(PendingPath(root, folder));

    public static void DeleteGame(string root, string folder)
    {
        // The marker is written first and left in place, so a crash partway through the delete
        // still flags the channel for repair.
        MarkIncomplete(root, folder);
        DeleteTree(GamePath(root, folder, allowLeafLink: true));
    }

    /// <summary>
    /// The source must lie under Cache\Transient and contain valheim.exe. The pending marker is
    /// written before the old folder is deleted and stays afterwards; the caller clears it with
    /// MarkComplete.
    /// </summary>
    public static void Activate(string preparedGamePath, string root, string folder)
    {
        var destination = GamePath(root, folder);
        // Passing the path through GetRelativePath makes ChildPath re-check an absolute source,
        // and any source outside the root is refused.
        var source = ChildPath(root, Path.GetRelativePath(root, preparedGamePath));
        if (!source.StartsWith(ChildPath(root, Path.Combine("Cache", "Transient")) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || !File.Exists(Path.Combine(source, "valheim.exe")))
            throw new InvalidDataException("Le client préparé doit contenir valheim.exe dans l'espace temporaire Zaltevo.");
        MarkIncomplete(root, folder);
        // Directory.Move fails if the destination exists, so any previous install is removed
        // first.
        DeleteTree(destination);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        Directory.Move(source, destination);
    }

    public static void DeleteFile(string path)
    {
        // A missing path is a no-op.
        if (Attributes(path) is not { } attributes)
            return;
        // Read-only is cleared so File.Delete does not fail on it; a reparse point's attributes
        // are left as they are.
        if (!attributes.HasFlag(FileAttributes.ReparsePoint) && attributes.HasFlag(FileAttributes.ReadOnly))
            File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
        File.Delete(path);
    }

    /// <summary>
    /// Deletes depth-first, entries before their folder. A directory that is a reparse point is
    /// removed as a link without listing its contents, so the junction's target is untouched.
    /// </summary>
    private static void DeleteTree(string path)
    {
        if (Attributes(path) is not { } attributes)
            return;
        if (!attributes.HasFlag(FileAttributes.Directory))
            DeleteFile(path);
        else
        {
            if (!attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                foreach (var item in Directory.EnumerateFileSystemEntries(path))
                    DeleteTree(item);
                if (attributes.HasFlag(FileAttributes.ReadOnly))
                    File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
            }
            Directory.Delete(path, recursive: false);
        }
    }

    /// <summary>
    /// Returns null when the path or a parent folder is missing; other errors, such as access
    /// denied, propagate.
    /// </summary>
    private static FileAttributes? Attributes(string path)
    {
        try { return File.GetAttributes(path); }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
    }

    /// <summary>
    /// Holds the root lock from construction until Close. The lock file is opened with
    /// FileShare.None, so only one Workspace or CleanupLegacy can work on a root at a time.
    /// Construction cleans leftovers, writes the storage tag file that RecognizedRoot later
    /// accepts, and creates a fresh transient folder. The lock is released only by Close.
    /// </summary>
    public sealed class Workspace
    {
        private readonly FileStream _lease;
        private bool _closed;
        public string Root { get; }
        public string Path { get; }
        /// <summary>
        /// Paths cleanup could not remove; construction still succeeds when the list has entries.
        /// </summary>
        public List<string> CleanupFailures { get; }

        public Workspace(string root)
        {
            Root = NormalizeRoot(root);
            _lease = AcquireRoot(Root);
            try
            {
                CleanupFailures = CleanupUnderLease(Root);
                File.WriteAllText(ChildPath(Root, System.IO.Path.Combine("Cache", ".zaltevo-storage")), "temporary-only-v1");
                Path = ChildPath(Root, System.IO.Path.Combine("Cache", "Transient", "install-" + Guid.NewGuid().ToString("N")));
                Directory.CreateDirectory(Path);
            }
            catch
            {
                // If a step after locking fails, the lock is released before rethrowing, because
                // no object exists that could be closed.
                _lease.Dispose();
                throw;
            }
        }

        public void DeleteFile(string path)
        {
            if (_closed) throw new ObjectDisposedException(nameof(Workspace));
            // Paths outside the workspace folder are refused, and a link as the final entry is
            // removed itself.
            InstallationStorage.DeleteFile(ChildPath(Path, System.IO.Path.GetRelativePath(Path, path), allowLeafLink: true));
        }

        public void Close()
        {
            if (_closed) return;
            // The workspace is marked closed and the lock released even when the deletion throws;
            // a second Close does nothing.
            try
            {
                DeleteTree(ChildPath(Root, System.IO.Path.GetRelativePath(Root, Path), allowLeafLink: true));
                var transient = System.IO.Path.GetDirectoryName(Path)!;
                // Transient is removed only when empty, so other workspaces' folders inside it are
                // kept.
                if (Directory.Exists(transient) && !Directory.EnumerateFileSystemEntries(transient).Any())
                    Directory.Delete(transient);
            }
            finally { _closed = true; _lease.Dispose(); }
        }
    }

    private static FileStream AcquireRoot(string root)
    {
        Directory.CreateDirectory(ChildPath(root, "Cache"));
        try
        {
            // While this stream is held, any other open of the lock file fails, and that
            // IOException is reported as a busy root. OpenOrCreate reuses an existing lock file.
            return new FileStream(ChildPath(root, Path.Combine("Cache", ".zaltevo-install.lock")), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException ex)
        {
            throw new IOException("Une autre opération utilise ce dossier Zaltevo. Ferme l'autre launcher ou attends sa fin.", ex);
        }
    }

    /// <summary>
    /// Treats the root as one this launcher created when it finds the tag file, a known state file,
    /// a game folder, a client download or an old pack archive. Only a recognized root gets the
    /// broader deletions in cleanup.
    /// </summary>
    private static bool RecognizedRoot(string root)
    {
        if (File.Exists(ChildPath(root, Path.Combine("Cache", ".zaltevo-storage"))))
            return true;
        if (new[] { "mods-state.json", "client-state.json", "hd-pack-state.json" }.Any(name => File.Exists(ChildPath(root, Path.Combine("Cache", name)))))
            return true;
        if (GameFolders.Any(folder => Directory.Exists(GamePath(root, folder, allowLeafLink: true))))
            return true;
        if (File.Exists(ChildPath(root, Path.Combine("Downloads", "zaltevo-client.zip"), allowLeafLink: true))
            || File.Exists(ChildPath(root, Path.Combine("Downloads", "zaltevo-client.zip.download"), allowLeafLink: true)))
            return true;
        foreach (var distribution in new[] { "concours", "alpha" })
        {
            var path = ChildPath(root, Path.Combine("Downloads", "Distributions", distribution));
            if (Directory.Exists(path) && Directory.EnumerateFiles(path).Any(file => OldPack.IsMatch(Path.GetFileName(file))))
                return true;
        }
        return false;
    }

    public static List<string> CleanupLegacy(string root)
    {
        root = NormalizeRoot(root);
        // A missing root returns an empty list and nothing is created.
        if (!Directory.Exists(root))
            return new List<string>();
        using var _ = AcquireRoot(root);
        return CleanupUnderLease(root);
    }

    /// <summary>
    /// Expects the caller to hold the root lock. Each step runs through Run, which records the
    /// affected path on IO or access errors and carries on, so one failure does not stop later
    /// steps.
    /// </summary>
    private static List<string> CleanupUnderLease(string root)
    {
        var failures = new List<string>();
        var owned = false;
        void Run(Action action, string relative)
        {
            try { action(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { failures.Add(Path.Combine(root, relative)); }
        }
        void DeleteOwn(string relative) => Run(() => DeleteTree(ChildPath(root, relative, allowLeafLink: true)), relative);
        // Deletes only entries whose names match, then removes the folder if it is now empty.
        void Prune(string relative, Regex names)
        {
            Run(() =>
            {
            var path = ChildPath(root, relative);
            if (!Directory.Exists(path)) return;
            foreach (var item in Directory.EnumerateFileSystemEntries(path))
                if (names.IsMatch(Path.GetFileName(item))) DeleteOwn(Path.GetRelativePath(root, item));
            if (!Directory.EnumerateFileSystemEntries(path).Any()) Directory.Delete(path);
            }, relative);
        }

        // If recognition throws, owned stays false and only the three narrow prunes below run.
        Run(() => owned = RecognizedRoot(root), "Cache");
        Prune(Path.Combine("Cache", "Transient"), WorkName);
        Prune(Path.Combine("Cache", "Staging"), OldStage);
        Prune("Quarantine", OldInstall);
        // An unrecognized root stops here, so folders that may belong to something else are not
        // emptied.
        if (!owned)
            return failures;
        Prune(Path.Combine("Backups", "Protected"), OldProtected);
        Run(() => DeleteTree(ChildPath(root, Path.Combine("Backups", "HdPackBase"), allowLeafLink: true)), Path.Combine("Backups", "HdPackBase"));
        // Three names times two suffixes give six paths, from "Downloads\zaltevo-client.zip" to
        // "Downloads\zaltevo-alpha.zip.download".
        foreach (var installerName in new[] { "zaltevo-client.zip", "concours.zip", "zaltevo-alpha.zip" })
            foreach (var suffix in new[] { "", ".download" })
            {
                var relative = Path.Combine("Downloads", installerName + suffix);
                Run(() => DeleteFile(ChildPath(root, relative, allowLeafLink: true)), relative);
            }
        foreach (var relative in new[] { "Downloads/Mods", "Downloads/AdminMods", "Downloads/HdPack", "Downloads/Distributions/concours", "Downloads/Distributions/alpha" })
        {
            Run(() =>
            {
                // The list uses "/", which is turned into the platform separator before the path
                // is resolved.
                var path = ChildPath(root, relative.Replace('/', Path.DirectorySeparatorChar));
                if (!Directory.Exists(path)) return;
                foreach (var file in Directory.EnumerateFiles(path))
                    if (file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".zip.download", StringComparison.OrdinalIgnoreCase))
                        Run(() => DeleteFile(ChildPath(root, Path.GetRelativePath(root, file), allowLeafLink: true)), Path.GetRelativePath(root, file));
                if (!Directory.EnumerateFileSystemEntries(path).Any()) Directory.Delete(path);
            }, relative);
        }
        // Children come before their parents, so "Downloads\Distributions" is removed before
        // "Downloads" is checked for emptiness.
        foreach (var relative in new[] { "Downloads/Distributions", "Downloads", "Backups/Protected", "Backups", "Cache/Transient" })
        {
            Run(() =>
            {
                var path = ChildPath(root, relative.Replace('/', Path.DirectorySeparatorChar));
                if (Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any()) Directory.Delete(path);
            }, relative);
        }
        return failures;
    }
}

/*
 * Checks InstallationStorage against real folders made with TempFolder. Path helpers must refuse
 * names that leave the root. A root holds one open workspace at a time, and only a game folder
 * inside it can be activated into Game/<name>. An activated game needs repair until marked
 * complete. Legacy cleanup deletes downloads only when the cache holds the expected marker.
 */
using SelsaTor.Services;

namespace SelsaTor.Tests;

public class InstallationStorageTests
{
    [Fact]
    public void PathsStayInsideTheRoot()
    {
        using var temp = new TempFolder();
        Assert.Throws<IOException>(() => InstallationStorage.NormalizeRoot("Zaltevo"));
        // ChildPath must refuse both a parent segment and ".", because neither resolves to a
        // proper child folder of the root.
        Assert.Throws<IOException>(() => InstallationStorage.ChildPath(temp.Path, "../outside"));
        Assert.Throws<IOException>(() => InstallationStorage.ChildPath(temp.Path, "."));
        Assert.Throws<IOException>(() => InstallationStorage.GamePath(temp.Path, "Other"));
    }

    [Fact]
    public void OneWorkspaceAtATimeAndActivateOnlyFromTransient()
    {
        using var temp = new TempFolder();
        var workspace = new InstallationStorage.Workspace(temp.Path);
        // The first workspace is still open, so a second one on the same root throws.
        Assert.Throws<IOException>(() => new InstallationStorage.Workspace(temp.Path));
        temp.Write("Elsewhere/valheim.exe");
        // The source folder lies outside the workspace, so Activate refuses it even though it
        // holds valheim.exe.
        Assert.Throws<InvalidDataException>(() => InstallationStorage.Activate(Path.Combine(temp.Path, "Elsewhere"), temp.Path, "Concours"));

        temp.Write(Path.Combine(workspace.Path, "Game", "valheim.exe"));
        InstallationStorage.Activate(Path.Combine(workspace.Path, "Game"), temp.Path, "Concours");
        Assert.True(File.Exists(Path.Combine(temp.Path, "Game", "Concours", "valheim.exe")));
        // Activation alone leaves the game flagged for repair, and only MarkComplete clears that
        // flag.
        Assert.True(InstallationStorage.RequiresRepair(temp.Path, "Concours"));
        InstallationStorage.MarkComplete(temp.Path, "Concours");
        Assert.False(InstallationStorage.RequiresRepair(temp.Path, "Concours"));
        workspace.Close();
        Assert.False(Directory.Exists(workspace.Path));
    }

    [Fact]
    public void CleanupLeavesAnUnrecognizedFolderAlone()
    {
        using var stranger = new TempFolder();
        var download = stranger.Write("Downloads/Mods/pack.zip");
        // Without a marker file the transient cache is still removed, but the downloads stay.
        stranger.Write("Cache/Transient/install-0123456789abcdef0123456789abcdef/file");
        InstallationStorage.CleanupLegacy(stranger.Path);
        Assert.True(File.Exists(download));
        Assert.False(Directory.Exists(Path.Combine(stranger.Path, "Cache", "Transient")));

        using var owned = new TempFolder();
        var ownedDownload = owned.Write("Downloads/Mods/pack.zip");
        // With this marker content in the cache, cleanup treats the folder as its own and deletes
        // the downloads too.
        owned.Write("Cache/.zaltevo-storage", "temporary-only-v1");
        InstallationStorage.CleanupLegacy(owned.Path);
        Assert.False(File.Exists(ownedDownload));
    }
}

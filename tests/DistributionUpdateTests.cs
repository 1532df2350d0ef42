/*
 * Checks archive distribution updates on temporary folders. After a full install records its
 * state, a manifest with one changed hash downloads and patches only that pack, and protected
 * player files survive the patch. Pack paths that escape the game folder, and hashes that differ
 * from the manifest's, are refused. Protected files of the live install are copied over a staged
 * one.
 */
using SelsaTor.Services;

namespace SelsaTor.Tests;

public class DistributionUpdateTests
{
    /// <summary>
    /// Only files under BepInEx/config count as protected, whichever slash is used and in any case.
    /// </summary>
    private static bool IsProtected(string path) => path.Replace('\\', '/').StartsWith("BepInEx/config/", StringComparison.OrdinalIgnoreCase);

    private static DistributionPackage Pack(string id, string sha) => new() { Id = id, Sha256 = sha, Url = $"http://127.0.0.1/{id}.zip" };

    [Fact]
    public void NewModsHashPatchesOnlyTheModsPack()
    {
        using var temp = new TempFolder();
        var game = Path.Combine(temp.Path, "Game", "Concours");
        temp.Write("Game/Concours/valheim.exe");
        temp.Write("Game/Concours/BepInEx/plugins/Old.dll", "old");
        temp.Write("Game/Concours/BepInEx/plugins/Kept.dll", "v1");
        temp.Write("Game/Concours/BepInEx/config/mod.cfg", "player");

        // No state file exists in the game folder yet, so this first install is full.
        var install = new DistributionUpdate(game, "concours", [Pack("base", "aa"), Pack("mods", "bb")], false);
        Assert.True(install.FullInstall);
        install.AddPrepared(Pack("base", "aa"), temp.Path, ["valheim.exe"]);
        install.AddPrepared(Pack("mods", "bb"), temp.Path, ["BepInEx/plugins/Old.dll", "BepInEx/plugins/Kept.dll", "BepInEx/config/mod.cfg"]);
        // Records base aa and mods bb, with their file lists, in the game folder's state.
        install.WriteState(game);

        var prepared = Path.Combine(temp.Path, "Prepared");
        temp.Write("Prepared/BepInEx/plugins/Kept.dll", "v2");
        temp.Write("Prepared/BepInEx/config/mod.cfg", "server");
        var update = new DistributionUpdate(game, "concours", [Pack("base", "aa"), Pack("mods", "cc")], false);
        Assert.False(update.FullInstall);
        // Only the mods hash changed, from bb to cc, so mods alone is left to download and base
        // reuses its recorded file.
        Assert.Equal(["mods"], update.NextDownloads(IsProtected).Select(p => p.Id));
        Assert.Equal(["valheim.exe"], update.ReusableFiles("base"));
        // The new mods pack no longer lists Old.dll, so applying the patch is expected to delete
        // it.
        update.AddPrepared(Pack("mods", "cc"), prepared, ["BepInEx/plugins/Kept.dll", "BepInEx/config/mod.cfg"]);
        Assert.Empty(update.NextDownloads(IsProtected));
        update.ApplyPatch(IsProtected);

        Assert.Equal("v2", File.ReadAllText(Path.Combine(game, "BepInEx", "plugins", "Kept.dll")));
        Assert.False(File.Exists(Path.Combine(game, "BepInEx", "plugins", "Old.dll")));
        // The protected config keeps the player's copy, not the prepared server one.
        Assert.Equal("player", File.ReadAllText(Path.Combine(game, "BepInEx", "config", "mod.cfg")));
        Assert.Equal("cc", DistributionPackages.ReadState(game, "concours")!.Packages["mods"]);
        // The state was written for concours, so reading it for alpha gives null.
        Assert.Null(DistributionPackages.ReadState(game, "alpha"));
    }

    [Fact]
    public void PathsEscapingTheGameFolderAreRefused()
    {
        using var temp = new TempFolder();
        var update = new DistributionUpdate(temp.Path, "alpha", [Pack("mods", "bb")], false);
        Assert.Throws<InvalidDataException>(() => update.AddPrepared(Pack("mods", "bb"), temp.Path, ["../evil.dll"]));
        Assert.Throws<InvalidDataException>(() => DistributionPackages.ValidateRelativePath("/etc/passwd"));
        // A hash other than the manifest's bb is refused as well.
        Assert.Throws<InvalidDataException>(() => update.AddPrepared(Pack("mods", "other"), temp.Path, ["a.dll"]));
    }

    [Fact]
    public void ProtectedFilesAreCarriedIntoTheStagedInstall()
    {
        using var temp = new TempFolder();
        temp.Write("Game/BepInEx/config/mod.cfg", "player");
        temp.Write("Game/BepInEx/plugins/A.dll", "old");
        temp.Write("Staging/BepInEx/config/mod.cfg", "server");
        temp.Write("Staging/BepInEx/plugins/A.dll", "new");
        DistributionPackages.PreserveProtectedFiles(Path.Combine(temp.Path, "Game"), Path.Combine(temp.Path, "Staging"), IsProtected);
        Assert.Equal("player", File.ReadAllText(Path.Combine(temp.Path, "Staging", "BepInEx", "config", "mod.cfg")));
        // Files that are not protected keep the staged version.
        Assert.Equal("new", File.ReadAllText(Path.Combine(temp.Path, "Staging", "BepInEx", "plugins", "A.dll")));
    }
}

/*
 * Tests DataStore on disk, each test in its own folder under the temp path: saving a profile while
 * keeping the replaced file as a backup, pruning those backups, reading an unreadable profile back
 * from its newest backup, setting aside a corrupt settings file, and restoring a backup. The
 * Profile helper builds the profiles, and Dispose deletes the whole folder afterwards.
 */
using IconLock.Core;
using Xunit;

namespace IconLock.Tests;

public sealed class DataStoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so every test gets its own root
    /// folder.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "iconlock-store-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Every profile has the Id "p-1", so successive saves overwrite the same profile file. The
    /// icon count tells the saved versions apart.
    /// </summary>
    private static LayoutProfile Profile(string name, int icons)
    {
        var layout = new DesktopLayout { ConfigKey = "cfg-1", Icons = Enumerable.Range(0, icons).Select(i => new IconEntry { Key = "k" + i }).ToList() };
        return new LayoutProfile { Id = "p-1", Name = name, Layouts = { ["cfg-1"] = layout } };
    }

    [Fact]
    public void SaveProfile_KeepsTheOldFileAsBackup_NewestFirst_Pruned()
    {
        var store = new DataStore(_root) { MaxBackupsPerProfile = 2 };
        for (int n = 1; n <= 4; n++)
        {
            store.SaveProfile(Profile("v" + n, n), backup: true);
            // The pause gives each backup a later time than the one before it, which the
            // newest-first order below depends on.
            Thread.Sleep(5);
        }

        var loaded = Assert.Single(store.LoadProfiles());
        Assert.Equal(("v4", 4), (loaded.Name, loaded.Layouts["cfg-1"].Icons.Count));
        var backups = store.ListBackups("p-1");
        // Four saves with backup on back up v1, v2 and v3 in turn. With at most two backups kept,
        // v1 is pruned and v3, the newest, comes first.
        Assert.Equal(["v3", "v2"], backups.Select(b => b.ProfileName));
        // The v3 backup holds one layout ("cfg-1") with three icons.
        Assert.Equal((1, 3, "auto"), (backups[0].LayoutCount, backups[0].IconCount, backups[0].Kind));
    }

    [Fact]
    public void AnUnreadableProfile_ComesBackFromItsNewestBackup()
    {
        var store = new DataStore(_root);
        store.SaveProfile(Profile("first", 1), backup: true);
        store.SaveProfile(Profile("second", 2), backup: true);
        // The newest backup holds "first", because saving "second" backed up the file that held
        // "first".
        File.WriteAllText(Path.Combine(store.ProfilesDir, "p-1.json"), "{ broken");

        var p = Assert.Single(store.LoadProfiles());

        Assert.Equal("first", p.Name);
        // A fresh store still reads "first", so the recovered profile was written back over the
        // broken file.
        Assert.Equal("first", Assert.Single(new DataStore(_root).LoadProfiles()).Name);   // written back
    }

    [Fact]
    public void ACorruptSettingsFile_IsSetAside_AndDefaultsAreUsed()
    {
        var store = new DataStore(_root);
        // Truncated JSON, which cannot be parsed.
        File.WriteAllText(store.SettingsPath, "{ \"restoreDelaySeconds\": ");

        var s = store.LoadSettings();

        // 2 is the default delay that replaces the unreadable settings.
        Assert.Equal(2, s.RestoreDelaySeconds);
        Assert.False(File.Exists(store.SettingsPath));
        // The bad file is renamed with a "corrupt-" suffix, so it is kept rather than deleted.
        Assert.Single(Directory.GetFiles(_root, "settings.json.corrupt-*"));
    }

    [Fact]
    public void RestoreBackup_MakesTheBackupCurrent_AndBacksUpWhatItReplaces()
    {
        var store = new DataStore(_root);
        store.SaveProfile(Profile("old", 5), backup: true);
        store.SaveProfile(Profile("new", 1), backup: true);
        // There is only one backup, taken from the "old" file when "new" was saved; the first save
        // had no earlier file to back up.
        var backup = Assert.Single(store.ListBackups());

        var restored = store.RestoreBackup(backup);

        Assert.Equal("old", restored!.Name);
        Assert.Equal(5, Assert.Single(store.LoadProfiles()).Layouts["cfg-1"].Icons.Count);
        // Restoring replaced "new", and that file now shows up among the backups.
        Assert.Contains(store.ListBackups(), b => b.ProfileName == "new");
    }
}

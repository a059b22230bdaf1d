/*
 * Covers persistence: AtomicJsonFile round-trips AppSettings and reports a corrupt file;
 * AppSettings can still pull DataFolder out of damaged text; AppDataPaths places files under the
 * chosen data folder; ConnectionStore saves and loads the connection tree; DataFolderMissingState
 * tracks a vanished data folder; KeyPaths stores key paths relative to that folder. Each test
 * works in its own temp folder, which Dispose removes.
 */
using DirtyTS.Core.Backup;
using DirtyTS.Core.Model;
using DirtyTS.Core.Storage;
using Microsoft.Extensions.Time.Testing;

namespace DirtyTS.Core.Tests;

/// <summary>settings.json, the data folder's paths, connections.json and a vanished data folder.</summary>
public sealed class StorageTests : IDisposable
{
    /// <summary>
    /// A unique name per test-class instance keeps tests from touching each other's files.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "dts-st-" + Guid.NewGuid().ToString("N"));

    public StorageTests() => Directory.CreateDirectory(_dir);

    public void Dispose()
    {
        // IOException is swallowed so a file still held open does not fail an otherwise passing
        // test.
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public void Settings_are_saved_into_a_new_folder_and_loaded_back()
    {
        // The "default" subfolder does not exist yet, so Save has to create it.
        var path = Path.Combine(_dir, "default", "settings.json");
        var folder = Guid.NewGuid();
        AppSettings.Save(path, new AppSettings
        {
            DataFolder = @"D:\Sync\DirtyTS",
            BackupResumeNeeded = true,
            BackupPauseReason = BackupPauseReason.ConnectionsMissing,
            ExpandedFolders = [folder],
            TerminalFontSize = 11.5,
        });

        // The factory supplies the value returned when the file is missing or cannot be parsed.
        var load = AtomicJsonFile.Load(path, () => new AppSettings());

        Assert.Equal(LoadStatus.Loaded, load.Status);
        Assert.Equal(@"D:\Sync\DirtyTS", load.Value.DataFolder);
        Assert.True(load.Value.BackupResumeNeeded);
        Assert.Equal(BackupPauseReason.ConnectionsMissing, load.Value.BackupPauseReason);
        Assert.Equal([folder], load.Value.ExpandedFolders);
        Assert.Equal(11.5, load.Value.TerminalFontSize);
    }

    [Fact]
    public void Data_folder_is_recovered_from_a_damaged_settings_file()
    {
        var path = Path.Combine(_dir, "settings.json");
        // Written as the serializer writes it, escapes included, then cut off mid-file.
        File.WriteAllText(path, "{\n  \"DataFolder\": \"D:\\\\Sync\\\\\\u00C9quipe\",\n  \"ExpandedFolders\": [ \"0f");

        var load = AtomicJsonFile.Load(path, () => new AppSettings());

        Assert.Equal(LoadStatus.Corrupt, load.Status);
        // A corrupt load returns the factory's default, so DataFolder is lost unless it is
        // recovered from the raw text.
        Assert.Null(load.Value.DataFolder);
        // Recovery reads the text up to the cut, undoing JSON escapes. A null value, a
        // whitespace-only value and null text all give null.
        Assert.Equal(@"D:\Sync\Équipe", AppSettings.TryRecoverDataFolder(File.ReadAllText(path)));
        Assert.Null(AppSettings.TryRecoverDataFolder("{ \"DataFolder\": null, \"SyncWind"));
        Assert.Null(AppSettings.TryRecoverDataFolder("{ \"DataFolder\": \"  \" }"));
        Assert.Null(AppSettings.TryRecoverDataFolder(null));
    }

    [Fact]
    public void Another_data_folder_has_its_own_paths_but_settings_stay_in_the_default_folder()
    {
        var elsewhere = Path.Combine(_dir, "data");

        var paths = AppDataPaths.ForSettings(new AppSettings { DataFolder = elsewhere });

        Assert.False(paths.IsDefaultDataRoot);
        Assert.Equal(Path.Combine(elsewhere, "connections.json"), paths.Connections);
        Assert.Equal(Path.Combine(elsewhere, "vault.dat"), paths.Vault);
        Assert.Equal(Path.Combine(elsewhere, "workspace.json"), paths.Workspace);
        Assert.Equal(Path.Combine(elsewhere, "known_hosts.json"), paths.KnownHosts);
        Assert.Equal(elsewhere, Path.GetDirectoryName(paths.BackupFile("PC1")));
        // Settings stay in the default root whatever DataFolder says, since they are what names
        // the data folder.
        Assert.Equal(AppDataPaths.Default.Settings, paths.Settings);
        Assert.Equal(Path.Combine(AppDataPaths.DefaultRoot, "settings.json"), paths.Settings);
        Assert.Equal(LocalPaths.Root, paths.LocalRoot);

        // No setting, or the default folder named with a trailing separator, is the default folder.
        Assert.True(AppDataPaths.ForSettings(new AppSettings()).IsDefaultDataRoot);
        // The comparison ignores a trailing separator.
        Assert.True(AppDataPaths.ForSettings(new AppSettings { DataFolder = AppDataPaths.DefaultRoot + Path.DirectorySeparatorChar }).IsDefaultDataRoot);
    }

    [Fact]
    public void Connections_are_saved_and_loaded_and_a_damaged_file_is_kept_as_a_copy()
    {
        var path = Path.Combine(_dir, "connections.json");
        var store = new ConnectionStore(path);
        // A missing file loads as NewFile, not as Corrupt.
        Assert.Equal(LoadStatus.NewFile, store.Load().Status);

        var shared = new Credential { Name = "Admins", Username = "admin" };
        var doc = new ConnectionDocument { Credentials = [shared] };
        var folder = new Folder { Name = "Lab", SavedCredentialId = shared.Id };
        folder.Children.Add(new Connection { Name = "web", Type = ConnectionType.Ssh, Host = "web.lab", Port = 2222, InheritCredential = true });
        doc.Root.Children.Add(folder);
        store.Save(doc);

        var load = new ConnectionStore(path).Load();
        Assert.Equal(LoadStatus.Loaded, load.Status);
        // The tree round-trips with Folder and Connection kept as distinct types, and the folder
        // keeps its credential link.
        var lab = Assert.IsType<Folder>(Assert.Single(load.Value.Root.Children));
        Assert.Equal(shared.Id, lab.SavedCredentialId);
        var web = Assert.IsType<Connection>(Assert.Single(lab.Children));
        Assert.Equal(("web.lab", 2222, true), (web.Host, web.Port, web.InheritCredential));
        Assert.Equal("admin", Assert.Single(load.Value.Credentials).Username);

        // Cut off partway through the children array.
        File.WriteAllText(path, "{ \"Root\": { \"kind\": \"folder\", \"Children\": [ {");
        var damaged = new ConnectionStore(path).Load();

        Assert.Equal(LoadStatus.Corrupt, damaged.Status);
        Assert.Empty(damaged.Value.Root.Children);
        Assert.NotNull(damaged.Error);
        // The damaged text is copied verbatim to BackupPath before the empty document is returned.
        Assert.Equal(File.ReadAllText(path), File.ReadAllText(damaged.BackupPath!));
    }

    [Fact]
    public void A_vanished_data_folder_is_reported_once_and_cleared_by_a_good_save()
    {
        var root = Path.Combine(_dir, "data");
        Directory.CreateDirectory(root);
        var time = new FakeTimeProvider(new DateTimeOffset(2026, 3, 2, 9, 30, 0, TimeSpan.Zero));
        var state = new DataFolderMissingState(root, time);
        var changes = 0;
        state.Changed += () => changes++;
        var store = new ConnectionStore(Path.Combine(root, "connections.json"));
        // The folder is deleted after the store is made, so the next save fails because the folder
        // is gone.
        Directory.Delete(root);

        var ex = Assert.ThrowsAny<IOException>(() => store.Save(new ConnectionDocument()));
        Assert.True(DataFolderMissingState.IsFolderGone(ex, root));
        // The first failure returns true; a repeat returns false and keeps the first failure's
        // time.
        Assert.True(state.ConnectionsSaveFailed());
        var since = state.UnsavedSince;
        time.Advance(TimeSpan.FromMinutes(5));
        // The second failure asks for no popup and keeps the first failure's time.
        Assert.False(state.ConnectionsSaveFailed());
        Assert.True(state.ConnectionsUnsaved);
        // UnsavedSince is local time at the first failure: five minutes before now.
        Assert.Equal(time.GetLocalNow().DateTime - TimeSpan.FromMinutes(5), since);
        Assert.Equal(since, state.UnsavedSince);
        Assert.Contains(root, state.Banner);
        // Two failures raised Changed only once.
        Assert.Equal(1, changes);

        Directory.CreateDirectory(root);
        store.Save(new ConnectionDocument());
        state.ConnectionsSaved();

        Assert.False(state.ConnectionsUnsaved);
        Assert.Null(state.UnsavedSince);
        Assert.Null(state.Banner);
        // Clearing on a good save raises Changed a second time.
        Assert.Equal(2, changes);
        // A failure inside a folder that is there is not a vanished folder.
        Assert.False(DataFolderMissingState.IsFolderGone(new IOException("disk full"), root));
    }

    [Fact]
    public void A_backup_failing_for_a_vanished_folder_shows_until_a_backup_works()
    {
        // Made without a time provider; these backup results do not set UnsavedSince.
        var state = new DataFolderMissingState(_dir);
        var changes = 0;
        state.Changed += () => changes++;

        state.BackupResult(failedFolderGone: true);
        state.BackupResult(failedFolderGone: true);
        Assert.Contains(_dir, state.Banner);
        // A backup failure shows the banner but does not mark connections as unsaved.
        Assert.False(state.ConnectionsUnsaved);

        state.BackupResult(failedFolderGone: false);
        Assert.Null(state.Banner);
        Assert.Equal(2, changes);
    }

    [Fact]
    public void Key_paths_inside_the_data_folder_are_stored_relative_to_it()
    {
        var root = Path.Combine(_dir, "data");
        var inside = Path.Combine(root, "keys", "id_ed25519");
        var sibling = Path.Combine(_dir, "data-other", "id_rsa");

        var stored = KeyPaths.ToStored(inside, root);

        Assert.Equal(Path.Combine("keys", "id_ed25519"), stored);
        Assert.Equal(inside, KeyPaths.Resolve(stored, root));
        // "data-other" shares its name's prefix with "data" but lies outside it, so the path stays
        // absolute; the check is by folder, not by string prefix.
        Assert.Equal(sibling, KeyPaths.ToStored(sibling, root));
        Assert.Equal(sibling, KeyPaths.Resolve(sibling, root));
        Assert.Null(KeyPaths.Resolve(null, root));
    }
}

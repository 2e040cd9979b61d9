/*
 * Covers the index storage pieces around the background service: parsing the installed service
 * command line, staging a release folder, and moving the SQLite index from a legacy data folder to
 * a new one. The migration test runs SelectSource, Prepare and Complete, then a second Prepare
 * with Rollback. It ends by checking that EnsureInstallationIdle refuses while the install lock
 * file is held.
 */
using System.Text.Json;
using FlowDesk.Core.Indexing;
using FlowDesk.Infrastructure.Indexing;
using FlowDesk.Infrastructure.Storage;

namespace FlowDesk.Tests;

public sealed class StorageTests : IDisposable
{
    private readonly TestFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    [Fact]
    public void AnInstalledServiceRegistrationIsRead()
    {
        // The quoted paths contain spaces. The expected record has the quotes removed and no
        // trailing separator on the data directory.
        var registration = IndexServiceRegistration.Parse(
            "\"/opt/Flow Desk/FlowDesk.Background.exe\" --allowed-sid S-1-5-21-7-8 --data-directory \"/var/lib/flow desk/Data/\"");

        Assert.Equal(new IndexServiceRegistration("/opt/Flow Desk/FlowDesk.Background.exe", "S-1-5-21-7-8", "/var/lib/flow desk/Data"), registration);
        // A command line naming a different executable is rejected.
        Assert.Throws<InvalidDataException>(() => IndexServiceRegistration.Parse(
            "/usr/bin/other.exe --allowed-sid S-1-5-18 --data-directory /data"));
        // This line differs from a valid one in its executable path and its --allowed-sid value,
        // and it is rejected too.
        Assert.Throws<InvalidDataException>(() => IndexServiceRegistration.Parse(
            "/opt/FlowDesk.Background.exe --allowed-sid S-1-5 --data-directory /data"));
    }

    [Fact]
    public async Task AServiceReleaseIsStaged()
    {
        _folder.File("release/FlowDesk.Background.exe", "service");
        _folder.File("release/lib/data.bin", "data");

        var staged = await ServiceReleaseStager.StageAsync(_folder.Path("release"), _folder.Path("releases"), "FlowDesk.Background.exe");

        // Staging creates a new folder directly inside releases and copies subfolders such as lib.
        Assert.Equal(_folder.Path("releases"), Path.GetDirectoryName(staged));
        Assert.Equal("service", File.ReadAllText(Path.Combine(staged, "FlowDesk.Background.exe")));
        Assert.Equal("data", File.ReadAllText(Path.Combine(staged, "lib", "data.bin")));
        // Staging fails when the named executable is not in the release folder.
        await Assert.ThrowsAsync<FileNotFoundException>(() =>
            ServiceReleaseStager.StageAsync(_folder.Path("release"), _folder.Path("releases"), "missing.exe"));
    }

    [Fact]
    public async Task TheIndexMovesToANewDataFolder()
    {
        // legacy is FlowDesk/Desktop/Data, and target is FlowDesk/Data under the same Roaming
        // folder.
        var legacy = _folder.Path("Roaming", "FlowDesk", "Desktop", "Data");
        var target = _folder.Path("Roaming", "FlowDesk", "Data");
        var document = FileMetadataFactory.Create(_folder.File("docs/a.txt"));
        var store = new SqliteFileIndex(IndexDatabasePaths.FromDataDirectory(legacy));
        await store.UpsertBatchAsync([document], default);
        // The checkpoint scope excludes the legacy folder, so the migration has to rewrite that
        // path.
        await store.SaveJournalCheckpointAsync(new JournalCheckpoint("/", "volume", "journal", 5,
            JsonSerializer.Serialize(new { roots = new[] { "/" }, excluded = new[] { legacy } }), true), default);
        // A file already in the target shows whether old target content is kept aside.
        _folder.File("Roaming/FlowDesk/Data/previous.txt");

        // With a legacy index present and null as the second argument, the legacy folder is
        // chosen.
        Assert.Equal(legacy, IndexStorageMigration.SelectSource(target, null, "S-1-5-21-1"));
        var migration = IndexStorageMigration.Prepare(legacy, target);
        migration.Complete();

        var checkpoint = await new SqliteFileIndex(IndexDatabasePaths.FromDataDirectory(target)).GetJournalCheckpointAsync("/", default);
        // After migration, the excluded entry names target instead of legacy.
        Assert.Equal(JsonSerializer.Serialize(new { roots = new[] { "/" }, excluded = new[] { target } }), checkpoint!.Scope);
        Assert.Equal([document.FullPath], TestFolder.Rows(Path.Combine(target, "index.db")));
        // Content the target held before migration ends up in PreviousTargetDirectory.
        Assert.True(File.Exists(Path.Combine(migration.PreviousTargetDirectory, "previous.txt")));
        Assert.Contains("\"complete\"", File.ReadAllText(Path.Combine(migration.RecoveryDirectory, "migration.json")));

        File.WriteAllText(Path.Combine(target, "first.txt"), "");
        // A second migration that is rolled back must leave the current target as it is.
        IndexStorageMigration.Prepare(legacy, target).Rollback();
        Assert.True(File.Exists(Path.Combine(target, "first.txt")));

        // FileShare.None holds the install lock in the FlowDesk folder above target exclusively
        // until the block ends.
        using (new FileStream(_folder.Path("Roaming", "FlowDesk", "service-install.lock"), FileMode.Create, FileAccess.ReadWrite, FileShare.None))
        {
            Assert.Throws<IOException>(() => IndexStorageMigration.EnsureInstallationIdle(target));
        }
        // Once the lock is released, the same call returns normally.
        IndexStorageMigration.EnsureInstallationIdle(target);
    }
}

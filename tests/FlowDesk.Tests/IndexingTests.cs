/*
 * Exercises file indexing on real temporary folders with an index database under each test's data
 * folder: metadata and its search forms, root classification, refreshed search results, a one-off
 * tree scan, a watcher following live changes, and the journal indexer driven by
 * DirectoryChangeJournalVolume. Outcomes are checked by reading the stored paths back with
 * TestFolder.Rows rather than through the store.
 */
using FlowDesk.Core.Models;
using FlowDesk.Infrastructure.Indexing;
using FlowDesk.Infrastructure.Storage;
using FlowDesk.Stubs;

namespace FlowDesk.Tests;

public sealed class IndexingTests : IDisposable
{
    private readonly TestFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    /// <summary>
    /// Returns the database file path with the store so tests can read rows without the store.
    /// </summary>
    private (SqliteFileIndex Store, string Database) Store()
    {
        var paths = IndexDatabasePaths.FromDataDirectory(_folder.Path("data"));
        return (new SqliteFileIndex(paths), paths.IndexDatabase);
    }

    [Fact]
    public void MetadataCarriesTheSearchForms()
    {
        var path = _folder.File("한글 Ｒeport.TXT", "12345");

        var file = FileMetadataFactory.Create(path);

        Assert.Equal(("한글 Ｒeport.TXT", "txt", 5L, false), (file.Name, file.Extension, file.Size, file.IsDirectory));
        // The fullwidth Ｒ becomes an ASCII r and case is lowered; InitialConsonants keeps the
        // leading consonant of each Hangul syllable, 한 to ㅎ and 글 to ㄱ, and leaves other text as
        // it is.
        Assert.Equal("한글 report.txt", file.NormalizedName);
        Assert.Equal(_folder.Path("한글 report.txt").ToLowerInvariant(), file.NormalizedPath);
        Assert.Equal("ㅎㄱ report.txt", file.InitialConsonants);
        Assert.Null(FileMetadataFactory.TryCreate(_folder.Path("missing.txt")));
    }

    [Fact]
    public void RootsAreClassifiedByTheirVolume()
    {
        // Only a fixed drive with the flag set and an NTFS format, here in lower case, is local
        // NTFS; a network drive is Network even when it reports NTFS, and ext4, a cleared flag or
        // a probe throwing IOException fall back to StandardFolder.
        Assert.Equal(IndexRootKind.LocalNtfs, IndexRootClassifier.Classify("/data/photos", _ => new IndexRootVolume(DriveType.Fixed, true, "ntfs")));
        Assert.Equal(IndexRootKind.Network, IndexRootClassifier.Classify("/data", _ => new IndexRootVolume(DriveType.Network, true, "NTFS")));
        Assert.Equal(IndexRootKind.StandardFolder, IndexRootClassifier.Classify("/data", _ => new IndexRootVolume(DriveType.Fixed, true, "ext4")));
        Assert.Equal(IndexRootKind.StandardFolder, IndexRootClassifier.Classify("/data", _ => new IndexRootVolume(DriveType.Fixed, false, "")));
        Assert.Equal(IndexRootKind.StandardFolder, IndexRootClassifier.Classify("/data", _ => throw new IOException()));
    }

    [Fact]
    public async Task SearchResultsAreRefreshedInPlace()
    {
        var live = FileMetadataFactory.Create(_folder.File("live.txt", "old"));
        var vanished = FileMetadataFactory.Create(_folder.File("gone.txt"));
        File.Delete(vanished.FullPath);
        // The rewrite makes the file 11 bytes, the size the refreshed entry must report, while the
        // Id, open count and last-opened time given below must be carried over from the input.
        File.WriteAllText(live.FullPath, "longer text");
        var progress = new Collected<SearchResultMetadataUpdate>();

        await SearchResultMetadataReader.ReadAsync(
            [new(live with { Id = 7, OpenCount = 3, LastOpenedUtc = DateTimeOffset.UnixEpoch }, 1), new(vanished, 1)], progress);

        // Sorting by Index keeps the checks independent of the order progress reported updates in;
        // the deleted file comes back with a null File.
        var updates = progress.Items.OrderBy(update => update.Index).ToArray();
        Assert.Equal((7L, 3, DateTimeOffset.UnixEpoch, 11L), (updates[0].File.Id, updates[0].File.OpenCount, updates[0].File.LastOpenedUtc, updates[0].File.Size));
        Assert.Null(updates[1].File);
    }

    [Fact]
    public async Task AFolderTreeIsIndexed()
    {
        var (store, database) = Store();
        _folder.File("tree/a.txt");
        _folder.File("tree/sub/b.txt");
        var progress = new Collected<Core.Indexing.IndexProgress>();

        var result = await new StandardFileIndexer(store).IndexRootAsync(_folder.Path("tree"), progress);

        // The tree has four entries counting its root, and all four become rows, while Scanned is
        // expected to be 3; progress is reported exactly once, with the final result.
        Assert.Equal((3L, 4L, 0L, true), (result.Scanned, result.Indexed, result.Skipped, result.IsCompleted));
        Assert.Equal(result, progress.Items.Single());
        Assert.Equal([_folder.Path("tree"), _folder.Path("tree", "a.txt"), _folder.Path("tree", "sub"), _folder.Path("tree", "sub", "b.txt")],
            TestFolder.Rows(database));
        await Assert.ThrowsAsync<DirectoryNotFoundException>(() => new StandardFileIndexer(store).IndexRootAsync(_folder.Path("missing")));
    }

    [Fact]
    public async Task WatchedFoldersStayCurrent()
    {
        var (store, database) = Store();
        var root = _folder.Path("watch");
        _folder.File("watch/folder/inner.txt");
        Directory.CreateDirectory(_folder.Path("watch", "excluded"));
        await using var watcher = new FileIndexWatcher(store, [_folder.Path("watch", "excluded")]);
        var changes = 0;
        watcher.IndexChanged += (_, _) => Interlocked.Increment(ref changes);
        watcher.Watch(root);
        bool Has(params string[] parts) => TestFolder.Rows(database).Contains(Path.Combine([root, .. parts]));

        var file = _folder.File("watch/new.txt", "a");
        _folder.File("watch/excluded/hidden.txt");
        await TestFolder.Eventually(() => Has("new.txt"));
        // Growing the file and then renaming it checks that a rename replaces the row of the old
        // name rather than adding one beside it.
        File.AppendAllText(file, "more");
        File.Move(file, Path.Combine(root, "renamed.txt"));
        await TestFolder.Eventually(() => Has("renamed.txt") && !Has("new.txt"));
        File.Delete(Path.Combine(root, "renamed.txt"));
        // Moving a folder must re-key its child too, so neither the old folder nor its file may be
        // left behind.
        Directory.Move(Path.Combine(root, "folder"), Path.Combine(root, "moved"));
        await TestFolder.Eventually(() => !Has("renamed.txt") && Has("moved", "inner.txt") && !Has("folder") && !Has("folder", "inner.txt"));

        Assert.True(changes > 0);
        Assert.DoesNotContain(TestFolder.Rows(database), path => path.Contains("excluded"));
        Assert.True(watcher.IsHealthy);
    }

    [Fact]
    public async Task AWatchRescansOnStart()
    {
        var (store, database) = Store();
        var root = _folder.Path("tree");
        var deleted = _folder.File("tree/deleted.txt");
        await new StandardFileIndexer(store).IndexRootAsync(root);
        File.Delete(deleted);
        // Both changes happen while no watcher runs, so only the rescan that reconcileOnStart asks
        // for can drop deleted.txt and add added.txt.
        var added = _folder.File("tree/sub/added.txt");

        await using var watcher = new FileIndexWatcher(store);
        watcher.Watch(root, reconcileOnStart: true);

        await TestFolder.Eventually(() => TestFolder.Rows(database).SequenceEqual([root, Path.Combine(root, "sub"), added]));
    }

    [Fact]
    public async Task AJournalVolumeIsSynchronized()
    {
        var (store, database) = Store();
        var root = _folder.Path("volume");
        var changed = _folder.File("volume/changed.txt");
        var deleted = _folder.File("volume/sub/deleted.txt");
        _folder.File("volume/folder/inner.txt");
        _folder.File("volume/excluded/hidden.txt");
        var volume = new DirectoryChangeJournalVolume(root);
        // The root is both the volume folder and the only scope, with one folder excluded; OnDisk
        // mirrors that by dropping any path containing excluded.
        var indexer = new JournalVolumeIndexer(store, volume, [root], [Path.Combine(root, "excluded")]);
        string[] OnDisk() => [.. Directory.EnumerateFileSystemEntries(root, "*", SearchOption.AllDirectories)
            .Where(path => !path.Contains("excluded")).Append(root).Order(StringComparer.Ordinal)];

        var baseline = await indexer.SynchronizeAsync();

        // The store starts empty, so the first run builds a baseline, reports no changes and saves
        // a checkpoint marked complete.
        Assert.Equal(new JournalSyncResult(0, true, false), baseline);
        Assert.Equal(OnDisk(), TestFolder.Rows(database).Order(StringComparer.Ordinal));
        Assert.True((await store.GetJournalCheckpointAsync(volume.VolumeRoot, default))!.BaselineComplete);

        _folder.File("volume/created.txt");
        File.AppendAllText(changed, "more");
        File.Delete(deleted);
        Directory.Move(Path.Combine(root, "folder"), Path.Combine(root, "renamed"));
        var result = await indexer.SynchronizeAsync();

        // created, changed, deleted, the old folder and its file, the new folder and its file, and
        // the two folders whose listing changed.
        Assert.Equal(new JournalSyncResult(9, false, false), result);
        Assert.Equal(OnDisk(), TestFolder.Rows(database).Order(StringComparer.Ordinal));
    }

    [Fact]
    public async Task AChangedScopeRebuildsTheBaselineAndAnEmptyOneKeepsTheRows()
    {
        var (store, database) = Store();
        var root = _folder.Path("volume");
        _folder.File("volume/a/one.txt");
        _folder.File("volume/b/two.txt");
        var volume = new DirectoryChangeJournalVolume(root);
        await new JournalVolumeIndexer(store, volume, [root], []).SynchronizeAsync();

        // Narrowing the scope to a on the same volume rebuilds the baseline, and the rows outside
        // a, the old root included, are removed.
        var narrowed = await new JournalVolumeIndexer(store, volume, [Path.Combine(root, "a")], []).SynchronizeAsync();

        Assert.True(narrowed.BuiltBaseline);
        Assert.Equal([Path.Combine(root, "a"), Path.Combine(root, "a", "one.txt")], TestFolder.Rows(database));
        // A scope outside the volume folder holds none of its entries; syncing it throws
        // IOException and leaves the earlier rows as they were.
        await Assert.ThrowsAsync<IOException>(() => new JournalVolumeIndexer(store, volume, [_folder.Path("elsewhere")], []).SynchronizeAsync());
        Assert.Equal([Path.Combine(root, "a"), Path.Combine(root, "a", "one.txt")], TestFolder.Rows(database));
    }
}

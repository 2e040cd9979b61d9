/*
 * Keeps a file index store in step with watched directory trees by turning FileSystemWatcher
 * events into FileChange records on a bounded channel, which one background worker, started in the
 * constructor, consumes. Each worker pass merges changes per path in a pending map and waits 150
 * ms so bursts arrive together. It then runs any full rescans flagged in the shared _reconcile set
 * and applies renames, removals and upserts in chunks of 512 before raising IndexChanged. Watcher
 * errors, a full channel and an oversized pending map all fall back to flagging roots for a full
 * rescan. Failures set LastError, keep the affected entries pending and pause the loop for one
 * second before it retries.
 */
using System.IO;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using FlowDesk.Core.Abstractions;

namespace FlowDesk.Infrastructure.Indexing;

public sealed class FileIndexWatcher : IAsyncDisposable
{
    /// <summary>
    /// Bounds both the channel and the pending map; once the pending map grows past it, Drain stops
    /// tracking single paths and flags every root for a rescan.
    /// </summary>
    private const int Capacity = 32_768;

    /// <summary>
    /// Only the worker loop reads. Writers use TryWrite, which returns false when the channel is
    /// full instead of waiting, so Enqueue can detect overflow.
    /// </summary>
    private readonly Channel<FileChange> _changes = Channel.CreateBounded<FileChange>(new BoundedChannelOptions(Capacity)
    {
        SingleReader = true,
        FullMode = BoundedChannelFullMode.Wait
    });
    /// <summary>
    /// Roots waiting for a full rescan; only the keys matter. Watch, RequestReconcile, watcher
    /// errors, channel overflow, Drain overflow and failed rescans all add to it.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _reconcile = new(StringComparer.OrdinalIgnoreCase);
    private readonly IFileIndexStore _store;
    private readonly CancellationTokenSource _cancellation = new();
    /// <summary>
    /// Guarded by locking the dictionary itself; the same lock is held while roots are flagged in
    /// _reconcile.
    /// </summary>
    private readonly Dictionary<string, FileSystemWatcher> _watchers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Stored as full paths without a trailing separator so Excluded can compare them as prefixes.
    /// </summary>
    private readonly string[] _excludedPaths;
    private readonly Task _worker;
    /// <summary>
    /// Written from watcher event threads and the worker, and read by callers.
    /// </summary>
    private volatile string? _lastError;

    public FileIndexWatcher(IFileIndexStore store, IEnumerable<string>? excludedPaths = null)
    {
        _store = store;
        _excludedPaths = (excludedPaths ?? Array.Empty<string>())
            .Select(Path.GetFullPath)
            .Select(path => Path.TrimEndingDirectorySeparator(path))
            .ToArray();
        _worker = Task.Run(() => ProcessChangesAsync(_cancellation.Token));
    }

    public event EventHandler? IndexChanged;
    public string? LastError => _lastError;
    /// <summary>
    /// The worker clears the error only after a pass with no failures and no rescan still waiting.
    /// </summary>
    public bool IsHealthy => !_worker.IsFaulted && _lastError is null;

    public void Watch(string rootPath, bool reconcileOnStart = false)
    {
        var root = Path.GetFullPath(rootPath);
        lock (_watchers)
        {
            // A second Watch call for the same root does nothing, and its reconcileOnStart is
            // ignored.
            if (_watchers.ContainsKey(root))
            {
                return;
            }
            var watcher = new FileSystemWatcher(root)
            {
                IncludeSubdirectories = true,
                InternalBufferSize = 64 * 1024,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite
            };
            // Created and Renamed are marked Recursive so that a new or moved-in directory gets
            // its whole subtree rescanned. Renamed also keeps the old path, so the worker can move
            // or drop the old rows.
            watcher.Created += (_, e) => Enqueue(new FileChange(e.FullPath, Deleted: false, Recursive: true));
            watcher.Changed += (_, e) => Queue(e.FullPath, deleted: false);
            watcher.Deleted += (_, e) => Queue(e.FullPath, deleted: true);
            watcher.Renamed += (_, e) => Enqueue(new FileChange(e.FullPath, Deleted: false, PreviousPath: e.OldFullPath, Recursive: true));
            // The root change written here wakes the worker if it is blocked in WaitToReadAsync,
            // so the flagged rescan starts without waiting for another event.
            watcher.Error += (_, e) =>
            {
                _lastError = e.GetException().Message;
                _reconcile[root] = 0;
                _changes.Writer.TryWrite(new FileChange(root, false));
            };
            _watchers.Add(root, watcher);
            // Raising starts only after the root is in _watchers, so an early error or overflow
            // can flag it.
            watcher.EnableRaisingEvents = true;
            if (reconcileOnStart)
            {
                _reconcile[root] = 0;
                _changes.Writer.TryWrite(new FileChange(root, false));
            }
        }
    }

    public bool IsWatching(string rootPath)
    {
        var root = Path.GetFullPath(rootPath);
        lock (_watchers)
        {
            return _watchers.ContainsKey(root);
        }
    }

    public void RequestReconcile(string rootPath)
    {
        var root = Path.GetFullPath(rootPath);
        lock (_watchers)
        {
            // An unwatched root is ignored, so a rescan is never queued for a tree that has no
            // watcher.
            if (!_watchers.ContainsKey(root))
            {
                return;
            }
            _reconcile[root] = 0;
            _changes.Writer.TryWrite(new FileChange(root, false));
        }
    }

    public void Unwatch(string rootPath)
    {
        var root = Path.GetFullPath(rootPath);
        // Clearing the flag makes the worker skip this root. A rescan that fails after this point
        // is not queued again, because IsWatching returns false.
        _reconcile.TryRemove(root, out _);
        lock (_watchers)
        {
            if (_watchers.Remove(root, out var watcher))
            {
                watcher.Dispose();
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Watchers are disposed first so no new events arrive. Completing the writer then lets
        // WaitToReadAsync return false once pending work and rescans are done, which ends the
        // worker.
        lock (_watchers)
        {
            foreach (var watcher in _watchers.Values)
            {
                watcher.Dispose();
            }
            _watchers.Clear();
        }
        _changes.Writer.TryComplete();
        try
        {
            await _worker.WaitAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // After ten seconds the worker is cancelled; the cancellation exception it ends with
            // is expected and swallowed.
            _cancellation.Cancel();
            try
            {
                await _worker.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }
        finally
        {
            _cancellation.Dispose();
        }
    }

    private bool Excluded(string path)
    {
        return _excludedPaths.Any(root => path.Equals(root, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
    }

    private void Queue(string path, bool deleted) => Enqueue(new FileChange(path, deleted));

    private void Enqueue(FileChange change)
    {
        // A change is dropped only when the new path and any old path are both excluded. A rename
        // from a watched path into an excluded one still reaches the worker, which then removes
        // the old rows.
        if (Excluded(change.Path) && (change.PreviousPath is null || Excluded(change.PreviousPath)))
        {
            return;
        }
        // When the channel is full the event is lost. Instead of blocking the watcher thread,
        // every root is flagged for a full rescan, which covers the lost change.
        if (!_changes.Writer.TryWrite(change))
        {
            _lastError = "변경 알림이 많아 폴더 전체를 재확인합니다.";
            lock (_watchers)
            {
                foreach (var root in _watchers.Keys)
                {
                    _reconcile[root] = 0;
                }
            }
        }
    }

    private async Task ProcessChangesAsync(CancellationToken token)
    {
        // Keyed by path, so repeated events for one path collapse into a single entry.
        var pending = new Dictionary<string, FileChange>(StringComparer.OrdinalIgnoreCase);
        // The loop blocks on the channel only when there is no pending or rescan work. It ends
        // when the writer has been completed and the channel is drained.
        while (pending.Count > 0 || !_reconcile.IsEmpty || await _changes.Reader.WaitToReadAsync(token).ConfigureAwait(false))
        {
            Drain(pending);
            // Draining again after the pause picks up the rest of a burst, such as the create,
            // change and rename events from one save.
            await Task.Delay(150, token).ConfigureAwait(false);
            Drain(pending);

            var failed = false;
            foreach (var root in _reconcile.Keys)
            {
                // The key is removed before scanning, so a new request made during the scan adds
                // it again and triggers another pass. A root unwatched since the snapshot is gone
                // already and is skipped.
                if (!_reconcile.TryRemove(root, out _)) continue;
                try
                {
                    lock (_watchers)
                    {
                        if (_watchers.TryGetValue(root, out var watcher))
                        {
                            // Refresh the OS watcher handle; events accepted before reconciliation finishes stay queued.
                            watcher.EnableRaisingEvents = false;
                            watcher.EnableRaisingEvents = true;
                        }
                    }
                    await ReconcileAsync(root, token).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    _lastError = exception.Message;
                    failed = true;
                    // A failed root is flagged again only while it is still watched. The non-empty
                    // set keeps the loop running, and the one-second pause at the end spaces out
                    // the retries.
                    if (IsWatching(root))
                    {
                        _reconcile[root] = 0;
                    }
                }
            }

            var updates = new List<Core.Models.IndexedFile>();
            var updatePaths = new List<string>();
            // Iterates over a copy, because the loop removes entries from pending.
            foreach (var change in pending.Values.ToArray())
            {
                try
                {
                    // An excluded path is treated as gone, so a rename into an excluded folder
                    // removes its rows.
                    var entry = Excluded(change.Path) ? null : Read(change.Path);
                    if (change.PreviousPath is not null)
                    {
                        // A surviving target is moved in place when the store is the SQLite index;
                        // otherwise the old path is simply dropped.
                        if (entry is not null && _store is Storage.SqliteFileIndex moving)
                        {
                            await moving.RenamePathAsync(change.PreviousPath, change.Path, token).ConfigureAwait(false);
                        }
                        else
                        {
                            await _store.RemovePathAsync(change.PreviousPath, token).ConfigureAwait(false);
                        }
                    }
                    // A merged Deleted flag removes the row even if the path exists again. A file
                    // deleted and re-created within one pass is removed here and then upserted
                    // again below.
                    if (entry is null || change.Deleted)
                    {
                        await _store.RemovePathAsync(change.Path, token).ConfigureAwait(false);
                    }
                    // The rescan also upserts the directory itself, so the entry needs no further
                    // handling in this pass.
                    if (entry is not null && entry.IsDirectory && (change.Recursive || change.Deleted))
                    {
                        // OS 이벤트가 batch된 폴더 이동을 전체 subtree에서 유실할 수 있으므로 정확성을 우선한다.
                        await ReconcileAsync(change.Path, token).ConfigureAwait(false);
                        pending.Remove(change.Path);
                        continue;
                    }
                    if (entry is not null)
                    {
                        updates.Add(entry);
                        updatePaths.Add(change.Path);
                    }
                    else
                    {
                        pending.Remove(change.Path);
                    }
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    _lastError = exception.Message;
                    failed = true;
                }
            }

            try
            {
                // Entries leave pending only after every chunk succeeds, so one failed batch
                // retries all of them on the next pass.
                foreach (var batch in updates.Chunk(512))
                {
                    await _store.UpsertBatchAsync(batch, token).ConfigureAwait(false);
                }
                foreach (var path in updatePaths)
                {
                    pending.Remove(path);
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _lastError = exception.Message;
                failed = true;
            }

            if (!failed && _reconcile.IsEmpty)
            {
                _lastError = null;
            }
            try
            {
                // Raised once each pass. A handler exception is only traced, so it cannot stop the
                // worker.
                IndexChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception exception)
            {
                System.Diagnostics.Trace.TraceError(exception.ToString());
            }
            if (failed)
            {
                await Task.Delay(1_000, token).ConfigureAwait(false);
            }
        }
    }

    private async Task ReconcileAsync(string root, CancellationToken token)
    {
        // Throwing for an unreachable root sends the caller down its retry path and prevents a
        // prune, which could empty the index for a disconnected drive.
        if (!Directory.Exists(root))
        {
            throw new DirectoryNotFoundException("색인 위치에 연결할 수 없습니다: " + root);
        }
        // Every entry found is stamped with this fresh generation, so the prune can tell rows seen
        // in this scan from older ones.
        var generation = Guid.NewGuid().ToString("N");
        var batch = new List<Core.Models.IndexedFile>(512);
        var stack = new Stack<string>();
        var complete = true;
        // Depth-first walk with an explicit stack, so deep trees do not grow the call stack.
        stack.Push(root);
        while (stack.TryPop(out var path))
        {
            token.ThrowIfCancellationRequested();
            // An excluded directory is skipped before it is read, so none of its children are
            // visited.
            if (Excluded(path))
            {
                continue;
            }
            var entry = Read(path);
            if (entry is null)
            {
                // snapshot과 실제 디스크 사이의 경쟁을 삭제로 오해하지 않는다.
                continue;
            }
            batch.Add(entry with { ScanGeneration = generation });
            if (batch.Count == 512)
            {
                await _store.UpsertBatchAsync(batch, token).ConfigureAwait(false);
                batch.Clear();
            }
            // Reparse points such as junctions are indexed but not entered, which keeps link loops
            // from repeating the walk.
            if (entry.IsDirectory && (entry.Attributes & FileAttributes.ReparsePoint) == 0)
            {
                // A scan cannot prove an unreadable directory absent from the index.
                try
                {
                    // ToArray completes the listing inside the try, so errors from enumeration are
                    // caught here.
                    foreach (var child in Directory.EnumerateFileSystemEntries(path).ToArray())
                    {
                        stack.Push(child);
                    }
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    complete = false;
                }
            }
        }
        if (batch.Count > 0)
        {
            await _store.UpsertBatchAsync(batch, token).ConfigureAwait(false);
        }
        // Pruning needs a complete walk and a root that still exists, so a root lost during the
        // scan leaves the existing rows alone.
        if (complete && Directory.Exists(root) && _store is Storage.SqliteFileIndex sqlite)
        {
            await sqlite.PruneFolderGenerationAsync(root, generation, token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Only missing-path errors map to null; access and other I/O errors reach the caller's catch.
    /// </summary>
    private static Core.Models.IndexedFile? Read(string path)
    {
        try
        {
            return FileMetadataFactory.Create(path);
        }
        catch (FileNotFoundException)
        {
            return null;
        }
        catch (DirectoryNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Recursive asks for a subtree rescan of a directory; PreviousPath is the source of a rename.
    /// </summary>
    private sealed record FileChange(string Path, bool Deleted, string? PreviousPath = null, bool Recursive = false);

    private void Drain(Dictionary<string, FileChange> pending)
    {
        while (_changes.Reader.TryRead(out var change))
        {
            if (pending.TryGetValue(change.Path, out var previous))
            {
                // Merging keeps the first rename source and ORs the flags. A rename from A to B
                // followed by a change to B keeps PreviousPath A and Recursive true.
                change = change with
                {
                    PreviousPath = previous.PreviousPath ?? change.PreviousPath,
                    Recursive = previous.Recursive || change.Recursive,
                    Deleted = previous.Deleted || change.Deleted
                };
            }
            pending[change.Path] = change;
            if (pending.Count > Capacity)
            {
                lock (_watchers)
                {
                    // With no watchers there is nothing to rescan, so pending is kept.
                    if (_watchers.Count > 0)
                    {
                        // Event backpressure may have dropped part of a batched operation; reconcile instead of guessing.
                        foreach (var root in _watchers.Keys)
                        {
                            _reconcile[root] = 0;
                        }
                        pending.Clear();
                    }
                }
            }
        }
    }
}

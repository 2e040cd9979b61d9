/*
 * Brings a file index up to date from a volume's NTFS change journal, keeping a checkpoint of the
 * journal position in the SQLite index. SynchronizeAsync loads that checkpoint once per instance,
 * then runs a full baseline scan when the checkpoint is missing, incomplete, or no longer matches
 * the volume, journal or scope. After that it reads journal records from the cursor and collapses
 * them to one record per file. It maps each record to an upsert or a delete and hands all of them
 * to the store with the advanced checkpoint. Callers repeat the call while the result reports that
 * more records remain.
 */
using System.Security.Cryptography;
using System.Text.Json;
using FlowDesk.Core.Abstractions;
using FlowDesk.Core.Indexing;
using FlowDesk.Core.Models;
using FlowDesk.Infrastructure.Storage;

namespace FlowDesk.Infrastructure.Indexing;

public sealed class JournalVolumeIndexer
{
    private readonly SqliteFileIndex _store;
    private readonly IChangeJournalVolume _volume;
    private readonly string[] _roots;
    private readonly string[] _excluded;
    private readonly string _scope;
    /// <summary>
    /// Stays null until the first SynchronizeAsync call loads it from the store, and that load may
    /// itself return null.
    /// </summary>
    private JournalCheckpoint _cursor = null!;
    private bool _loaded;
    /// <summary>
    /// MinValue makes the first incremental pass count as more than 30 seconds old, so it always
    /// writes its checkpoint.
    /// </summary>
    private DateTimeOffset _lastCheckpointWrite = DateTimeOffset.MinValue;

    public JournalVolumeIndexer(
        SqliteFileIndex store,
        IChangeJournalVolume volume,
        IEnumerable<string> roots,
        IEnumerable<string> excluded)
    {
        _store = store;
        _volume = volume;
        _roots = Normalize(roots);
        _excluded = Normalize(excluded);
        if (_roots.Length == 0)
            throw new ArgumentException("At least one index scope is required.", nameof(roots));
        // Each root's path root must equal the journal volume's root, ignoring case, because one
        // journal only covers one volume.
        if (_roots.Any(root => !string.Equals(
            Path.GetPathRoot(root),
            volume.VolumeRoot,
            StringComparison.OrdinalIgnoreCase)))
        {
            throw new ArgumentException("All index scopes must belong to the journal volume.", nameof(roots));
        }
        // This JSON form of the normalized roots and exclusions is stored in the checkpoint, and
        // any change to it forces a new baseline.
        _scope = JsonSerializer.Serialize(new { roots = _roots, excluded = _excluded });
    }

    public async Task<JournalSyncResult> SynchronizeAsync(
        bool forceBaseline = false,
        IProgress<IndexProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (!_loaded)
        {
            _cursor = await _store.GetJournalCheckpointAsync(_volume.VolumeRoot, cancellationToken)
                .ConfigureAwait(false);
            _loaded = true;
        }
        var state = _volume.Query();
        // A true value here is reported back in the result, so callers can tell a rescan from an
        // incremental pass.
        var baseline = forceBaseline || NeedsBaseline(_cursor, state);
        if (baseline)
        {
            // The checkpoint is saved with BaselineComplete false before enumerating, so an
            // interrupted scan leaves a checkpoint that NeedsBaseline rejects on the next run.
            JournalCheckpoint startingPoint = new(
                _volume.VolumeRoot,
                _volume.Identity,
                state.JournalId,
                state.NextUsn,
                _scope,
                false);
            await _store.SaveJournalCheckpointAsync(startingPoint, cancellationToken).ConfigureAwait(false);
            _cursor = startingPoint;
            var generation = Guid.NewGuid().ToString("N");
            List<IndexedFile> batch = new(4096);
            var processed = 0;
            // Only in-scope entries count toward processed, and the batch is flushed each time
            // that count reaches a multiple of 4096.
            foreach (var entry in _volume.EnumerateBaseline(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!InScope(entry.FullPath))
                    continue;
                // Every baseline entry must carry an NTFS file reference, and the scan stops with
                // InvalidDataException otherwise.
                var fileReference = entry.NtfsFileReference
                    ?? throw new InvalidDataException("NTFS 기준 색인에 파일 식별자가 없습니다.");
                batch.Add(entry with
                {
                    ScanGeneration = generation,
                    VolumeRoot = _volume.VolumeRoot
                });
                if (++processed % 4096 != 0)
                    continue;
                await _store.UpsertBatchAsync(batch, cancellationToken).ConfigureAwait(false);
                batch.Clear();
                progress?.Report(new IndexProgress(
                    _volume.VolumeRoot, processed, processed, 0, entry.FullPath, false));
            }
            if (batch.Count > 0)
                await _store.UpsertBatchAsync(batch, cancellationToken).ConfigureAwait(false);
            // Throwing here skips CompleteBaselineAsync, so an empty scan never replaces the
            // existing index.
            if (processed == 0)
            {
                throw new IOException(
                    "NTFS 기준 색인 결과가 비어 있어 기존 색인을 보존했습니다. 볼륨과 색인 경로를 확인하세요.");
            }
            // Changes made during enumeration are replayed from the starting USN afterwards, so
            // that point must still be in the same journal and not yet expired.
            var afterEnumeration = _volume.Query();
            if (afterEnumeration.JournalId != state.JournalId ||
                afterEnumeration.FirstUsn > state.NextUsn)
            {
                throw new IOException(
                    "최초 동기화 중 NTFS 변경 기록이 교체되거나 만료되었습니다. 기존 색인을 유지하고 다시 동기화합니다.");
            }
            await _store.CompleteBaselineAsync(
                _roots,
                generation,
                startingPoint,
                cancellationToken).ConfigureAwait(false);
            _cursor = startingPoint with { BaselineComplete = true };
            _lastCheckpointWrite = DateTimeOffset.UtcNow;
            progress?.Report(new IndexProgress(
                _volume.VolumeRoot, processed, processed, 0, _volume.VolumeRoot, true));
            // The replay below then reads from the starting USN up to the head seen after
            // enumeration.
            state = afterEnumeration;
        }
        // There is nothing to read once the cursor has reached the head captured in state.
        if (_cursor.NextUsn >= state.NextUsn)
            return new JournalSyncResult(0, baseline, false);

        var journal = _volume.Read(_cursor.NextUsn, _cursor.JournalId, cancellationToken);
        // A read that does not advance would leave the cursor in place and repeat forever, so it
        // is treated as an error.
        if (journal.NextUsn <= _cursor.NextUsn)
            throw new IOException("NTFS 변경 기록의 처리 위치가 진행되지 않았습니다.");
        // Each file keeps its latest record with all reason flags ORed together. For example, USN
        // 100 with reason 0x1 and USN 120 with reason 0x2000 become the USN 120 record with reason
        // 0x2001. Directories sort first so their subtree refreshes run before file records, which
        // then overwrite those entries.
        JournalRecord[] records = journal.Records
            .GroupBy(record => record.FileReference)
            .Select(group => group.OrderBy(record => record.Usn).Last() with
            {
                Reason = group.Aggregate(0u, (reason, record) => reason | record.Reason)
            })
            .OrderByDescending(record => (record.Attributes & (uint)FileAttributes.Directory) != 0)
            .ToArray();
        var referencedPaths = await _store.GetReferencePathsAsync(
            _volume.VolumeRoot,
            records.Select(record => record.FileReference).ToArray(),
            cancellationToken).ConfigureAwait(false);
        Dictionary<long, JournalIndexChange> changes = [];
        foreach (var record in records)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only in-scope current names are kept, and the first one becomes the primary entry.
            var currentEntries = _volume.ResolveCurrentEntries(record)
                .Where(entry => InScope(entry.FullPath))
                .ToArray();
            var current = currentEntries.FirstOrDefault();
            var wasIndexed = referencedPaths.ContainsKey(record.FileReference);
            if (current is null || !InScope(current.FullPath))
            {
                // A file that now has no in-scope name is only recorded as a delete if the index
                // already holds it.
                if (wasIndexed)
                {
                    changes[record.FileReference] = new JournalIndexChange(
                        record.FileReference, null, null);
                }
                continue;
            }
            changes[record.FileReference] = new JournalIndexChange(
                record.FileReference, current, currentEntries);

            // A parent rename changes descendant paths without emitting records for descendants.
            // Refresh the subtree when a directory reference is new.
            if (!current.IsDirectory || wasIndexed)
                continue;
            // Each child's existing entries are kept ahead of the enumerated one and deduplicated
            // by path ignoring case, so childEntries[0] prefers what was already resolved.
            foreach (var child in _volume.EnumerateSubtree(current.FullPath, cancellationToken))
            {
                if (!InScope(child.FullPath) || child.NtfsFileReference is not { } childReference)
                    continue;
                IndexedFile[] childEntries = (changes.TryGetValue(childReference, out var change)
                        ? change.CurrentEntries ?? (change.CurrentEntry is { } entry
                            ? [entry]
                            : [])
                        : [])
                    .Append(child)
                    .DistinctBy(item => item.FullPath, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                changes[childReference] = new JournalIndexChange(
                    childReference,
                    childEntries[0],
                    childEntries);
            }
        }
        var next = _cursor with { NextUsn = journal.NextUsn };
        // With no changes, a short read and a recent write, the cursor advances only in memory,
        // and a restart reads those records again.
        if (changes.Count > 0 ||
            journal.Records.Count >= 4096 ||
            DateTimeOffset.UtcNow - _lastCheckpointWrite >= TimeSpan.FromSeconds(30))
        {
            await _store.ApplyJournalChangesAsync(
                changes.Values.ToArray(),
                next,
                cancellationToken).ConfigureAwait(false);
            _lastCheckpointWrite = DateTimeOffset.UtcNow;
        }
        _cursor = next;
        // The last value is true while the cursor is still behind the head captured in state.
        return new JournalSyncResult(changes.Count, baseline, next.NextUsn < state.NextUsn);
    }

    /// <summary>
    /// Each check here forces a rescan. For example, a checkpoint at USN 500 when the journal's
    /// first USN is 800 means records have expired.
    /// </summary>
    private bool NeedsBaseline(JournalCheckpoint? checkpoint, JournalState state) =>
        checkpoint is null
        || !checkpoint.BaselineComplete
        || checkpoint.VolumeIdentity != _volume.Identity
        || checkpoint.JournalId != state.JournalId
        || checkpoint.Scope != _scope
        || checkpoint.NextUsn < state.FirstUsn
        || checkpoint.NextUsn > state.NextUsn;
    /// <summary>
    /// Exclusions win over roots, so a path under both is out of scope.
    /// </summary>
    private bool InScope(string path) =>
        _roots.Any(root => Contains(root, path)) &&
        !_excluded.Any(root => Contains(root, path));
    /// <summary>
    /// Compares on a directory separator boundary, so C:\Data does not match C:\Database.
    /// </summary>
    private static bool Contains(string root, string path) =>
        path.Equals(root, StringComparison.OrdinalIgnoreCase) ||
        path.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Sorting and removing case-insensitive duplicates gives the same _scope string for any input
    /// order, which avoids needless rebaselines.
    /// </summary>
    private static string[] Normalize(IEnumerable<string> paths) =>
        paths.Select(Path.GetFullPath)
            .Select(Path.TrimEndingDirectorySeparator)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
}

using FlowDesk.Core.Models;

namespace FlowDesk.Core.Indexing;

public sealed record IndexProgress(
    string RootPath,
    long Scanned,
    long Indexed,
    long Skipped,
    string CurrentPath,
    bool IsCompleted);

/// <summary>
/// Scope is the JSON of the indexed roots and excluded folders; a different scope forces a new
/// baseline.
/// </summary>
public sealed record JournalCheckpoint(
    string VolumeRoot,
    string VolumeIdentity,
    string JournalId,
    long NextUsn,
    string Scope,
    bool BaselineComplete);

/// <summary>
/// A null CurrentEntry means the file is gone; CurrentEntries holds every path it has now.
/// </summary>
public sealed record JournalIndexChange(
    long FileReference,
    IndexedFile? CurrentEntry,
    IReadOnlyList<IndexedFile>? CurrentEntries);

public sealed record JournalReadResult(IReadOnlyList<JournalRecord> Records, long NextUsn);

/*
 * Immutable positional records hold file entries, indexing messages with optional payloads,
 * background status, and journal state and entries, with no behaviour of their own.
 */
namespace FlowDesk.Core.Indexing;

public sealed record FastFileRecord
    (
    string FullPath,
    string Name,
    string Extension,
    long Size,
    long ModifiedFileTimeUtc,
    uint Attributes,
    bool IsDirectory,
    long? FileReference = null);

/// <summary>
/// Type is a plain string, so any value compiles; fields left unset default to zero or null, which
/// can't be told apart from a real zero.
/// </summary>
public sealed record FastIndexMessage
    (
    string Type,
    long Processed = 0,
    IReadOnlyList<FastFileRecord>? Entries = null,
    string? Error = null,
    string? DatabasePath = null,
    int StorageProtocolVersion = 0,
    int DatabaseSchemaVersion = 0,
    BackgroundIndexStatus? Status = null);

public sealed record BackgroundIndexStatus
    (
    string Phase,
    string Message,
    long IndexedItems = 0,
    string? CurrentRoot = null,
    int Processed = 0);

public sealed record JournalState(string JournalId, long FirstUsn, long NextUsn);

public sealed record JournalRecord
    (
    long FileReference,
    long ParentReference,
    long Usn,
    uint Reason,
    uint Attributes,
    string Name);

using FlowDesk.Core.Models;

namespace FlowDesk.Infrastructure.Indexing;

/// <summary>
/// Represents the outcome of applying a volume journal delta.
/// </summary>
/// <param name="Applied">Applied change records.</param>
/// <param name="BuiltBaseline">Indicates whether a missing baseline was built first.</param>
/// <param name="HasMoreChanges">Indicates whether another journal scan should continue immediately.</param>
public sealed record JournalSyncResult(int Applied, bool BuiltBaseline, bool HasMoreChanges);

/// <summary>
/// Represents a result that can receive enriched file metadata.
/// </summary>
/// <param name="Index">Zero-based index in the current result collection.</param>
/// <param name="File">Enriched file projection.</param>
public sealed record SearchResultMetadataUpdate(int Index, IndexedFile File);

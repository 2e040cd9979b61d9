namespace FlowDesk.Core.Organizing;

public enum FileOperationKind
{
    Move,
    Copy,
    Recycle
}

public enum ConflictPolicy
{
    Rename,
    Skip,
    Overwrite
}

public enum OperationItemState
{
    Planned,
    Pending,
    Succeeded,
    Completed,
    UndoAvailable,
    Failed,
    Skipped,
    Recycled,
    Undone,
    Restored
}

/// <summary>
/// The source as the preview saw it; Fingerprint covers the path, size and write time.
/// </summary>
public sealed record FilePrecondition(
    string FullPath,
    long Size,
    DateTimeOffset ModifiedUtc,
    string Fingerprint);

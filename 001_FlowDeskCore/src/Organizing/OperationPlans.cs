namespace FlowDesk.Core.Organizing;

public sealed record OperationItemPlan(
    Guid ItemId,
    FileOperationKind Kind,
    FilePrecondition Source,
    string TargetPath,
    ConflictPolicy ConflictPolicy,
    OperationItemState State = OperationItemState.Planned,
    string? ResultPath = null,
    string? Error = null);

public sealed record OperationPlan(
    Guid PlanId,
    DateTimeOffset CreatedUtc,
    IReadOnlyList<OperationItemPlan> Items,
    bool PreviewRequired = true)
{
    /// <summary>
    /// Recomputed on every read over all items, whatever their state. An empty plan gives 0, and a
    /// sum that overflows throws OverflowException.
    /// </summary>
    public long TotalBytes => Items.Sum(item => item.Source.Size);
}

public sealed record OperationItemResult(Guid ItemId, OperationItemState State, string? ResultPath, string? Error);

public sealed record OperationResult(Guid PlanId, DateTimeOffset CompletedUtc, IReadOnlyList<OperationItemResult> Items)
{
    /// <summary>
    /// A finished move or copy (Succeeded), Completed and UndoAvailable all count as success, so
    /// undoable items are not left out of Succeeded.
    /// </summary>
    public int Succeeded => Items.Count(item => item.State is OperationItemState.Succeeded or OperationItemState.Completed or OperationItemState.UndoAvailable);
    public int Failed => Items.Count(item => item.State == OperationItemState.Failed);
    public int Skipped => Items.Count(item => item.State == OperationItemState.Skipped);
}

/*
 * Holds a source path, a destination path and an optional error.
 */
namespace FlowDesk.Infrastructure.Files;

public sealed record ExplorerFileOperationResult(
    string SourcePath,
    string DestinationPath,
    string? Error)
{
    /// <summary>
    /// Any non-null error, even an empty string, counts as failure.
    /// </summary>
    public bool Succeeded => Error is null;
}

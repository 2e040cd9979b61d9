/*
 * Immutable request naming a command, root paths, optional database and protocol version.
 */
namespace FlowDesk.Core.Indexing;

public sealed record FastIndexRequest(
    string Command,
    string RootPath,
    IReadOnlyList<string>? RootPaths = null,
    string? DatabasePath = null,
    int StorageProtocolVersion = 0);

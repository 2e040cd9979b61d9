/*
 * Kinds of root folder an index can be built over.
 */
namespace FlowDesk.Infrastructure.Indexing;

public enum IndexRootKind
{
    StandardFolder,
    LocalNtfs,
    Network
}

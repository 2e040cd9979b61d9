/*
 * Storage contract for writing batches of indexed file entries and deleting entries by path.
 */
using FlowDesk.Core.Models;

namespace FlowDesk.Core.Abstractions;

public interface IFileIndexStore
{
    Task UpsertBatchAsync(IReadOnlyList<IndexedFile> files, CancellationToken cancellationToken);
    Task RemovePathAsync(string path, CancellationToken cancellationToken);
}

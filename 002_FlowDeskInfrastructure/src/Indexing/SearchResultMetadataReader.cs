/*
 * Fills in metadata for search results in parallel and reports each result by its index as the
 * read finishes, so reports can arrive out of order. Identity and usage fields from the search
 * result replace those in the fresh read. A failed read is reported as null metadata.
 */
using FlowDesk.Core.Models;

namespace FlowDesk.Infrastructure.Indexing;

public static class SearchResultMetadataReader
{
    public static Task ReadAsync(
        IReadOnlyList<FileSearchResult> results,
        IProgress<SearchResultMetadataUpdate> progress,
        CancellationToken cancellationToken = default) =>
        ReadAsync(results, progress, FileMetadataFactory.TryCreate, cancellationToken);

    /// <summary>
    /// The readFile parameter lets a caller supply its own metadata reader, while the public
    /// overload uses FileMetadataFactory.TryCreate.
    /// </summary>
    internal static Task ReadAsync(
        IReadOnlyList<FileSearchResult> results,
        IProgress<SearchResultMetadataUpdate> progress,
        Func<string, IndexedFile?> readFile,
        CancellationToken cancellationToken = default) =>
        Parallel.ForEachAsync(
            Enumerable.Range(0, results.Count),
            new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = cancellationToken },
            async (index, token) =>
            {
                await ReadSlots.WaitAsync(token).ConfigureAwait(false);
                try
                {
                    token.ThrowIfCancellationRequested();
                    var result = results[index];
                    var metadata = readFile(result.File.FullPath);
                    token.ThrowIfCancellationRequested();
                    if (metadata is not null)
                    {
                        metadata = metadata with
                        {
                            Id = result.File.Id,
                            LastOpenedUtc = result.File.LastOpenedUtc,
                            OpenCount = result.File.OpenCount
                        };
                    }
                    progress.Report(new SearchResultMetadataUpdate(index, metadata));
                }
                finally
                {
                    ReadSlots.Release();
                }
            });

    /// <summary>
    /// Being static, this caps reads at four across all concurrent ReadAsync calls, not just within
    /// one call.
    /// </summary>
    private static readonly SemaphoreSlim ReadSlots = new(4, 4);
}

/*
 * Walks a directory tree and upserts file metadata into the index store in batches of 500. The
 * root itself is added first but is not counted as scanned, so indexed can exceed scanned by one.
 * Entries whose metadata cannot be read count as skipped. Progress is reported after each flushed
 * batch and once at the end, and that final value is also returned.
 */
using FlowDesk.Core.Abstractions;
using FlowDesk.Core.Indexing;
using FlowDesk.Core.Models;

namespace FlowDesk.Infrastructure.Indexing;

public sealed class StandardFileIndexer
{
    private readonly IFileIndexStore _store;
    private const int BatchSize = 500;

    public StandardFileIndexer(IFileIndexStore store)
    {
        _store = store;
    }

    public async Task<IndexProgress> IndexRootAsync(
        string rootPath,
        IProgress<IndexProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootPath);

        var fullRoot = Path.GetFullPath(rootPath);
        if (!Directory.Exists(fullRoot))
            throw new DirectoryNotFoundException($"Index root does not exist: {fullRoot}");

        // Skipping reparse points keeps links and junctions from pulling in outside trees or
        // looping, and inaccessible entries are ignored rather than thrown.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            ReturnSpecialDirectories = false,
            AttributesToSkip = FileAttributes.ReparsePoint
        };

        var batch = new List<IndexedFile>(BatchSize);
        var scanned = 0;
        var indexed = 0;
        var skipped = 0;
        // This holds the last enumerated path, or the root if the tree is empty, for use in
        // progress reports.
        var currentPath = fullRoot;

        var rootMetadata = FileMetadataFactory.TryCreate(fullRoot);
        if (rootMetadata is not null)
            batch.Add(rootMetadata);

        foreach (var path in Directory.EnumerateFileSystemEntries(fullRoot, "*", options))
        {
            cancellationToken.ThrowIfCancellationRequested();
            scanned++;
            currentPath = path;

            var metadata = FileMetadataFactory.TryCreate(path);
            if (metadata is null)
            {
                skipped++;
                continue;
            }

            batch.Add(metadata);
            if (batch.Count < BatchSize)
                continue;

            await _store.UpsertBatchAsync(batch, cancellationToken).ConfigureAwait(false);
            indexed += batch.Count;
            batch.Clear();
            progress?.Report(new IndexProgress(fullRoot, scanned, indexed, skipped, currentPath, false));
        }

        // The remainder under 500 is flushed here, and this flush sends no progress report of its
        // own.
        if (batch.Count > 0)
        {
            await _store.UpsertBatchAsync(batch, cancellationToken).ConfigureAwait(false);
            indexed += batch.Count;
        }

        var finalProgress = new IndexProgress(fullRoot, scanned, indexed, skipped, currentPath, true);
        progress?.Report(finalProgress);
        return finalProgress;
    }
}

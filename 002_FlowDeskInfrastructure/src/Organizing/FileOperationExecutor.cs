/*
 * Carries out a plan item by item, moving, copying or recycling files, and can reverse single
 * moves and copies afterwards. ExecuteAsync first checks each item's source against the
 * fingerprint stored when the plan was built. It then hands the item to ExecuteItemAsync, which
 * picks the target through ResolveTarget and FindAvailableName and copies through CopyFileAsync.
 * Each outcome becomes one result, reported to the optional progress sink as soon as it exists and
 * collected in plan order. UndoAsync takes a plan item with the result ExecuteAsync produced for
 * it and re-checks the result file's fingerprint before touching anything.
 */
using FlowDesk.Core.Organizing;
using Microsoft.VisualBasic.FileIO;

namespace FlowDesk.Infrastructure.Organizing;

public sealed class FileOperationExecutor
{
    /// <summary>
    /// Items run one after another. A file-system failure on one item becomes a Failed result and
    /// the loop goes on, but cancellation and any other exception type leave the method, and the
    /// results collected so far are not returned.
    /// </summary>
    public async Task<OperationResult> ExecuteAsync(OperationPlan plan, IProgress<OperationItemResult>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var results = new List<OperationItemResult>(plan.Items.Count);
        foreach (var item in plan.Items)
        {
            // Checked once per item; within an item only the stream copy watches the token.
            cancellationToken.ThrowIfCancellationRequested();
            // A missing source, or one whose size or last write time differs from plan time, gives
            // a Failed result without the file being touched.
            var validationError = ValidateSource(item.Source);
            if (validationError is not null)
            {
                AddResult(item, OperationItemState.Failed, null, validationError, results, progress);
                continue;
            }
            try
            {
                var result = await ExecuteItemAsync(item, cancellationToken).ConfigureAwait(false);
                results.Add(result);
                progress?.Report(result);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                AddResult(item, OperationItemState.Failed, null, exception.Message, results, progress);
            }
        }
        return new OperationResult(plan.PlanId, DateTimeOffset.UtcNow, results);
    }

    /// <summary>
    /// Only a Succeeded result with a path can be reversed. Every refusal comes back as state
    /// Undone with the reason in the error text. Only Restored means the file was put back, and
    /// then the result path is the source path.
    /// </summary>
    public Task<OperationItemResult> UndoAsync(OperationItemPlan planItem, OperationItemResult result, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (result.State != OperationItemState.Succeeded || result.ResultPath is null)
        {
            return Task.FromResult(new OperationItemResult(planItem.ItemId, OperationItemState.Undone, result.ResultPath, "Undo is not available."));
        }
        try
        {
            if (!File.Exists(result.ResultPath))
            {
                return Task.FromResult(new OperationItemResult(planItem.ItemId, OperationItemState.Undone, result.ResultPath, "The result file no longer exists."));
            }
            // Hashes the result file's current size and write time under the source path and
            // compares that with the source fingerprint, so any edit to the moved or copied file
            // since the operation blocks the undo.
            var validationError = ValidateUndoResult(planItem.Source, result.ResultPath);
            if (validationError is not null)
            {
                return Task.FromResult(new OperationItemResult(planItem.ItemId, OperationItemState.Undone, result.ResultPath, validationError));
            }
            if (planItem.Kind == FileOperationKind.Move)
            {
                // A move back never overwrites: if something now sits at the original path, the
                // undo is refused.
                if (File.Exists(planItem.Source.FullPath))
                {
                    return Task.FromResult(new OperationItemResult(planItem.ItemId, OperationItemState.Undone, result.ResultPath, "The original path is occupied."));
                }
                // The source folder may have been emptied and removed since the move, so it is
                // recreated first.
                Directory.CreateDirectory(Path.GetDirectoryName(planItem.Source.FullPath)!);
                File.Move(result.ResultPath, planItem.Source.FullPath);
            }
            else if (planItem.Kind == FileOperationKind.Copy)
            {
                // Undoing a copy only removes the copy, because the source was never changed.
                File.Delete(result.ResultPath);
            }
            else
            {
                return Task.FromResult(new OperationItemResult(planItem.ItemId, OperationItemState.Undone, result.ResultPath, "Recycle Bin restoration requires user confirmation in Windows."));
            }
            return Task.FromResult(new OperationItemResult(planItem.ItemId, OperationItemState.Restored, planItem.Source.FullPath, null));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return Task.FromResult(new OperationItemResult(planItem.ItemId, OperationItemState.Undone, result.ResultPath, exception.Message));
        }
    }

    /// <summary>
    /// Expected refusals return a Failed or Skipped result. File-system exceptions escape to
    /// ExecuteAsync, which records them as Failed.
    /// </summary>
    private static async Task<OperationItemResult> ExecuteItemAsync(OperationItemPlan item, CancellationToken cancellationToken)
    {
        if (item.Kind == FileOperationKind.Recycle)
        {
            // Recycling needs no target. The Visual Basic file API shows only error dialogs and
            // does nothing when the user cancels one, and the result carries no path.
            if (!OperatingSystem.IsWindows()) return new OperationItemResult(item.ItemId, OperationItemState.Failed, null, "Recycle Bin is only available on Windows.");
            FileSystem.DeleteFile(item.Source.FullPath, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin, UICancelOption.DoNothing);
            return new OperationItemResult(item.ItemId, OperationItemState.Recycled, null, null);
        }
        if (item.TargetPath is null) return new OperationItemResult(item.ItemId, OperationItemState.Failed, null, "A target path is required.");
        // Under Skip, or any policy the switch does not name, an existing target gives null, and
        // the item is skipped with the requested path.
        var target = ResolveTarget(item.TargetPath, item.ConflictPolicy);
        if (target is null) return new OperationItemResult(item.ItemId, OperationItemState.Skipped, item.TargetPath, "A file already exists at the target path.");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // Overwrite is passed only for the Overwrite policy. If a file appears at a renamed target
        // after ResolveTarget checked it, File.Move throws instead of replacing that file.
        if (item.Kind == FileOperationKind.Move) File.Move(item.Source.FullPath, target, item.ConflictPolicy == ConflictPolicy.Overwrite);
        else
        {
            await CopyFileAsync(item.Source.FullPath, target, item.ConflictPolicy, cancellationToken).ConfigureAwait(false);
            // The copy gets the source's last write time, so the fingerprint that UndoAsync checks
            // matches the source's and the copy can later be undone.
            File.SetLastWriteTimeUtc(target, item.Source.ModifiedUtc.UtcDateTime);
        }
        return new OperationItemResult(item.ItemId, OperationItemState.Succeeded, target, null);
    }

    private static string? ValidateSource(FilePrecondition precondition)
    {
        if (!File.Exists(precondition.FullPath)) return "The source file no longer exists.";
        var info = new FileInfo(precondition.FullPath);
        // Rebuilt from the file as it is now, in the same way CreatePlanItem built it, so a change
        // of size or last write time alters the hash.
        var fingerprint = OperationPlanFactory.CalculateFingerprint(info.FullName, info.Length, new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero));
        return !fingerprint.Equals(precondition.Fingerprint, StringComparison.Ordinal) ? "The source file changed after the preview was created." : null;
    }

    private static string? ValidateUndoResult(FilePrecondition source, string resultPath)
    {
        var info = new FileInfo(resultPath);
        var fingerprint = OperationPlanFactory.CalculateFingerprint(source.FullPath, info.Length, new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero));
        return !fingerprint.Equals(source.Fingerprint, StringComparison.Ordinal) ? "The result file changed after the operation and cannot be safely undone." : null;
    }

    private static async Task CopyFileAsync(string sourcePath, string targetPath, ConflictPolicy conflictPolicy, CancellationToken cancellationToken)
    {
        // The target stream is opened before the try block. If opening it fails, for example
        // because CreateNew finds an existing file, the cleanup below does not delete a file this
        // method never created.
        await using var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, true);
        // CreateNew makes the open fail rather than replace a file that appeared after the target
        // was resolved.
        var mode = conflictPolicy == ConflictPolicy.Overwrite ? FileMode.Create : FileMode.CreateNew;
        var target = new FileStream(targetPath, mode, FileAccess.Write, FileShare.None, 131072, true);
        try
        {
            await using (target) await source.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // A copy cut short by cancellation or a write error is deleted, so no partial file is
            // left at a target that no result names.
            File.Delete(targetPath);
            throw;
        }
    }

    private static string? ResolveTarget(string requestedPath, ConflictPolicy conflictPolicy)
    {
        if (!File.Exists(requestedPath)) return requestedPath;
        return conflictPolicy switch { ConflictPolicy.Skip => null, ConflictPolicy.Overwrite => requestedPath, ConflictPolicy.Rename => FindAvailableName(requestedPath), _ => null };
    }

    private static string FindAvailableName(string requestedPath)
    {
        // For C:\Out\report.pdf this tries C:\Out\report (1).pdf, then report (2).pdf and so on.
        // The plain name is not tried, because ResolveTarget already found it taken.
        var directory = Path.GetDirectoryName(requestedPath)!;
        var name = Path.GetFileNameWithoutExtension(requestedPath);
        var extension = Path.GetExtension(requestedPath);
        for (var index = 1; index <= 10000; index++)
        {
            var candidate = Path.Combine(directory, $"{name} ({index}){extension}");
            if (!File.Exists(candidate)) return candidate;
        }
        // When all 10000 candidate names are taken, this IOException reaches ExecuteAsync, which
        // records the item as Failed.
        throw new IOException("No available target name could be generated.");
    }

    /// <summary>
    /// Keeps progress reporting and the result list in step for results built here rather than
    /// returned by ExecuteItemAsync.
    /// </summary>
    private static void AddResult(OperationItemPlan item, OperationItemState state, string? resultPath, string? error, ICollection<OperationItemResult> results, IProgress<OperationItemResult>? progress)
    {
        var result = new OperationItemResult(item.ItemId, state, resultPath, error);
        results.Add(result);
        progress?.Report(result);
    }
}

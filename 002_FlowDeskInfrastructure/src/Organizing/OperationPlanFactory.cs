/*
 * Builds move and copy plans from indexed files. For each file it records a fingerprint of the
 * full path, size and last write time, which the executor compares before running an item and
 * before undoing it. CalculateFingerprint is shared with FileOperationExecutor, so both sides hash
 * the same text.
 */
using System.Security.Cryptography;
using System.Text;
using FlowDesk.Core.Models;
using FlowDesk.Core.Organizing;

namespace FlowDesk.Infrastructure.Organizing;

public static class OperationPlanFactory
{
    public static OperationPlan CreateMovePlan(IEnumerable<IndexedFile> files, string destinationDirectory, ConflictPolicy conflictPolicy = ConflictPolicy.Rename) => CreateTransferPlan(files, destinationDirectory, FileOperationKind.Move, conflictPolicy);
    public static OperationPlan CreateCopyPlan(IEnumerable<IndexedFile> files, string destinationDirectory, ConflictPolicy conflictPolicy = ConflictPolicy.Rename) => CreateTransferPlan(files, destinationDirectory, FileOperationKind.Copy, conflictPolicy);

    public static string CalculateFingerprint(string fullPath, long size, DateTimeOffset modifiedUtc)
    {
        // The path is upper-cased so that letter case does not change the hash. For a 2048-byte
        // file the text is the upper-cased path, then |2048|, then the UTC ticks, and SHA-256
        // turns it into 64 hex characters.
        var value = $"{Path.GetFullPath(fullPath).ToUpperInvariant()}|{size}|{modifiedUtc.UtcTicks}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    }

    private static OperationPlan CreateTransferPlan(IEnumerable<IndexedFile> files, string destinationDirectory, FileOperationKind kind, ConflictPolicy conflictPolicy)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationDirectory);
        // A plan built here never carries Overwrite; the default is Rename.
        if (conflictPolicy == ConflictPolicy.Overwrite) throw new ArgumentException("Overwrite must be selected explicitly at execution time.", nameof(conflictPolicy));
        var destination = Path.GetFullPath(destinationDirectory);
        if (ProtectedPathPolicy.IsProtected(destination)) throw new InvalidOperationException("The destination is protected from automatic organization.");
        // Drops directories, files under protected folders and files gone since indexing, for
        // which CreatePlanItem returns null. Two files with the same name get the same target
        // path, and the conflict policy settles that when the plan runs.
        var items = files.Where(file => !file.IsDirectory).Where(file => !ProtectedPathPolicy.IsProtected(file.FullPath)).Select(file => CreatePlanItem(file, destination, kind, conflictPolicy)).Where(item => item is not null).Cast<OperationItemPlan>().ToArray();
        // Throws when nothing survives filtering, so a returned plan always has at least one item.
        if (items.Length == 0) throw new ArgumentException("At least one non-protected file is required.", nameof(files));
        return new OperationPlan(Guid.NewGuid(), DateTimeOffset.UtcNow, items, true);
    }

    private static OperationItemPlan? CreatePlanItem(IndexedFile file, string destination, FileOperationKind kind, ConflictPolicy conflictPolicy)
    {
        if (!File.Exists(file.FullPath)) return null;
        var info = new FileInfo(file.FullPath);
        var modifiedUtc = new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero);
        return new OperationItemPlan(Guid.NewGuid(), kind, new FilePrecondition(info.FullName, info.Length, modifiedUtc, CalculateFingerprint(info.FullName, info.Length, modifiedUtc)), Path.Combine(destination, info.Name), conflictPolicy, OperationItemState.Pending, null, null);
    }
}

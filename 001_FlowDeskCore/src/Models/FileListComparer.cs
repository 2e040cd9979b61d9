/*
 * Orders indexed files for a file list by one chosen column. Null entries sort last, and folders
 * come before files when separateFolders is set. Entries whose value for the column counts as
 * unknown follow all known ones in either direction. The column value is then compared and
 * reversed when descending. Ties fall back to name and then to full path, and these tie-breakers
 * ignore the direction.
 */
using FlowDesk.Core.Models; using System.IO;
namespace FlowDesk.Core.Models;
public sealed class FileListComparer(FileListColumn column, bool descending, bool separateFolders = true) : IComparer<IndexedFile>
{
    public int Compare(IndexedFile? left, IndexedFile? right)
    {
        if (ReferenceEquals(left, right)) return 0; if (left is null) return 1; if (right is null) return -1;
        if (separateFolders && left.IsDirectory != right.IsDirectory) return left.IsDirectory ? -1 : 1;
        var leftUnknown = IsUnknown(left); var rightUnknown = IsUnknown(right);
        if (leftUnknown != rightUnknown) return leftUnknown ? 1 : -1;
        // When both values are unknown the column is skipped, so such entries are ordered only by
        // name and path.
        var comparison = leftUnknown && rightUnknown ? 0 : column switch { FileListColumn.ParentPath => StringComparer.CurrentCultureIgnoreCase.Compare(Parent(left), Parent(right)),
            FileListColumn.Modified => left.ModifiedUtc.CompareTo(right.ModifiedUtc), FileListColumn.Type => StringComparer.CurrentCultureIgnoreCase.Compare(Type(left), Type(right)), FileListColumn.Size => left.Size.CompareTo(right.Size), _ => StringComparer.CurrentCultureIgnoreCase.Compare(left.Name, right.Name) };
        // Math.Sign reduces the result to -1, 0 or 1 before negation, so negating a raw
        // int.MinValue can never overflow.
        if (comparison != 0) return descending ? -Math.Sign(comparison) : Math.Sign(comparison);
        comparison = StringComparer.CurrentCultureIgnoreCase.Compare(left.Name, right.Name);
        return comparison == 0 ? StringComparer.OrdinalIgnoreCase.Compare(left.FullPath, right.FullPath) : comparison;
    }
    /// <summary>
    /// Size is unknown for folders and for negative sizes. Modified is unknown only when the size
    /// is negative and the time equals the Unix epoch together.
    /// </summary>
    private bool IsUnknown(IndexedFile file) => column switch { FileListColumn.Size => file.IsDirectory || file.Size < 0, FileListColumn.Modified => file.Size < 0 && file.ModifiedUtc == DateTimeOffset.UnixEpoch, _ => false };
    private static string Parent(IndexedFile file) => Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(file.FullPath)) ?? file.FullPath;
    /// <summary>
    /// Folders and files without an extension get fixed labels, so they group apart from real
    /// extensions.
    /// </summary>
    private static string Type(IndexedFile file) => file.IsDirectory ? "폴더" : string.IsNullOrEmpty(file.Extension) ? "파일" : file.Extension;
}

/*
 * Sorts an index root into Network, LocalNtfs or StandardFolder, first by the shape of the path
 * and then by its volume. UNC paths count as network before any drive is queried. Otherwise the
 * drive type is checked first, and a ready NTFS volume counts as LocalNtfs. Read errors and paths
 * without a root fall back to StandardFolder. The public helpers pass DriveInfo-based ReadVolume
 * to the internal overload, whose delegate lets the volume lookup be replaced.
 */
using System.IO;

namespace FlowDesk.Infrastructure.Indexing;

public static class IndexRootClassifier
{
    public static IndexRootKind Classify(string rootPath) => Classify(rootPath, ReadVolume);

    public static bool IsNetwork(string rootPath) => Classify(rootPath) == IndexRootKind.Network;

    public static bool SupportsFastIndexing(string rootPath) => Classify(rootPath) == IndexRootKind.LocalNtfs;

    internal static IndexRootKind Classify(string rootPath, Func<string, IndexRootVolume> readVolume)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootPath);
        var fullPath = Path.GetFullPath(rootPath);
        // Checked before any volume lookup, so a UNC path never touches DriveInfo.
        if (IsUncPath(fullPath))
        {
            return IndexRootKind.Network;
        }

        var volumeRoot = Path.GetPathRoot(fullPath);
        if (string.IsNullOrWhiteSpace(volumeRoot))
        {
            return IndexRootKind.StandardFolder;
        }
        try
        {
            var volume = readVolume(volumeRoot);
            if (volume.DriveType == DriveType.Network)
            {
                return IndexRootKind.Network;
            }
            return volume.IsReady && volume.Format.Equals("NTFS", StringComparison.OrdinalIgnoreCase)
                ? IndexRootKind.LocalNtfs
                : IndexRootKind.StandardFolder;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return IndexRootKind.StandardFolder;
        }
    }

    /// <summary>
    /// \\server\share and \\?\UNC\server\share are network paths; \\?\C:\ and the device path
    /// \\.\C: are not.
    /// </summary>
    private static bool IsUncPath(string path) =>
        path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase) ||
        (path.StartsWith(@"\\", StringComparison.Ordinal) && !path.StartsWith(@"\\?\", StringComparison.Ordinal) && !path.StartsWith(@"\\.\", StringComparison.Ordinal));

    private static IndexRootVolume ReadVolume(string volumeRoot)
    {
        var drive = new DriveInfo(volumeRoot);
        // DriveFormat is read only when the drive is ready; otherwise Format is empty, which
        // Classify treats as not NTFS.
        return new IndexRootVolume(drive.DriveType, drive.IsReady, drive.IsReady ? drive.DriveFormat : string.Empty);
    }
}

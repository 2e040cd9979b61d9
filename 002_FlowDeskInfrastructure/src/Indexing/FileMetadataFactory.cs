/*
 * Builds an IndexedFile from live file system metadata: it resolves the full path, reads its
 * attributes to choose between file and directory, then fills in name, extension, size, UTC times
 * and search text. Create throws when the entry cannot be read, while TryCreate returns null for
 * I/O, access, argument and not-supported errors.
 */
using System.IO;
using FlowDesk.Core.Models;
using FlowDesk.Core.Search;

namespace FlowDesk.Infrastructure.Indexing;

public static class FileMetadataFactory
{
    public static IndexedFile? TryCreate(string path)
    {
        try
        {
            return Create(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    public static IndexedFile Create(string path)
    {
        var fullPath = Path.GetFullPath(path);
        var attributes = File.GetAttributes(fullPath);
        var directory = (attributes & FileAttributes.Directory) != 0;
        FileSystemInfo info = directory ? new DirectoryInfo(fullPath) : new FileInfo(fullPath);
        info.Refresh();
        if (!info.Exists)
        {
            // Reading the attributes again makes a path that has vanished raise the library's own
            // not-found exception, which callers such as the watcher turn into null.
            File.GetAttributes(fullPath);
            throw new IOException("파일 메타데이터를 읽지 못했습니다: " + fullPath);
        }
        // A drive root such as C:\ has an empty Name, so the full path is used instead.
        var name = info.Name.Length == 0 ? fullPath : info.Name;
        // Gives the extension in lower case without the dot, so Report.PDF becomes pdf;
        // directories get an empty string.
        var extension = directory ? string.Empty : Path.GetExtension(name).TrimStart('.').ToLowerInvariant();
        var size = directory ? 0 : ((FileInfo)info).Length;
        var modified = new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero);
        var created = new DateTimeOffset(info.CreationTimeUtc, TimeSpan.Zero);
        return new IndexedFile(
            0, fullPath, name, extension, size, modified, created, attributes, directory,
            SearchText.Normalize(name), SearchText.Normalize(fullPath), SearchText.GetInitialConsonants(name));
    }
}

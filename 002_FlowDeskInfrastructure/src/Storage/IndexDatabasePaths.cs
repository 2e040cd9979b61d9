/*
 * Builds absolute paths for the index data directory and its index.db file, rooted at a package
 * local cache, a given directory or the user's local application data; every factory ends in
 * FromDataDirectory, which normalizes through GetFullPath.
 */
namespace FlowDesk.Infrastructure.Storage;

public sealed record IndexDatabasePaths(string DataDirectory, string IndexDatabase)
{
    public static IndexDatabasePaths ForPackageLocalCache(string localCacheDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(localCacheDirectory);
        // Relative roots are rejected rather than resolved against the working directory.
        if (!Path.IsPathFullyQualified(localCacheDirectory))
        {
            throw new ArgumentException("패키지 저장소에는 절대 경로가 필요합니다.",
                nameof(localCacheDirectory));
        }
        return FromDataDirectory(Path.Combine(
            localCacheDirectory, "Local", "FlowDesk", "Data"));
    }

    public static IndexDatabasePaths FromDataDirectory(string dataDirectory)
    {
        var fullPath = Path.GetFullPath(dataDirectory);
        return new(fullPath, Path.Combine(fullPath, "index.db"));
    }

    public static IndexDatabasePaths ForCurrentUser() => FromDataDirectory(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FlowDesk", "Data"));
}

/*
 * Records for an entry in a file index, holding file metadata, normalized name and path fields,
 * usage counts and optional volume data, and a search hit pairing one entry with a score.
 */
namespace FlowDesk.Core.Models;

public sealed record IndexedFile(
    long Id,
    string FullPath,
    string Name,
    string Extension,
    long Size,
    DateTimeOffset ModifiedUtc,
    DateTimeOffset CreatedUtc,
    FileAttributes Attributes,
    bool IsDirectory,
    string NormalizedName,
    string NormalizedPath,
    string InitialConsonants,
    DateTimeOffset? LastOpenedUtc = null,
    int OpenCount = 0,
    long? NtfsFileReference = null,
    string? VolumeRoot = null,
    string? ScanGeneration = null);

public sealed record FileSearchResult(
    IndexedFile File,
    double Score);

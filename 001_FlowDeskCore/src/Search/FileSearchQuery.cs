/*
 * Holds one file search request as an immutable record: included and excluded terms, extension,
 * path and drive filters, size and date ranges, type, a folder flag and a result limit that
 * defaults to 200.
 */
namespace FlowDesk.Core.Search;

public sealed record FileSearchQuery(
    string RawText,
    IReadOnlyList<string> Terms,
    IReadOnlyList<string> ExcludedTerms,
    IReadOnlyList<string> Extensions,
    IReadOnlyList<string> Paths,
    string? Drive,
    LongRange Size,
    DateRange Modified,
    DateRange Created,
    LogicalFileType Type,
    bool? IsFolder,
    int Limit = 200)
{
    public IReadOnlyList<string> ExcludedPaths { get; init; } = [];
    public IReadOnlyList<string> NamePatterns  { get; init; } = [];
    public IReadOnlyList<string> ExcludedNamePatterns { get; init; } = [];
    /// <summary>
    /// Outer list holds groups and each inner list holds the alternatives of one group; it is empty
    /// unless set.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<FileSearchAlternative>> AlternativeGroups { get; init; } = [];

    /// <summary>
    /// Shared instance with empty text and lists, open-ended ranges, type Any and a null IsFolder;
    /// Limit keeps its default of 200.
    /// </summary>
    public static FileSearchQuery Empty { get; } = new(
        string.Empty,
        [],
        [],
        [],
        [],
        null,
        new LongRange(null, null),
        new DateRange(null, null),
        new DateRange(null, null),
        LogicalFileType.Any,
        null);
}

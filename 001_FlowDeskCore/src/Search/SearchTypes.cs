/*
 * Nullable-bound ranges for numbers and dates, plus a logical file type and a search alternative.
 */
namespace FlowDesk.Core.Search;

public sealed record LongRange(long? Minimum, long? Maximum);

public sealed record DateRange(DateTimeOffset? Minimum, DateTimeOffset? Maximum);

public enum LogicalFileType
{
    Any
}

public sealed record FileSearchAlternative;

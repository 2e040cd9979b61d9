/*
 * Enumerates the columns a file list can present for each entry.
 */
namespace FlowDesk.Core.Models;

public enum FileListColumn
{
    Name,
    ParentPath,
    Modified,
    Type,
    Size
}

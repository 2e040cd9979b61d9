/*
 * Checks two navigation pieces with no disk or database: FileListComparer ordering four fixed
 * entries by each column, and OrderedPathCollection keeping favourite folders unique and in the
 * order set.
 */
using FlowDesk.Core.Models;
using FlowDesk.Core.Navigation;

namespace FlowDesk.Tests;

public sealed class CoreTests
{
    private static IndexedFile Entry(string path, long size, int day, bool directory = false)
    {
        var name = System.IO.Path.GetFileName(path);
        return new IndexedFile(0, path, name, directory ? "" : System.IO.Path.GetExtension(name).TrimStart('.'), size,
            new DateTimeOffset(2026, 1, day, 0, 0, 0, TimeSpan.Zero), DateTimeOffset.UnixEpoch,
            directory ? FileAttributes.Directory : FileAttributes.Normal, directory, name, path, name);
    }

    /// <summary>
    /// Folders stay ahead of files even when descending, so only the three files change places; for
    /// Type, c, which has no extension, is expected after pdf and txt.
    /// </summary>
    [Theory]
    [InlineData(FileListColumn.Name, false, "Docs a.pdf b.txt c")]
    [InlineData(FileListColumn.Name, true, "Docs c b.txt a.pdf")]
    [InlineData(FileListColumn.Size, false, "Docs b.txt c a.pdf")]
    [InlineData(FileListColumn.Size, true, "Docs a.pdf c b.txt")]
    [InlineData(FileListColumn.Modified, false, "Docs c a.pdf b.txt")]
    [InlineData(FileListColumn.ParentPath, false, "Docs c b.txt a.pdf")]
    [InlineData(FileListColumn.Type, false, "Docs a.pdf b.txt c")]
    public void FileListSortsByEachColumnWithFoldersFirst(FileListColumn column, bool descending, string expected)
    {
        IndexedFile[] files =
        [
            Entry("/d/b.txt", 10, 3), Entry("/z/a.pdf", 30, 2), Entry("/a/c", 20, 1), Entry("/m/Docs", 0, 9, directory: true)
        ];

        Array.Sort(files, new FileListComparer(column, descending));

        Assert.Equal(expected, string.Join(' ', files.Select(file => file.Name)));
    }

    [Fact]
    public void FavouriteFoldersKeepTheChosenOrder()
    {
        var favourites = new OrderedPathCollection(["/fav/a", "/fav/b/", "/fav/c"]);

        // Add ignores case, so /fav/A duplicates /fav/a; the trailing separator given for b is
        // gone from Items.
        Assert.False(favourites.Add("/fav/A"));
        Assert.True(favourites.Add("/fav/d"));
        // A move past the front is clamped to the first place and reports a change; moving the
        // first item up again reports none.
        Assert.True(favourites.Move("/fav/d", -10));
        Assert.False(favourites.Move("/fav/d", -1));
        Assert.Equal(["/fav/d", "/fav/a", "/fav/b", "/fav/c"], favourites.Items);
        Assert.True(favourites.SetOrder(["/fav/c", "/fav/b", "/fav/a", "/fav/d"]));
        // Repeating the current order reports no change, and an order that repeats c and leaves
        // out d throws and leaves Items as they were.
        Assert.False(favourites.SetOrder(["/fav/c", "/fav/b", "/fav/a", "/fav/d"]));
        Assert.Throws<ArgumentException>(() => favourites.SetOrder(["/fav/c", "/fav/c", "/fav/b", "/fav/a"]));
        Assert.Equal(["/fav/c", "/fav/b", "/fav/a", "/fav/d"], favourites.Items);
    }
}

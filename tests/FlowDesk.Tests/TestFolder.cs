using System.Collections.Concurrent;
using Microsoft.Data.Sqlite;

namespace FlowDesk.Tests;

/// <summary>
/// A fresh folder under the system temp folder, deleted with the test.
/// </summary>
public sealed class TestFolder : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("flowdesk-").FullName;

    public string Path(params string[] parts) => System.IO.Path.Combine([Root, .. parts]);

    public string File(string relative, string content = "x")
    {
        var path = Path(relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, content);
        return path;
    }

    public void Dispose() => Directory.Delete(Root, recursive: true);

    /// <summary>
    /// Every full_path in the index database, in order.
    /// </summary>
    public static string[] Rows(string database)
    {
        using var connection = new SqliteConnection($"Data Source={database};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT full_path FROM file_entry ORDER BY full_path;";
        using var reader = command.ExecuteReader();
        var rows = new List<string>();
        while (reader.Read()) rows.Add(reader.GetString(0));
        return [.. rows];
    }

    /// <summary>
    /// Waits up to ten seconds for a condition that another thread makes true.
    /// </summary>
    public static async Task Eventually(Func<bool> condition)
    {
        for (var attempt = 0; attempt < 100 && !condition(); attempt++) await Task.Delay(100);
        Assert.True(condition());
    }
}

public sealed class Collected<T> : IProgress<T>
{
    public ConcurrentQueue<T> Items { get; } = new();

    public void Report(T value) => Items.Enqueue(value);
}

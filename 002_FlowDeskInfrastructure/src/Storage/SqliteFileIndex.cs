/*
 * Keeps the file index in SQLite. file_entry holds, for each indexed path, normalized search text,
 * the NTFS file reference and volume, and the generation of the scan that last wrote the row.
 * journal_checkpoint holds each volume's change-journal position. Writes go through Upsert,
 * DeleteAsync, which removes a path with its subtree, and MoveAsync, which rewrites a subtree's
 * paths in place, and all subtree selection relies on AtOrUnder's prefix match. A baseline tags
 * rows with a generation, and CompleteBaselineAsync drops the untagged ones.
 * ApplyJournalChangesAsync looks up each file reference's current paths, then moves, deletes and
 * upserts rows, and saves the checkpoint in the same transaction.
 */
using System.Text.Json;
using FlowDesk.Core.Abstractions;
using FlowDesk.Core.Indexing;
using FlowDesk.Core.Models;
using FlowDesk.Core.Search;
using Microsoft.Data.Sqlite;

namespace FlowDesk.Infrastructure.Storage;

/// <summary>
/// The index database: one row a path in file_entry, compared without case as the code compares
/// paths, and one journal checkpoint a volume. Each call opens its own connection.
/// </summary>
public sealed class SqliteFileIndex : IFileIndexStore
{
    /// <summary>
    /// Runs on every construction, and IF NOT EXISTS keeps a second run harmless. WAL lets readers
    /// continue while a writer holds a transaction. The reference index serves
    /// ReferencePathsAsync's lookup by volume and file reference.
    /// </summary>
    private const string Schema = """
        PRAGMA journal_mode = WAL;
        CREATE TABLE IF NOT EXISTS file_entry (
            id INTEGER PRIMARY KEY,
            full_path TEXT NOT NULL UNIQUE COLLATE NOCASE,
            name TEXT NOT NULL,
            extension TEXT NOT NULL,
            size INTEGER NOT NULL,
            modified_utc INTEGER NOT NULL,
            created_utc INTEGER NOT NULL,
            attributes INTEGER NOT NULL,
            is_directory INTEGER NOT NULL,
            normalized_name TEXT NOT NULL,
            normalized_path TEXT NOT NULL,
            initial_consonants TEXT NOT NULL,
            last_opened_utc INTEGER,
            open_count INTEGER NOT NULL DEFAULT 0,
            ntfs_file_reference INTEGER,
            volume_root TEXT COLLATE NOCASE,
            scan_generation TEXT);
        CREATE INDEX IF NOT EXISTS file_entry_reference ON file_entry (volume_root, ntfs_file_reference);
        CREATE TABLE IF NOT EXISTS journal_checkpoint (
            volume_root TEXT PRIMARY KEY COLLATE NOCASE,
            volume_identity TEXT NOT NULL,
            journal_id TEXT NOT NULL,
            next_usn INTEGER NOT NULL,
            scope TEXT NOT NULL,
            baseline_complete INTEGER NOT NULL);
        PRAGMA user_version = 1;
        """;

    /// <summary>
    /// A row keeps its id, last_opened_utc and open_count, which the index owns.
    /// </summary>
    private const string Upsert = """
        INSERT INTO file_entry (full_path, name, extension, size, modified_utc, created_utc, attributes,
            is_directory, normalized_name, normalized_path, initial_consonants, last_opened_utc, open_count,
            ntfs_file_reference, volume_root, scan_generation)
        VALUES ($full_path, $name, $extension, $size, $modified_utc, $created_utc, $attributes,
            $is_directory, $normalized_name, $normalized_path, $initial_consonants, $last_opened_utc, $open_count,
            $ntfs_file_reference, $volume_root, $scan_generation)
        ON CONFLICT (full_path) DO UPDATE SET full_path = excluded.full_path, name = excluded.name,
            extension = excluded.extension, size = excluded.size, modified_utc = excluded.modified_utc,
            created_utc = excluded.created_utc, attributes = excluded.attributes,
            is_directory = excluded.is_directory, normalized_name = excluded.normalized_name,
            normalized_path = excluded.normalized_path, initial_consonants = excluded.initial_consonants,
            ntfs_file_reference = excluded.ntfs_file_reference, volume_root = excluded.volume_root,
            scan_generation = excluded.scan_generation;
        """;

    /// <summary>
    /// Pooling is off, so each Open creates a new physical connection that is closed when it is
    /// disposed.
    /// </summary>
    private readonly string _connectionString;

    public SqliteFileIndex(IndexDatabasePaths paths)
    {
        // The database folder is created first, because ReadWriteCreate creates the file but not
        // its folder.
        Directory.CreateDirectory(Path.GetDirectoryName(paths.IndexDatabase)!);
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = paths.IndexDatabase,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false
        }.ToString();
        // The schema is applied at once, so every later call finds the tables.
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = Schema;
        command.ExecuteNonQuery();
    }

    public async Task UpsertBatchAsync(IReadOnlyList<IndexedFile> files, CancellationToken cancellationToken)
    {
        using var connection = Open();
        // With one transaction per batch, either every row lands or none does.
        using var transaction = connection.BeginTransaction();
        // A single command serves every row, and ExecuteAsync clears and rebinds its parameters
        // for each one.
        using var upsert = Command(connection, transaction, Upsert);
        foreach (var file in files)
        {
            await UpsertAsync(upsert, file, cancellationToken).ConfigureAwait(false);
        }
        // If an error or cancellation throws before this line, disposing the transaction rolls the
        // whole batch back.
        transaction.Commit();
    }

    public async Task RemovePathAsync(string path, CancellationToken cancellationToken)
    {
        using var connection = Open();
        // There is no transaction here, because deleting a path and its subtree takes a single
        // statement.
        await DeleteAsync(connection, null, path, null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Moves the row and every row under it, keeping ids and open history; rows already standing
    /// at the new path give way.
    /// </summary>
    public async Task RenamePathAsync(string oldPath, string newPath, CancellationToken cancellationToken)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        // MoveAsync runs several statements inside this transaction, so a failure partway rolls
        // back instead of leaving rows half renamed.
        await MoveAsync(transaction, oldPath, newPath, cancellationToken).ConfigureAwait(false);
        transaction.Commit();
    }

    public async Task PruneFolderGenerationAsync(string root, string generation, CancellationToken cancellationToken)
    {
        using var connection = Open();
        // Deletes rows at or under root whose scan_generation differs from generation, NULL
        // included, so rows this scan did not touch go.
        await DeleteAsync(connection, null, root, generation, cancellationToken).ConfigureAwait(false);
    }

    public async Task<JournalCheckpoint?> GetJournalCheckpointAsync(string volumeRoot, CancellationToken cancellationToken)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT volume_root, volume_identity, journal_id, next_usn, scope, baseline_complete
            FROM journal_checkpoint WHERE volume_root = $volume_root;
            """;
        command.Parameters.AddWithValue("$volume_root", volumeRoot);
        using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // Returns null when no row exists, meaning the volume has no checkpoint yet.
        return await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
            ? new JournalCheckpoint(reader.GetString(0), reader.GetString(1), reader.GetString(2),
                reader.GetInt64(3), reader.GetString(4), reader.GetBoolean(5))
            : null;
    }

    /// <summary>
    /// The write is an upsert on volume_root, so it replaces the volume's previous checkpoint.
    /// </summary>
    public async Task SaveJournalCheckpointAsync(JournalCheckpoint checkpoint, CancellationToken cancellationToken)
    {
        using var connection = Open();
        await SaveCheckpointAsync(connection, null, checkpoint, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Rows of the volume and rows under the roots that this baseline did not tag with its
    /// generation go, and the checkpoint is saved as complete, in one transaction.
    /// </summary>
    public async Task CompleteBaselineAsync(
        IReadOnlyList<string> roots, string generation, JournalCheckpoint checkpoint, CancellationToken cancellationToken)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        // IS NOT treats NULL as differing, so rows of this volume with no generation are deleted
        // too. Rows of other volumes are untouched.
        await ExecuteAsync(connection, transaction,
            "DELETE FROM file_entry WHERE volume_root = $volume_root AND scan_generation IS NOT $generation;",
            cancellationToken, ("$volume_root", checkpoint.VolumeRoot), ("$generation", generation)).ConfigureAwait(false);
        // Rows under each root are pruned as well, which also reaches rows whose volume_root does
        // not match the checkpoint's.
        foreach (var root in roots)
        {
            await DeleteAsync(connection, transaction, root, generation, cancellationToken).ConfigureAwait(false);
        }
        // The with-copy sets the complete flag even when the caller passed false.
        await SaveCheckpointAsync(connection, transaction, checkpoint with { BaselineComplete = true }, cancellationToken)
            .ConfigureAwait(false);
        transaction.Commit();
    }

    /// <summary>
    /// A reference with no rows is absent from the dictionary rather than mapped to an empty list.
    /// </summary>
    public async Task<IReadOnlyDictionary<long, IReadOnlyList<string>>> GetReferencePathsAsync(
        string volumeRoot, IReadOnlyList<long> references, CancellationToken cancellationToken)
    {
        using var connection = Open();
        return await ReferencePathsAsync(connection, null, volumeRoot, references, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A change without entries removes its reference's rows with the rows under them; a change
    /// with entries replaces its reference's rows, moving the rows under a renamed folder along.
    /// The checkpoint is saved in the same transaction.
    /// </summary>
    public async Task ApplyJournalChangesAsync(
        IReadOnlyList<JournalIndexChange> changes, JournalCheckpoint checkpoint, CancellationToken cancellationToken)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        // All references are looked up in one query before any change is applied, so oldPaths
        // reflect the index at the start of the batch.
        var known = await ReferencePathsAsync(connection, transaction, checkpoint.VolumeRoot,
            changes.Select(change => change.FileReference).ToArray(), cancellationToken).ConfigureAwait(false);
        using var upsert = Command(connection, transaction, Upsert);
        foreach (var change in changes)
        {
            // A reference the index has never seen has no old paths, so its entries are just
            // inserted.
            var oldPaths = known.GetValueOrDefault(change.FileReference) ?? [];
            // CurrentEntries takes precedence over CurrentEntry. When both are null the file is
            // gone, which gives no entries.
            var entries = change.CurrentEntries ?? (change.CurrentEntry is { } current ? [current] : []);
            // Exactly one old path and one new path that differ under ordinal comparison count as
            // a rename, so MoveAsync carries the subtree along and keeps its ids. A change only in
            // case, such as C:\A to C:\a, also counts.
            if (oldPaths.Count == 1 && entries.Count == 1 && !oldPaths[0].Equals(entries[0].FullPath, StringComparison.Ordinal))
            {
                await MoveAsync(transaction, oldPaths[0], entries[0].FullPath, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                // Otherwise each old path with no matching entry, compared without case, is
                // deleted with its subtree. For a file with several paths, only the paths it lost
                // go.
                foreach (var path in oldPaths.Where(path => !entries.Any(entry => entry.FullPath.Equals(path, StringComparison.OrdinalIgnoreCase))))
                {
                    await DeleteAsync(connection, transaction, path, null, cancellationToken).ConfigureAwait(false);
                }
            }
            foreach (var entry in entries)
            {
                // Entries are stamped with the checkpoint's volume and the change's reference, so
                // the next lookup finds them. The upsert keeps an existing row's open history.
                await UpsertAsync(upsert, entry with
                {
                    VolumeRoot = checkpoint.VolumeRoot,
                    NtfsFileReference = change.FileReference
                }, cancellationToken).ConfigureAwait(false);
            }
        }
        // Saving the checkpoint in the same transaction means it never advances without the
        // changes it covers, and changes are never committed without it.
        await SaveCheckpointAsync(connection, transaction, checkpoint, cancellationToken).ConfigureAwait(false);
        transaction.Commit();
    }

    /// <summary>
    /// If opening fails the connection is disposed, so the caller never holds one that failed to
    /// open.
    /// </summary>
    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        try
        {
            connection.Open();
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// One upsert command serves a whole batch, so its statement is prepared once.
    /// </summary>
    private static async Task UpsertAsync(SqliteCommand upsert, IndexedFile file, CancellationToken cancellationToken)
    {
        // Times are stored as UTC ticks, and null values such as a missing last-opened time bind
        // as SQL NULL.
        await ExecuteAsync(upsert, cancellationToken,
            ("$full_path", file.FullPath), ("$name", file.Name), ("$extension", file.Extension), ("$size", file.Size),
            ("$modified_utc", file.ModifiedUtc.UtcTicks), ("$created_utc", file.CreatedUtc.UtcTicks),
            ("$attributes", (int)file.Attributes), ("$is_directory", file.IsDirectory),
            ("$normalized_name", file.NormalizedName), ("$normalized_path", file.NormalizedPath),
            ("$initial_consonants", file.InitialConsonants), ("$last_opened_utc", file.LastOpenedUtc?.UtcTicks),
            ("$open_count", file.OpenCount), ("$ntfs_file_reference", file.NtfsFileReference),
            ("$volume_root", file.VolumeRoot), ("$scan_generation", file.ScanGeneration)).ConfigureAwait(false);
    }

    private static async Task MoveAsync(SqliteTransaction transaction, string oldPath, string newPath, CancellationToken cancellationToken)
    {
        var connection = transaction.Connection!;
        // Both paths are made absolute and lose any trailing separator, so the prefix slice below
        // lines up with stored paths.
        oldPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(oldPath));
        newPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(newPath));
        // Rows at or under the destination are cleared first so the unique full_path cannot
        // collide. Rows that are also under the source are spared, since they move too; for
        // example, moving C:\a to C:\a\b keeps C:\a\b's rows.
        await ExecuteAsync(connection, transaction,
            "DELETE FROM file_entry WHERE " + AtOrUnder("$new") + " AND NOT " + AtOrUnder("$old") + ";",
            cancellationToken, [.. PathParameters("$new", newPath), .. PathParameters("$old", oldPath)])
            .ConfigureAwait(false);
        // Ids and paths are read completely before any update, because the updated rows match this
        // same query.
        var rows = new List<(long Id, string Path)>();
        using (var command = Command(connection, transaction, "SELECT id, full_path FROM file_entry WHERE " + AtOrUnder("$path") + ";"))
        {
            foreach (var (name, value) in PathParameters("$path", oldPath)) command.Parameters.AddWithValue(name, value);
            using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) rows.Add((reader.GetInt64(0), reader.GetString(1)));
        }
        foreach (var (id, path) in rows)
        {
            var moved = newPath + path[oldPath.Length..];
            await ExecuteAsync(connection, transaction,
                "UPDATE file_entry SET full_path = $full_path, normalized_path = $normalized_path WHERE id = $id;",
                cancellationToken, ("$full_path", moved), ("$normalized_path", SearchText.Normalize(moved)), ("$id", id))
                .ConfigureAwait(false);
        }
        // The moved row itself takes its new name; the rows under it keep theirs.
        var movedName = Path.GetFileName(newPath);
        // A directory gets an empty extension, and a file gets its lower-case extension without
        // the dot, so Report.PDF gives pdf. The row is matched through the column's NOCASE
        // collation.
        await ExecuteAsync(connection, transaction, """
            UPDATE file_entry SET name = $name, normalized_name = $normalized_name, initial_consonants = $initial_consonants,
                extension = CASE WHEN is_directory THEN '' ELSE $extension END
            WHERE full_path = $full_path;
            """, cancellationToken, ("$name", movedName), ("$normalized_name", SearchText.Normalize(movedName)),
            ("$initial_consonants", SearchText.GetInitialConsonants(movedName)),
            ("$extension", Path.GetExtension(movedName).TrimStart('.').ToLowerInvariant()), ("$full_path", newPath)).ConfigureAwait(false);
    }

    private static async Task<IReadOnlyDictionary<long, IReadOnlyList<string>>> ReferencePathsAsync(
        SqliteConnection connection, SqliteTransaction? transaction, string volumeRoot, IReadOnlyList<long> references,
        CancellationToken cancellationToken)
    {
        // The references go in as a single JSON array read with json_each, so any number of them
        // fits into one parameter.
        using var command = Command(connection, transaction, """
            SELECT ntfs_file_reference, full_path FROM file_entry
            WHERE volume_root = $volume_root AND ntfs_file_reference IN (SELECT value FROM json_each($references));
            """);
        command.Parameters.AddWithValue("$volume_root", volumeRoot);
        // Two references serialize as a JSON array such as [12,40].
        command.Parameters.AddWithValue("$references", JsonSerializer.Serialize(references));
        var paths = new Dictionary<long, List<string>>();
        using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var reference = reader.GetInt64(0);
            // Rows are grouped by reference, so a file with several paths yields several entries
            // under one key.
            if (!paths.TryGetValue(reference, out var list)) paths[reference] = list = [];
            list.Add(reader.GetString(1));
        }
        return paths.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<string>)pair.Value);
    }

    private static Task SaveCheckpointAsync(
        SqliteConnection connection, SqliteTransaction? transaction, JournalCheckpoint checkpoint, CancellationToken cancellationToken) =>
        ExecuteAsync(connection, transaction, """
            INSERT INTO journal_checkpoint (volume_root, volume_identity, journal_id, next_usn, scope, baseline_complete)
            VALUES ($volume_root, $volume_identity, $journal_id, $next_usn, $scope, $baseline_complete)
            ON CONFLICT (volume_root) DO UPDATE SET volume_identity = excluded.volume_identity,
                journal_id = excluded.journal_id, next_usn = excluded.next_usn, scope = excluded.scope,
                baseline_complete = excluded.baseline_complete;
            """, cancellationToken, ("$volume_root", checkpoint.VolumeRoot), ("$volume_identity", checkpoint.VolumeIdentity),
            ("$journal_id", checkpoint.JournalId), ("$next_usn", checkpoint.NextUsn), ("$scope", checkpoint.Scope),
            ("$baseline_complete", checkpoint.BaselineComplete));

    /// <summary>
    /// Deletes the row at path and every row under it; with a generation, only the rows that the
    /// scan of that generation did not tag.
    /// </summary>
    private static Task<int> DeleteAsync(
        SqliteConnection connection, SqliteTransaction? transaction, string path, string? generation, CancellationToken cancellationToken) =>
        ExecuteAsync(connection, transaction,
            "DELETE FROM file_entry WHERE " + AtOrUnder("$path") + (generation is null ? ";" : " AND scan_generation IS NOT $generation;"),
            cancellationToken, [.. PathParameters("$path", path), ("$generation", generation)]);

    /// <summary>
    /// The row at the named path and every row under it, found by the path with one trailing
    /// separator, so /data does not take /database along.
    /// </summary>
    private static string AtOrUnder(string name) =>
        $"(full_path = {name} OR substr(full_path, 1, length({name}_prefix)) = {name}_prefix COLLATE NOCASE)";

    private static (string Name, object? Value)[] PathParameters(string name, string path)
    {
        // Gives the exact path and the same path with one trailing separator. A root such as C:\
        // already ends in one and is used as is, while C:\data gives C:\data and C:\data\.
        var fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        return [(name, fullPath), (name + "_prefix", Path.EndsInDirectorySeparator(fullPath) ? fullPath : fullPath + Path.DirectorySeparatorChar)];
    }

    private static async Task<int> ExecuteAsync(
        SqliteConnection connection, SqliteTransaction? transaction, string sql, CancellationToken cancellationToken,
        params (string Name, object? Value)[] parameters)
    {
        // Builds a throwaway command for a single statement.
        using var command = Command(connection, transaction, sql);
        return await ExecuteAsync(command, cancellationToken, parameters).ConfigureAwait(false);
    }

    private static Task<int> ExecuteAsync(
        SqliteCommand command, CancellationToken cancellationToken, params (string Name, object? Value)[] parameters)
    {
        // Clearing first means a reused command never keeps the previous row's values.
        command.Parameters.Clear();
        // Null is bound as DBNull.Value to produce SQL NULL.
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command.ExecuteNonQueryAsync(cancellationToken);
    }

    private static SqliteCommand Command(SqliteConnection connection, SqliteTransaction? transaction, string sql)
    {
        var command = connection.CreateCommand();
        // Each command joins the given transaction, or none when it is null; Microsoft.Data.Sqlite
        // requires this while a transaction is open on the connection.
        command.Transaction = transaction;
        command.CommandText = sql;
        return command;
    }
}

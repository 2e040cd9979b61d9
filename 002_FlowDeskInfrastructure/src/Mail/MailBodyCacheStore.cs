/*
 * Keeps a disk cache of mail bodies, one JSON file per message. Each file is named from SHA-256
 * hashes of the account and folder plus the UID validity and UID in hex. Saves serialize to a
 * temporary file and then move it over the entry, while loads validate the file and refresh its
 * last-write time. That time drives both the 30-day expiry and the oldest-first eviction that
 * keeps the folder within a byte budget. Most public methods turn IO and access errors into a miss
 * or false, but Clear lets them propagate, and all operations refuse a cache folder that is a
 * link.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FlowDesk.Core.Mail;

namespace FlowDesk.Infrastructure.Mail;

public sealed class MailBodyCacheStore
{
    /// <summary>
    /// The default total budget across all entries is 256 MiB, and each single entry is further
    /// capped at 16 MiB.
    /// </summary>
    public const long DefaultMaximumBytes = 256L * 1024 * 1024;
    private const long MaximumEntryBytes = 16L * 1024 * 1024;
    private static readonly TimeSpan Retention = TimeSpan.FromDays(30);
    private static readonly JsonSerializerOptions JsonOptions = new() { MaxDepth = 24 };
    private readonly string _directory;
    private readonly long _maximumBytes;
    private readonly TimeProvider _clock;

    public MailBodyCacheStore(
        string directory,
        long maximumBytes = DefaultMaximumBytes,
        TimeProvider? timeProvider = null)
    {
        // The path must be absolute. The folder itself is created only on the first save.
        if (!Path.IsPathFullyQualified(directory)) throw new ArgumentException("본문 저장소에는 절대 경로가 필요합니다.");
        if (maximumBytes <= 0) throw new ArgumentOutOfRangeException(nameof(maximumBytes));
        _directory = Path.GetFullPath(directory);
        _maximumBytes = maximumBytes;
        _clock = timeProvider ?? TimeProvider.System;
    }

    public async Task<MailBody?> TryLoadAsync(MailMessageKey key, CancellationToken cancellationToken = default)
    {
        var path = EntryPath(key);
        try
        {
            CheckDirectory();
            if (!File.Exists(path)) return null;
            var file = new FileInfo(path);
            // A link is ignored rather than read or deleted.
            if ((file.Attributes & FileAttributes.ReparsePoint) != 0) return null;
            // Oversized or stale files are deleted on sight instead of being parsed.
            if (file.Length > MaximumEntryBytes || Expired(file))
            {
                TryDelete(file);
                return null;
            }
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var entry = await JsonSerializer.DeserializeAsync<Entry>(stream, JsonOptions, cancellationToken).ConfigureAwait(false);
            // The version must be 1 and the stored key must equal the requested one. A file whose
            // name matches but whose content is for another key is discarded, as is a body that
            // breaks the size rules.
            if (entry is not { Version: 1 } || entry.Key != key || !ValidBody(entry.Body))
            {
                TryDelete(file);
                return null;
            }
            // A hit refreshes the last-write time, so recently read entries are evicted last.
            Touch(key);
            return entry.Body;
        }
        catch (JsonException)
        {
            // Content that cannot be parsed is treated as corrupt and deleted.
            TryDelete(new FileInfo(path));
            return null;
        }
        catch (Exception error) when (CacheError(error)) { return null; }
    }

    internal void Touch(MailMessageKey key)
    {
        try
        {
            CheckDirectory();
            var path = EntryPath(key);
            if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0)
            {
                File.SetLastWriteTimeUtc(path, _clock.GetUtcNow().UtcDateTime);
            }
        }
        catch (Exception error) when (CacheError(error)) { }
    }

    public async Task<bool> TrySaveAsync(MailMessageKey key, MailBody body, CancellationToken cancellationToken = default)
    {
        if (!ValidBody(body)) return false;
        var path = EntryPath(key);
        // Temporary names take the form body-<32 hex>.tmp, which IsTemporary recognises, so
        // Maintain can clean up leftovers.
        var temporary = Path.Combine(_directory, $"body-{Guid.NewGuid():N}.tmp");
        try
        {
            CheckDirectory();
            // CheckDirectory runs before CreateDirectory, so an existing folder that is a link is
            // rejected first.
            Directory.CreateDirectory(_directory);
            long length;
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await JsonSerializer.SerializeAsync(stream, new Entry(1, key, body), JsonOptions, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                length = stream.Length;
                // The size is known only after serializing. An entry over 16 MiB or over the whole
                // budget is dropped, and the finally deletes its temporary file.
                if (length > MaximumEntryBytes || length > _maximumBytes) return false;
                stream.Flush(flushToDisk: true);
            }
            cancellationToken.ThrowIfCancellationRequested();
            // Makes room for the new bytes. The entry being replaced is not counted because the
            // move overwrites it. If eviction cannot free enough space, nothing is stored.
            if (!TrimToBudget(incomingBytes: length, replacing: path)) return false;
            cancellationToken.ThrowIfCancellationRequested();
            // A link at the destination is never overwritten.
            if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return false;
            File.Move(temporary, path, overwrite: true);
            // Stamps the entry with the injected clock, so expiry and eviction use the same time
            // source as Expired.
            File.SetLastWriteTimeUtc(path, _clock.GetUtcNow().UtcDateTime);
            return true;
        }
        catch (Exception error) when (CacheError(error)) { return false; }
        finally { TryDelete(new FileInfo(temporary)); }
    }

    public void Maintain()
    {
        try
        {
            CheckDirectory();
            if (!Directory.Exists(_directory)) return;
            // Removes temporary files left by interrupted saves, then applies expiry and the
            // budget.
            foreach (var file in new DirectoryInfo(_directory).EnumerateFiles("body-*.tmp"))
            {
                if (IsTemporary(file.Name)) TryDelete(file);
            }
            TrimToBudget();
        }
        catch (Exception error) when (CacheError(error)) { }
    }

    public void RetainMailbox(string accountId, string folderFullName, MailInboxSnapshot snapshot)
    {
        try
        {
            // Deletes entries in this account and folder whose message is not in the snapshot.
            // Entries stored under another UID validity never match and are deleted too.
            var prefix = ScopePrefix(accountId, folderFullName);
            var current = snapshot.Messages
                .Select(message => FileName(new MailMessageKey(accountId, snapshot.UidValidity, message.Uid, folderFullName)))
                .ToHashSet(StringComparer.Ordinal);
            foreach (var file in Files().Where(file => file.Name.StartsWith(prefix, StringComparison.Ordinal)))
            {
                if (!current.Contains(file.Name)) TryDelete(file);
            }
        }
        catch (Exception error) when (CacheError(error)) { }
    }

    public void RetainFolders(string accountId, IReadOnlyList<MailFolder> folders)
    {
        try
        {
            var accountPrefix = Hash(accountId) + "-";
            var current = folders.Select(folder => ScopePrefix(accountId, folder.FullName)).ToHashSet(StringComparer.Ordinal);
            foreach (var file in Files().Where(file => file.Name.StartsWith(accountPrefix, StringComparison.Ordinal)))
            {
                // The first 130 characters are the scope prefix: 64 hex for the account hash, a
                // dash, 64 for the folder hash and a dash. Entries for folders that are not in the
                // list are deleted.
                if (!current.Contains(file.Name[..130])) TryDelete(file);
            }
        }
        catch (Exception error) when (CacheError(error)) { }
    }

    public void Clear()
    {
        CheckDirectory();
        if (!Directory.Exists(_directory)) return;
        foreach (var file in new DirectoryInfo(_directory).EnumerateFiles())
        {
            // Only names that match the entry or temporary pattern are deleted, so other files in
            // the folder are left alone.
            if (IsEntry(file.Name) || IsTemporary(file.Name)) file.Delete();
        }
    }

    /// <summary>
    /// Walks entries oldest first. It deletes each expired file, and deletes any other file while
    /// the total plus incomingBytes exceeds the budget. For example, with a budget of 100, files of
    /// 40 then 50 and 30 incoming, the 40 goes, 50 + 30 = 80 fits, and the method returns true. A
    /// failed delete keeps its bytes counted.
    /// </summary>
    private bool TrimToBudget(long incomingBytes = 0, string? replacing = null)
    {
        var files = Files().Where(file => file.FullName != replacing).OrderBy(file => file.LastWriteTimeUtc).ToArray();
        var total = files.Sum(file => file.Length);
        foreach (var file in files)
        {
            if (Expired(file) || total + incomingBytes > _maximumBytes)
            {
                var length = file.Length;
                if (TryDelete(file)) total -= length;
            }
        }
        return total + incomingBytes <= _maximumBytes;
    }

    /// <summary>
    /// Lists only well-formed entry names that are not links.
    /// </summary>
    private FileInfo[] Files()
    {
        CheckDirectory();
        return Directory.Exists(_directory)
            ? new DirectoryInfo(_directory).EnumerateFiles("*.json").Where(file => IsEntry(file.Name)
                && (file.Attributes & FileAttributes.ReparsePoint) == 0).ToArray()
            : [];
    }

    private void CheckDirectory()
    {
        if (Directory.Exists(_directory) && (File.GetAttributes(_directory) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("본문 캐시 폴더는 링크를 사용할 수 없습니다.");
    }

    /// <summary>
    /// An entry counts as expired when its last-write time is more than 30 days old, and both saves
    /// and loads refresh that time.
    /// </summary>
    private bool Expired(FileInfo file) => _clock.GetUtcNow().UtcDateTime - file.LastWriteTimeUtc > Retention;
    private string EntryPath(MailMessageKey key) => Path.Combine(_directory, FileName(key));

    private static string FileName(MailMessageKey key) =>
        ScopePrefix(key.AccountId, key.FolderFullName) + $"{key.UidValidity:x8}-{key.Uid:x8}.json";

    private static string ScopePrefix(string accountId, string folder) =>
        Hash(accountId) + "-" + Hash(folder) + "-";

    private static string Hash(string value) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    private static bool Hex(string value, int length) => value.Length == length && value.All(character =>
        character is >= '0' and <= '9' or >= 'a' and <= 'f');
    /// <summary>
    /// Requires exactly four dash-separated lowercase hex parts of 64, 64, 8 and 8 characters
    /// before ".json", the shape that FileName produces.
    /// </summary>
    private static bool IsEntry(string name) => name.EndsWith(".json", StringComparison.Ordinal) &&
        name[..^5].Split('-') is [var account, var folder, var validity, var uid]
        && Hex(account, 64) && Hex(folder, 64) && Hex(validity, 8) && Hex(uid, 8);
    private static bool IsTemporary(string name) => name.StartsWith("body-", StringComparison.Ordinal)
        && name.EndsWith(".tmp", StringComparison.Ordinal) && Hex(name[5..^4], 32);

    /// <summary>
    /// Requires non-null Text, and Text and Html of at most 2M characters each. It allows at most
    /// 100 inline images, each with a bounded id and content type and non-null data. The total,
    /// counted as two bytes per character plus the image bytes, must stay within 16 MiB.
    /// </summary>
    private static bool ValidBody(MailBody? body) => body?.Text?.Length <= 2 * 1024 * 1024
        && (body.Html?.Length ?? 0) <= 2 * 1024 * 1024 && (body.InlineImages?.Count ?? 0) <= 100
        && (body.InlineImages?.All(image => image is
        { ContentId.Length: <= 2_048, ContentType.Length: <= 256, Data: not null })
        ?? true) && 2L * (body.Text.Length + (body.Html?.Length ?? 0)) + (body.InlineImages?.Sum(image => (long)image.Data!.Length) ?? 0) <= MaximumEntryBytes;
    private static bool CacheError(Exception error) => error is IOException or UnauthorizedAccessException;
    private static bool TryDelete(FileInfo file)
    {
        try { file.Delete(); return true; }
        catch (Exception error) when (CacheError(error)) { return false; }
    }

    private sealed record Entry(int Version, MailMessageKey Key, MailBody Body);
}

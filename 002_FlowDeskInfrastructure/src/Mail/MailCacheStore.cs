/*
 * Stores a mail cache document as one JSON file in an absolute directory, next to a lock file and
 * a separate body cache in a subdirectory. Loading checks the file size before parsing and then
 * validates the parsed document. Saving validates first, writes to a temporary file, checks its
 * size, forces it to disk and then replaces the cache file. Invalid, oversized or unreadable data
 * raises MailOperationException.
 */
using System.Text.Json;
using FlowDesk.Core.Mail;

namespace FlowDesk.Infrastructure.Mail;

public sealed class MailCacheStore
{
    /// <summary>
    /// The limit is 16 MiB (16,777,216 bytes). Loading checks it against the file length, and
    /// saving checks it against the serialized length.
    /// </summary>
    private const long MaximumCacheBytes = 16L * 1024 * 1024;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };
    private readonly string _directory;

    public MailCacheStore(string directory)
    {
        if (!Path.IsPathFullyQualified(directory))
        {
            throw new ArgumentException("메일 저장소에는 절대 경로가 필요합니다.");
        }
        _directory = Path.GetFullPath(directory);
        // The body cache gets its own 256 MiB limit.
        Bodies = new MailBodyCacheStore(Path.Combine(_directory, "Bodies-v1"), 256L * 1024 * 1024, null);
    }

    private string CachePath => Path.Combine(_directory, "mail-v1.json");
    internal MailBodyCacheStore Bodies { get; }

    /// <summary>
    /// The returned stream is opened with FileShare.None, so the lease lasts until the caller
    /// disposes it. A second open from elsewhere fails with IOException, which is turned into a
    /// user-facing message. The lock file itself stays on disk; only the open handle blocks others.
    /// </summary>
    public FileStream AcquireLease()
    {
        Directory.CreateDirectory(_directory);
        var lockPath = Path.Combine(_directory, "mail.lock");
        try
        {
            return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            throw new MailOperationException("메일 저장소를 열 수 없습니다. 다른 FlowDesk 창이 메일을 사용 중인지 확인하세요.");
        }
    }

    public async Task<MailCacheDocument> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(CachePath))
        {
            return MailCacheDocument.Empty;
        }
        var info = new FileInfo(CachePath);
        // The size is checked before reading, so an oversized file is never parsed.
        if (info.Length > MaximumCacheBytes)
        {
            throw new MailOperationException("메일 캐시가 허용 크기를 초과했습니다. 기존 파일은 보존했습니다.");
        }
        try
        {
            await using var stream = new FileStream(CachePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // A JSON null literal deserializes to null, and Validate rejects that case.
            var document = await JsonSerializer.DeserializeAsync<MailCacheDocument>(stream, JsonOptions, cancellationToken).ConfigureAwait(false);
            Validate(document!);
            return document!;
        }
        catch (JsonException)
        {
            throw new MailOperationException("메일 캐시를 읽을 수 없습니다. 기존 파일은 보존했습니다.");
        }
    }

    public async Task SaveAsync(MailCacheDocument document, CancellationToken cancellationToken = default)
    {
        Validate(document);
        Directory.CreateDirectory(_directory);
        // The "N" format gives 32 hex digits with no hyphens. With FileMode.CreateNew, a name
        // collision fails instead of overwriting another save's file.
        var temporary = Path.Combine(_directory, $"mail-{Guid.NewGuid():N}.tmp");
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await JsonSerializer.SerializeAsync(stream, document, JsonOptions, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                // The size is only known after serializing. Throwing here leaves the current cache
                // file as it is, and the finally block removes the temporary file.
                if (stream.Length > MaximumCacheBytes)
                {
                    throw new MailOperationException("메일 캐시의 허용 크기를 초과했습니다.");
                }
                // Flush(true) pushes OS buffers to disk before the rename, so a crash cannot leave
                // an empty replacement file.
                stream.Flush(true);
            }
            // A save cancelled after writing still does not replace the cache.
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temporary, CachePath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists, so this deletes only
            // after a failure.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    private static void Validate(MailCacheDocument document)
    {
        // An inbox requires an account. Every UID must be nonzero, must not exceed HighWaterUid
        // and must be unique. For example, UIDs [5, 7, 5] give a distinct count of 2 against 3
        // messages, so the document is rejected. Null Recipients or CcRecipients pass, because a
        // lifted comparison with null is false.
        if (document is null
            || document.Version != 1
            || (document.Account is null && document.Inbox is not null)
            || (document.Inbox is not null && (document.Inbox.UidValidity == 0
                || document.Inbox.Messages is null
                || document.Inbox.Messages.Count > 500
                || document.Inbox.Messages.Any(message => message is null
                    || message.Uid == 0
                    || message.Attachments is null
                    || message.Subject is null
                    || message.Sender is null
                    || message.Attachments.Count > 100
                    || message.Subject.Length > 1000
                    || message.Sender.Length > 1000
                    || message.Recipients?.Length > 1000
                    || message.CcRecipients?.Length > 4000
                    || message.Uid > document.Inbox.HighWaterUid
                    || message.Attachments.Any(attachment => attachment is null
                        || string.IsNullOrEmpty(attachment.PartId)
                        || attachment.FileName is null
                        || attachment.FileName.Length > 240
                        || attachment.ContentType is null
                        || attachment.EncodedBytes < 0))
                || document.Inbox.Messages.Select(message => message.Uid).Distinct().Count() != document.Inbox.Messages.Count)))
        {
            throw new MailOperationException("지원하지 않거나 손상된 메일 캐시입니다. 기존 파일은 보존했습니다.");
        }
        // The MailAccount helpers are called only for the exceptions they throw; their results are
        // discarded.
        if (document.Account is { } account)
        {
            if (account.LoginName is null || account.Host is null)
            {
                throw new MailOperationException("메일 계정 정보가 손상됐습니다.");
            }
            try
            {
                MailAccount.NormalizeLogin(account.LoginName);
                MailAccount.NormalizeHost(account.Host);
                MailAccount.ValidatePort(account.Port);
                MailAccount.ValidateSyncInterval(account.SyncIntervalMinutes);
            }
            catch (ArgumentException)
            {
                throw new MailOperationException("메일 계정 정보가 손상됐습니다.");
            }
        }
    }
}

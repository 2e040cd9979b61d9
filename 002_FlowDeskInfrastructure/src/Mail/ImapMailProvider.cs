/*
 * Gives the app IMAP access to one mail account through MailKit: it reads a folder's newest
 * messages, lists folders, fetches a body with its inline images, sets flags, moves messages and
 * streams an attachment. Every public operation goes through RunAsync, which connects,
 * authenticates and disconnects around a delegate, and bounds the whole call with a time limit
 * linked to the caller's token. Operations on existing messages take MailMessageKey values and
 * open the folder through OpenAsync, which refuses a folder whose UIDVALIDITY no longer matches
 * the key. The calls that act on several keys first check them with ValidateKeys. Failures the
 * user can act on are raised as MailOperationException.
 */
using FlowDesk.Core.Mail;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using MailFolder = FlowDesk.Core.Mail.MailFolder;

namespace FlowDesk.Infrastructure.Mail;

/// <summary>
/// IMAP over MailKit: each call opens one connection, signs in with the app password and closes
/// it. Values are cut to the caps that MailCacheStore enforces.
/// </summary>
public sealed class ImapMailProvider : IMailProvider
{
    /// <summary>
    /// At most this many of the highest UIDs in a folder are fetched, and the snapshot records
    /// whether more existed.
    /// </summary>
    private const int MaximumMessages = 500;
    /// <summary>
    /// Covers the whole call from connect through disconnect, and runs alongside the caller's own
    /// token.
    /// </summary>
    private static readonly TimeSpan TimeLimit = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Passes the inbox's full name to GetFolderAsync, and FindFolderAsync maps that name to
    /// client.Inbox.
    /// </summary>
    public Task<MailInboxSnapshot> GetInboxAsync(MailAccount account, string appPassword, CancellationToken cancellationToken) =>
        GetFolderAsync(account, MailFolder.InboxFullName, appPassword, cancellationToken);

    public Task<MailInboxSnapshot> GetFolderAsync(MailAccount account, string folderFullName, string appPassword, CancellationToken cancellationToken) =>
        RunAsync(account, appPassword, cancellationToken, async (client, token) =>
        {
            var folder = await FindFolderAsync(client, folderFullName, token).ConfigureAwait(false);
            await folder.OpenAsync(FolderAccess.ReadOnly, token).ConfigureAwait(false);
            // UIDs are sorted ascending so the last MaximumMessages of them are the newest. With
            // 620 UIDs, the first 120 are skipped and 500 are kept.
            var uids = (await folder.SearchAsync(SearchQuery.All, token).ConfigureAwait(false)).OrderBy(uid => uid.Id).ToArray();
            var newest = uids.Skip(Math.Max(0, uids.Length - MaximumMessages)).ToArray();
            // An empty folder skips the fetch and yields no summaries.
            var summaries = newest.Length == 0 ? [] : await folder.FetchAsync(newest,
                MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope | MessageSummaryItems.Flags
                | MessageSummaryItems.Size | MessageSummaryItems.BodyStructure | MessageSummaryItems.InternalDate,
                token).ConfigureAwait(false);
            // Messages are listed newest first. A missing envelope part becomes an empty string
            // through Cap, and a missing internal date falls back to the envelope date, then to
            // the Unix epoch. At most 100 attachments are kept per message.
            var messages = summaries.OrderByDescending(summary => summary.UniqueId.Id).Select(summary => new MailMessageSummary(
                summary.UniqueId.Id,
                Cap(summary.Envelope?.Subject, 1000),
                Cap(summary.Envelope?.From.ToString(), 1000),
                (summary.InternalDate ?? summary.Envelope?.Date ?? DateTimeOffset.UnixEpoch).ToUniversalTime(),
                summary.Flags?.HasFlag(MessageFlags.Seen) ?? false,
                summary.Size ?? 0,
                summary.Attachments.Take(100).Select(part => new MailAttachment(
                    part.PartSpecifier, Cap(part.FileName, 240), part.Octets, part.ContentType.MimeType)).ToArray(),
                Cap(summary.Envelope?.To.ToString(), 1000),
                summary.Flags?.HasFlag(MessageFlags.Flagged) ?? false,
                Cap(summary.Envelope?.Cc.ToString(), 4000))).ToArray();
            // UIDNEXT − 1 also covers messages deleted since; without it the highest listed UID.
            var highWater = folder.UidNext is { } next ? next.Id - 1 : uids.Select(uid => uid.Id).DefaultIfEmpty(0u).Max();
            // The last argument tells the caller that the list was cut at MaximumMessages.
            return new MailInboxSnapshot(folder.UidValidity, highWater, DateTimeOffset.UtcNow, messages, uids.Length > MaximumMessages);
        });

    public Task<IReadOnlyList<MailFolder>> GetFoldersAsync(MailAccount account, string appPassword, CancellationToken cancellationToken) =>
        RunAsync(account, appPassword, cancellationToken, async (client, token) =>
        {
            // Only the first personal namespace is listed.
            var folders = await client.GetFoldersAsync(client.PersonalNamespaces[0], cancellationToken: token).ConfigureAwait(false);
            // The inbox is recognised by name without case, and Trash by the server's folder
            // attribute. The last value is false for folders marked NoSelect or NonExistent.
            return (IReadOnlyList<MailFolder>)folders.Select(folder => new MailFolder(
                folder.FullName,
                folder.Name,
                folder.FullName.Equals(MailFolder.InboxFullName, StringComparison.OrdinalIgnoreCase) ? MailFolderRole.Inbox
                    : folder.Attributes.HasFlag(FolderAttributes.Trash) ? MailFolderRole.Trash : MailFolderRole.Other,
                !folder.Attributes.HasFlag(FolderAttributes.NoSelect) && !folder.Attributes.HasFlag(FolderAttributes.NonExistent)))
                .ToArray();
        });

    /// <summary>
    /// The message is fetched with BODY.PEEK, so opening it does not mark it read.
    /// </summary>
    public Task<MailBody> GetBodyAsync(MailAccount account, MailMessageKey key, string appPassword, CancellationToken cancellationToken) =>
        RunAsync(account, appPassword, cancellationToken, async (client, token) =>
        {
            var folder = await OpenAsync(client, key, FolderAccess.ReadOnly, token).ConfigureAwait(false);
            using var message = await folder.GetMessageAsync(new UniqueId(key.Uid), token).ConfigureAwait(false);
            var html = message.HtmlBody;
            var images = new List<MailInlineImage>();
            // Only parts with a Content-Id are decoded as inline images. MailImageData.FromBytes
            // decides which to keep, and parts it returns null for are dropped.
            foreach (var part in message.BodyParts.OfType<MimePart>().Where(part => !string.IsNullOrEmpty(part.ContentId)))
            {
                using var bytes = new MemoryStream();
                await part.Content!.DecodeToAsync(bytes, token).ConfigureAwait(false);
                if (MailImageData.FromBytes(bytes.ToArray()) is { } image)
                    images.Add(new MailInlineImage(part.ContentId!, image.ContentType, image.Bytes));
            }
            // Plain text is used when present. Otherwise the text is derived from the HTML, the
            // flag is true only in that case, and the body is empty when neither part exists.
            return message.TextBody is { } text
                ? new MailBody(text, false, html, images)
                : new MailBody(html is null ? string.Empty : MailBodyText.FromHtml(html), html is not null, html, images);
        });

    /// <summary>
    /// Adds the Seen flag to a single message.
    /// </summary>
    public Task MarkAsReadAsync(MailAccount account, MailMessageKey key, string appPassword, CancellationToken cancellationToken) =>
        StoreAsync(account, [key], MessageFlags.Seen, true, appPassword, cancellationToken);

    /// <summary>
    /// A Seen request maps to the Seen flag, and every other enum value maps to Flagged; value
    /// chooses between adding and removing it.
    /// </summary>
    public Task SetFlagAsync(MailAccount account, IReadOnlyList<MailMessageKey> keys, MailMessageFlag flag, bool value, string appPassword, CancellationToken cancellationToken) =>
        StoreAsync(account, keys, flag == MailMessageFlag.Seen ? MessageFlags.Seen : MessageFlags.Flagged, value, appPassword, cancellationToken);

    public Task MoveAsync(MailAccount account, IReadOnlyList<MailMessageKey> keys, string destinationFullName, bool requireTrash, string appPassword, CancellationToken cancellationToken) =>
        RunAsync(account, appPassword, cancellationToken, async (client, token) =>
        {
            ValidateKeys(keys);
            var destination = await FindFolderAsync(client, destinationFullName, token).ConfigureAwait(false);
            // With requireTrash set, a destination that lacks the Trash attribute is refused
            // before anything moves.
            if (requireTrash && !destination.Attributes.HasFlag(FolderAttributes.Trash))
                throw new MailOperationException("휴지통 메일함을 찾지 못했습니다. 메일함 목록을 새로고침하세요.");
            // ValidateKeys guarantees that all keys share one folder and UIDVALIDITY, so the first
            // key opens the source.
            var source = await OpenAsync(client, keys[0], FolderAccess.ReadWrite, token).ConfigureAwait(false);
            try
            {
                await source.MoveToAsync(keys.Select(key => new UniqueId(key.Uid)).ToArray(), destination, token).ConfigureAwait(false);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                // A failure partway through may leave some messages moved, so the exception is
                // marked MayHaveChanged. Cancellation passes through unchanged.
                throw new MailOperationException("메일을 이동하지 못했습니다. 새로고침해 서버 상태를 확인하세요.") { MayHaveChanged = true };
            }
            return true;
        });

    public Task DownloadAttachmentAsync(MailAccount account, MailMessageKey key, string appPassword, MailAttachment attachment, Stream destination, CancellationToken cancellationToken) =>
        RunAsync(account, appPassword, cancellationToken, async (client, token) =>
        {
            var folder = await OpenAsync(client, key, FolderAccess.ReadOnly, token).ConfigureAwait(false);
            var uid = new UniqueId(key.Uid);
            // Only the body structure is fetched, to find the part whose specifier equals the
            // attachment's PartId.
            var summary = (await folder.FetchAsync([uid], MessageSummaryItems.BodyStructure, token).ConfigureAwait(false)).SingleOrDefault();
            var part = summary?.BodyParts.FirstOrDefault(item => item.PartSpecifier == attachment.PartId)
                ?? throw new MailOperationException("첨부파일을 서버에서 찾지 못했습니다. 새로고침하세요.");
            // A part that is not a single MimePart, such as a multipart, is reported as missing.
            if (await folder.GetBodyPartAsync(uid, part, token).ConfigureAwait(false) is not MimePart content)
                throw new MailOperationException("첨부파일을 서버에서 찾지 못했습니다. 새로고침하세요.");
            // Undoes the transfer encoding and writes directly into the caller's stream, which is
            // left open.
            await content.Content!.DecodeToAsync(destination, token).ConfigureAwait(false);
            return true;
        });

    /// <summary>
    /// Keys of one request must name distinct, nonzero UIDs of one account, folder and
    /// UIDVALIDITY.
    /// </summary>
    public static void ValidateKeys(IReadOnlyList<MailMessageKey> keys)
    {
        // An empty list fails at once, as do UIDs 5 and 5, and two keys from different folders
        // fail the single-group check.
        if (keys.Count == 0 || keys.Any(key => key.Uid == 0)
            || keys.DistinctBy(key => key.Uid).Count() != keys.Count
            || keys.DistinctBy(key => (key.AccountId, key.FolderFullName, key.UidValidity)).Count() != 1)
            throw new MailOperationException("선택한 메일을 확인할 수 없습니다. 새로고침 후 다시 선택하세요.");
    }

    private static Task StoreAsync(MailAccount account, IReadOnlyList<MailMessageKey> keys, MessageFlags flags, bool value, string appPassword, CancellationToken cancellationToken) =>
        RunAsync(account, appPassword, cancellationToken, async (client, token) =>
        {
            ValidateKeys(keys);
            var folder = await OpenAsync(client, keys[0], FolderAccess.ReadWrite, token).ConfigureAwait(false);
            // Silent asks the server not to echo the resulting flags back.
            await folder.StoreAsync(keys.Select(key => new UniqueId(key.Uid)).ToArray(),
                new StoreFlagsRequest(value ? StoreAction.Add : StoreAction.Remove, flags) { Silent = true }, token).ConfigureAwait(false);
            return true;
        });

    /// <summary>
    /// A refused sign-in becomes MailSignInException; a server that stops answering ends the call
    /// with an OperationCanceledException when the time limit passes.
    /// </summary>
    private static async Task<T> RunAsync<T>(MailAccount account, string appPassword, CancellationToken cancellationToken, Func<ImapClient, CancellationToken, Task<T>> action)
    {
        // Cancellation by either the caller or the elapsed time limit stops every step below.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(TimeLimit);
        // A new client is created for each call, and disposing it releases the connection even
        // when the action throws.
        using var client = new ImapClient();
        // Auto lets MailKit choose the TLS mode from the port.
        await client.ConnectAsync(account.Host, account.Port, SecureSocketOptions.Auto, limit.Token).ConfigureAwait(false);
        try
        {
            await client.AuthenticateAsync(account.LoginName, appPassword, limit.Token).ConfigureAwait(false);
        }
        catch (AuthenticationException)
        {
            // Only AuthenticationException is translated, and other connect or sign-in errors
            // propagate as they are.
            throw new MailSignInException();
        }
        var result = await action(client, limit.Token).ConfigureAwait(false);
        // The logout runs only on success. If the action throws, this step is skipped and disposal
        // closes the client.
        await client.DisconnectAsync(true, limit.Token).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// The inbox is matched by name without case and taken from client.Inbox, while any other name
    /// is looked up on the server.
    /// </summary>
    private static async Task<IMailFolder> FindFolderAsync(ImapClient client, string fullName, CancellationToken token) =>
        fullName.Equals(MailFolder.InboxFullName, StringComparison.OrdinalIgnoreCase)
            ? client.Inbox
            : await client.GetFolderAsync(fullName, token).ConfigureAwait(false);

    private static async Task<IMailFolder> OpenAsync(ImapClient client, MailMessageKey key, FolderAccess access, CancellationToken token)
    {
        var folder = await FindFolderAsync(client, key.FolderFullName, token).ConfigureAwait(false);
        await folder.OpenAsync(access, token).ConfigureAwait(false);
        // A changed UIDVALIDITY means the key's UIDs may now name different messages, so the call
        // stops before using them.
        if (folder.UidValidity != key.UidValidity)
            throw new MailOperationException("서버의 메일함이 바뀌었습니다. 새로고침한 뒤 다시 시도하세요.");
        return folder;
    }

    /// <summary>
    /// Null becomes an empty string, and longer text is cut to its first length UTF-16 units;
    /// Cap("abcdef", 4) gives "abcd".
    /// </summary>
    private static string Cap(string? value, int length) =>
        value is null ? string.Empty : value.Length <= length ? value : value[..length];
}

/*
 * Immutable records for cached mail state: message summaries, keys that locate a message by
 * account, UID validity, UID and folder, folders with a role, and a versioned cache document that
 * holds an optional account and inbox snapshot.
 */
using System;
using System.Collections.Generic;

namespace FlowDesk.Core.Mail;

public sealed record MailMessageSummary(
    uint Uid,
    string Subject,
    string Sender,
    DateTimeOffset ReceivedUtc,
    bool IsRead,
    long Size,
    IReadOnlyList<MailAttachment> Attachments,
    string? Recipients = null,
    bool IsFlagged = false,
    string? CcRecipients = null);

/// <summary>
/// FolderFullName defaults to the same "INBOX" name as MailFolder.InboxFullName, so a key built
/// without a folder points at the inbox.
/// </summary>
public sealed record MailMessageKey(
    string AccountId,
    uint UidValidity,
    uint Uid,
    string FolderFullName = "INBOX");

public sealed record MailFolder(
    string FullName,
    string DisplayName,
    MailFolderRole Role,
    bool CanSelect = true)
{
    public const string InboxFullName = "INBOX";

    public static MailFolder Inbox { get; } = new(
        "INBOX",
        "받은편지함",
        MailFolderRole.Inbox);
}

public sealed record MailInboxSnapshot(
    uint UidValidity,
    uint HighWaterUid,
    DateTimeOffset SyncedAtUtc,
    IReadOnlyList<MailMessageSummary> Messages,
    bool IsLimited = false);

public sealed record MailCacheDocument(
    int Version,
    MailAccount? Account,
    MailInboxSnapshot? Inbox)
{
    /// <summary>
    /// Version 1 with neither an account nor an inbox cached.
    /// </summary>
    public static MailCacheDocument Empty { get; } = new(1, null, null);
}

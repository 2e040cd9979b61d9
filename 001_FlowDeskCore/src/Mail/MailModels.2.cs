/*
 * Immutable mail view-state records: workspace state chooses its visible snapshot by folder name,
 * and bodies carry text, optional HTML and inline image bytes.
 */
namespace FlowDesk.Core.Mail;

public sealed record MailWorkspaceState(MailAccount? Account, MailInboxSnapshot? Inbox, bool IsBusy, string Status, bool NeedsSignIn = false)
{
    public bool StatusIsTemporary { get; init; }

    public IReadOnlyList<MailFolder> Folders { get; init; } = [MailFolder.Inbox];

    public bool FoldersLoaded { get; init; }

    public string SelectedFolderFullName { get; init; } = "INBOX";

    public MailInboxSnapshot? SelectedFolderSnapshot { get; init; }

    /// <summary>
    /// Only the exact name "INBOX" maps to Inbox; any other selection yields
    /// SelectedFolderSnapshot, which may be null.
    /// </summary>
    public MailInboxSnapshot? VisibleMailbox => SelectedFolderFullName == "INBOX" ? Inbox : SelectedFolderSnapshot;

    public bool FolderNeedsRefresh { get; init; }

    /// <summary>
    /// Counts unread messages in Inbox only, not the selected folder, and gives zero without an
    /// account or inbox.
    /// </summary>
    public int UnreadCount => Account is null || Inbox is null ? 0 : Inbox.Messages.Count(static message => !message.IsRead);
}

public sealed record MailBody(string Text, bool ConvertedFromHtml, string? Html = null, IReadOnlyList<MailInlineImage>? InlineImages = null);

public sealed record MailInlineImage(string ContentId, string ContentType, byte[] Data);

public sealed record MailAttachmentSaved(string FullPath, bool HasInternetMark);

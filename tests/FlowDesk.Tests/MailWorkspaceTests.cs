/*
 * Drives MailWorkspace against the Dovecot fixture shared by the class, giving each test its own
 * mailbox user so no test sees another's mail. Messages are planted with
 * DovecotServer.AppendAsync, and results are checked both in the workspace's Current state and,
 * through a separate ImapMailProvider, on the server itself. Every workspace in a test keeps its
 * cache in the same cache folder and, unless given another store, the same in-memory passwords, so
 * a second workspace can pick up what the first left.
 */
using FlowDesk.Core.Mail;
using FlowDesk.Infrastructure.Mail;
using FlowDesk.Stubs;
using MailKit;
using MimeKit;

namespace FlowDesk.Tests;

public sealed class MailWorkspaceTests(DovecotServer server) : IClassFixture<DovecotServer>, IDisposable
{
    private readonly TestFolder _folder = new();
    private readonly InMemoryMailCredentialStore _credentials = new();

    public void Dispose() => _folder.Dispose();

    private MailWorkspace Workspace(IMailCredentialStore? credentials = null) => new(
        new MailCacheStore(_folder.Path("cache")), credentials ?? _credentials, new ImapMailProvider(), enablePolling: false);

    private static async Task<MailWorkspace> Connected(MailWorkspace workspace, string login, bool notifications = false)
    {
        await workspace.ConnectAsync(login, DovecotServer.Host, DovecotServer.Port, DovecotServer.Password(login), false, notifications);
        return workspace;
    }

    /// <summary>
    /// A null text leaves the message with only what build adds, which is how the HTML-only message
    /// is made.
    /// </summary>
    private static MimeMessage Message(string subject, string? text = "text", Action<BodyBuilder>? build = null)
    {
        var builder = new BodyBuilder { TextBody = text };
        build?.Invoke(builder);
        return new MimeMessage([new MailboxAddress("Sender", "sender@example.test")], [new MailboxAddress("", "reader@example.test")],
            subject, builder.ToMessageBody());
    }

    /// <summary>
    /// Builds a key from what the workspace currently shows, so the folder must be loaded and the
    /// subject unique in it; Single throws otherwise.
    /// </summary>
    private static MailMessageKey Key(MailWorkspace workspace, string subject)
    {
        var mailbox = workspace.Current.VisibleMailbox!;
        return new MailMessageKey(workspace.Current.Account!.Id, mailbox.UidValidity,
            mailbox.Messages.Single(message => message.Subject == subject).Uid, workspace.Current.SelectedFolderFullName);
    }

    /// <summary>
    /// Reads the inbox afresh through a new provider, so the check sees the server's flags rather
    /// than the workspace's list.
    /// </summary>
    private static async Task<MailMessageSummary> OnServer(MailWorkspace workspace, string subject) =>
        (await new ImapMailProvider().GetInboxAsync(workspace.Current.Account!, DovecotServer.Password(workspace.Current.Account!.LoginName), default))
            .Messages.Single(message => message.Subject == subject);

    [Fact]
    public async Task AnAccountIsConnected()
    {
        const string login = "user1@example.test";
        await DovecotServer.AppendAsync(login, Message("Hello"));
        await using var workspace = Workspace();

        // A blank password and a wrong one both fail, with different messages, and leave the
        // workspace needing sign-in.
        var empty = await Assert.ThrowsAsync<MailOperationException>(() => workspace.ConnectAsync(login, DovecotServer.Host, DovecotServer.Port, " ", false, false));
        var wrong = await Assert.ThrowsAsync<MailOperationException>(() => workspace.ConnectAsync(login, DovecotServer.Host, DovecotServer.Port, "wrong", false, false));
        Assert.Equal("앱 비밀번호를 입력하세요.", empty.Message);
        Assert.Equal(new MailSignInException().Message, wrong.Message);
        Assert.True(workspace.Current.NeedsSignIn);

        await Connected(workspace, login);

        var account = workspace.Current.Account!;
        // The sender is shown as the quoted display name followed by the address.
        Assert.Equal(("Hello", "\"Sender\" <sender@example.test>"), (workspace.Current.Inbox!.Messages.Single().Subject, workspace.Current.Inbox.Messages.Single().Sender));
        Assert.False(workspace.Current.NeedsSignIn);
        // Connecting stores the app password under the account's Id and writes the account to the
        // cache on disk.
        Assert.Equal("secret1", _credentials.Read(account.Id));
        Assert.Equal(account, (await new MailCacheStore(_folder.Path("cache")).LoadAsync()).Account);
    }

    [Fact]
    public async Task NewMailIsAnnounced()
    {
        const string login = "user2@example.test";
        await DovecotServer.AppendAsync(login, Message("Old"));
        await using var workspace = await Connected(Workspace(), login, notifications: true);
        var announced = 0;
        workspace.NewMailReceived += count => announced = count;
        await DovecotServer.AppendAsync(login, Message("New one"));
        await DovecotServer.AppendAsync(login, Message("New two"));
        await DovecotServer.AppendAsync(login, Message("Already read"), flags: MessageFlags.Seen);

        await workspace.RefreshAsync();

        // The announced count is 2: the two unseen arrivals, not the Seen one or Old, which was
        // there before connecting; unread is then Old plus the two new ones.
        Assert.Equal(2, announced);
        Assert.Equal(4, workspace.Current.Inbox!.Messages.Count);
        Assert.Equal(3, workspace.Current.UnreadCount);
    }

    [Fact]
    public async Task FoldersAreListedAndOpened()
    {
        const string login = "user3@example.test";
        await DovecotServer.AppendAsync(login, Message("Kept"), "Archive");
        await using var workspace = await Connected(Workspace(), login);

        await workspace.LoadFoldersAsync();
        await workspace.SelectFolderAsync("Archive");

        Assert.Equal(MailFolderRole.Trash, workspace.Current.Folders.Single(folder => folder.FullName == "Trash").Role);
        Assert.Equal(MailFolderRole.Other, workspace.Current.Folders.Single(folder => folder.FullName == "Archive").Role);
        Assert.Equal("Kept", workspace.Current.VisibleMailbox!.Messages.Single().Subject);
        await DovecotServer.AppendAsync(login, Message("Later"), "Archive");
        // After refreshing, the newest message is listed first.
        await workspace.RefreshSelectedFolderAsync();
        Assert.Equal(["Later", "Kept"], workspace.Current.VisibleMailbox!.Messages.Select(message => message.Subject));
    }

    [Fact]
    public async Task AMessageIsRead()
    {
        const string login = "user4@example.test";
        // Bytes that MailImageData recognises as PNG, so the inline image keeps image/png.
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13];
        await DovecotServer.AppendAsync(login, Message("Plain", "Plain text"));
        // No text part: the body is HTML with an image linked by the content id logo.
        await DovecotServer.AppendAsync(login, Message("Html", null, builder =>
        {
            builder.HtmlBody = "<p>Hello &amp; welcome</p><img src=\"cid:logo\">";
            builder.LinkedResources.Add("logo.png", png).ContentId = "logo";
        }));
        MailBody html;
        MailMessageKey htmlKey;
        await using (var workspace = await Connected(Workspace(), login))
        {
            htmlKey = Key(workspace, "Html");
            var plain = await workspace.GetBodyAsync(Key(workspace, "Plain"));
            html = await workspace.GetBodyAsync(htmlKey);

            Assert.Equal(("Plain text", false), (plain.Text.Trim(), plain.ConvertedFromHtml));
            // The HTML body is turned into text with entities decoded, while Html keeps the raw
            // markup and the image comes out with its content id and exact bytes.
            Assert.Equal(("Hello & welcome", true), (html.Text, html.ConvertedFromHtml));
            Assert.Contains("<p>Hello &amp; welcome</p>", html.Html);
            Assert.Equal(("logo", "image/png"), (html.InlineImages![0].ContentId, html.InlineImages[0].ContentType));
            Assert.Equal(png, html.InlineImages[0].Data);
            // Fetching a body does not mark the message read on the server.
            Assert.False((await OnServer(workspace, "Html")).IsRead);
        }

        // A new workspace with no stored password can only have it from the body cache on disk.
        await using var reopened = Workspace(new InMemoryMailCredentialStore());
        Assert.Equal(html.Text, (await reopened.GetBodyAsync(htmlKey)).Text);
    }

    [Fact]
    public async Task MessagesAreMarkedReadAndFlagged()
    {
        const string login = "user5@example.test";
        await DovecotServer.AppendAsync(login, Message("First"));
        await DovecotServer.AppendAsync(login, Message("Second"));
        await using var workspace = await Connected(Workspace(), login);
        var (first, second) = (Key(workspace, "First"), Key(workspace, "Second"));
        bool Listed(string subject, Func<MailMessageSummary, bool> state) =>
            state(workspace.Current.Inbox!.Messages.Single(message => message.Subject == subject));

        // Each change must show both in the workspace's list and on the server.
        await workspace.MarkAsReadAsync(first);
        Assert.True(Listed("First", message => message.IsRead) && (await OnServer(workspace, "First")).IsRead);

        await workspace.SetFlagAsync([first, second], MailMessageFlag.Flagged, true);
        Assert.True(Listed("Second", message => message.IsFlagged) && (await OnServer(workspace, "Second")).IsFlagged);

        // Clearing Seen makes the message unread again in both places.
        await workspace.SetFlagAsync([first], MailMessageFlag.Seen, false);
        Assert.False(Listed("First", message => message.IsRead) || (await OnServer(workspace, "First")).IsRead);
    }

    [Fact]
    public async Task MessagesAreMovedAndTrashed()
    {
        const string login = "user6@example.test";
        foreach (var subject in new[] { "Archived", "Trashed", "Staying" }) await DovecotServer.AppendAsync(login, Message(subject));
        await using var workspace = await Connected(Workspace(), login);
        await workspace.LoadFoldersAsync();

        // Moving to INBOX, where the message already is, or to a non-trash folder with toTrash
        // set, is refused and leaves the message in place, which the later Key lookups depend on.
        await Assert.ThrowsAsync<MailOperationException>(() => workspace.MoveAsync([Key(workspace, "Archived")], "INBOX"));
        await Assert.ThrowsAsync<MailOperationException>(() => workspace.MoveAsync([Key(workspace, "Archived")], "Archive", toTrash: true));
        await workspace.MoveAsync([Key(workspace, "Archived")], "Archive");
        await workspace.MoveAsync([Key(workspace, "Trashed")], "Trash", toTrash: true);

        // Only Staying is left in the inbox, and each moved message turns up in its target folder.
        Assert.Equal("Staying", workspace.Current.Inbox!.Messages.Single().Subject);
        await workspace.SelectFolderAsync("Trash");
        Assert.Equal("Trashed", workspace.Current.VisibleMailbox!.Messages.Single().Subject);
        await workspace.SelectFolderAsync("Archive");
        Assert.Equal("Archived", workspace.Current.VisibleMailbox!.Messages.Single().Subject);
    }

    [Fact]
    public async Task AttachmentsAreSaved()
    {
        const string login = "user7@example.test";
        await DovecotServer.AppendAsync(login, Message("Files", "see attached", builder =>
        {
            builder.Attachments.Add("notes.txt", "alpha"u8.ToArray());
            builder.Attachments.Add("data.bin", new byte[] { 1, 2, 3 });
        }));
        await using var workspace = await Connected(Workspace(), login);
        var key = Key(workspace, "Files");
        // Attachments are listed in the order they were added to the message.
        var attachments = workspace.Current.Inbox!.Messages.Single().Attachments;

        // Each save gets its own folder so the two copies of notes.txt never share one, and all is
        // checked by position, in the order the attachments were passed.
        var one = await workspace.SaveAttachmentAsync(key, attachments[0], Directory.CreateDirectory(_folder.Path("one")).FullName);
        var all = await workspace.SaveAttachmentsAsync(key, attachments, Directory.CreateDirectory(_folder.Path("all")).FullName);

        Assert.Equal(["notes.txt", "data.bin"], attachments.Select(attachment => attachment.FileName));
        Assert.Equal("alpha", File.ReadAllText(one.FullPath));
        Assert.Equal("alpha", File.ReadAllText(all[0].FullPath));
        Assert.Equal([1, 2, 3], File.ReadAllBytes(all[1].FullPath));
    }

    [Fact]
    public async Task PreferencesChangeAndStoredBodiesAreCleared()
    {
        const string login = "user8@example.test";
        await DovecotServer.AppendAsync(login, Message("Kept"));
        await using var workspace = await Connected(Workspace(), login);

        await workspace.UpdatePreferencesAsync(true, true, alwaysAllowRemoteImages: true, syncIntervalMinutes: 15);
        // An interval of 0 minutes is refused, and the reloaded account shows the earlier valid
        // update survived it on disk and in Current.
        await Assert.ThrowsAsync<MailOperationException>(() => workspace.UpdatePreferencesAsync(true, true, syncIntervalMinutes: 0));

        var saved = (await new MailCacheStore(_folder.Path("cache")).LoadAsync()).Account!;
        Assert.Equal((true, true, true, 15), (saved.BackgroundSync, saved.Notifications, saved.AlwaysAllowRemoteImages, saved.SyncIntervalMinutes));
        Assert.Equal(saved, workspace.Current.Account);
        // Fetching one body writes one JSON file under Bodies-v1, and clearing the body cache
        // removes it.
        await workspace.GetBodyAsync(Key(workspace, "Kept"));
        Assert.Single(Directory.GetFiles(_folder.Path("cache", "Bodies-v1"), "*.json"));
        await workspace.ClearBodyCacheAsync();
        Assert.Empty(Directory.GetFiles(_folder.Path("cache", "Bodies-v1"), "*.json"));
    }

    [Fact]
    public async Task AnAccountIsDisconnected()
    {
        const string login = "user9@example.test";
        await using (var workspace = await Connected(Workspace(), login))
        {
            var id = workspace.Current.Account!.Id;
            // Disconnecting deletes the stored password and clears the account; the new
            // workspace's empty state after InitializeAsync shows the cache on disk no longer
            // holds the account.
            await workspace.DisconnectAsync();
            Assert.Null(_credentials.Read(id));
            Assert.Null(workspace.Current.Account);
        }

        await using var restarted = Workspace();
        await restarted.InitializeAsync();
        Assert.Null(restarted.Current.Account);
        Assert.Null(restarted.Current.Inbox);
    }
}

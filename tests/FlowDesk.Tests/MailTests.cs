/*
 * Covers mail pieces that need no server: attachment saving and its file names, HTML-to-text and
 * image sniffing, the on-disk mail cache and its lease, and the rules for keys in one request.
 */
using System.Text.Json;
using FlowDesk.Core.Mail;
using FlowDesk.Infrastructure.Mail;

namespace FlowDesk.Tests;

public sealed class MailTests : IDisposable
{
    private readonly TestFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    /// <summary>
    /// A writer that puts count zero bytes into the stream, so sizes can be checked against a
    /// limit.
    /// </summary>
    private static Func<Stream, CancellationToken, Task> Writes(int count) =>
        (stream, token) => stream.WriteAsync(new byte[count], token).AsTask();

    [Fact]
    public async Task AnAttachmentIsSavedUnderASafeNameWithinTheLimit()
    {
        var first = await MailAttachmentSaver.SaveAsync(_folder.Root, "..\\evil<1>.txt", Writes(5));
        var second = await MailAttachmentSaver.SaveAsync(_folder.Root, "evil_1_.txt", Writes(3));

        // The leading ..\ is gone and < and > become underscores, giving evil_1_.txt; the second
        // save of that name gets a (1) suffix instead of overwriting.
        Assert.Equal((_folder.Path("evil_1_.txt"), false), (first.FullPath, first.HasInternetMark));
        Assert.Equal(_folder.Path("evil_1_ (1).txt"), second.FullPath);
        Assert.Equal(5, new FileInfo(first.FullPath).Length);
        // A Windows device name such as COM1 gets a leading underscore.
        Assert.Equal("_COM1.txt", MailAttachmentSaver.SafeFileName("COM1.txt"));
        await Assert.ThrowsAsync<MailOperationException>(() => MailAttachmentSaver.SaveAsync(_folder.Root, "big.bin", Writes(11), default, 10));
        await Assert.ThrowsAsync<MailOperationException>(() => MailAttachmentSaver.SaveAsync(_folder.Path("missing"), "a.txt", Writes(1)));
        // Two files means the over-limit write and the missing folder left nothing behind.
        Assert.Equal(2, Directory.GetFiles(_folder.Root).Length);
    }

    [Fact]
    public void HtmlBecomesTextAndImageBytesAreRecognised()
    {
        // Title, style and script text is dropped, each block element starts a line and entities
        // are decoded.
        Assert.Equal("Title\nHello & welcome\nBye", MailBodyText.FromHtml(
            "<html><head><title>Hidden</title><style>p { }</style></head><body><h1>Title</h1><p>Hello &amp; welcome</p><script>alert(1)</script>Bye</body></html>"));

        Assert.Equal("image/png", MailImageData.FromBytes([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 0])?.ContentType);
        Assert.Equal("image/gif", MailImageData.FromBytes("GIF89a\0\0\0\0\0\0"u8.ToArray())?.ContentType);
        Assert.Null(MailImageData.FromBytes("not an image"u8.ToArray()));
        // The first four bytes of the PNG sample alone are not recognised.
        Assert.Null(MailImageData.FromBytes([0x89, 0x50, 0x4E, 0x47]));
    }

    [Fact]
    public async Task TheMailListIsKeptOnDisk()
    {
        var store = new MailCacheStore(_folder.Path("mail"));
        var account = new MailAccount("user1@example.test", "mail.example.test", 993);
        var inbox = new MailInboxSnapshot(7, 2, DateTimeOffset.UnixEpoch,
            [new MailMessageSummary(2, "Hello", "a@example.test", DateTimeOffset.UnixEpoch, false, 10, [new MailAttachment("2", "a.pdf", 5, "application/pdf")])]);

        await store.SaveAsync(new MailCacheDocument(1, account, inbox));
        var loaded = await store.LoadAsync();

        Assert.Equal(account, loaded.Account);
        // The inbox is compared as JSON because records holding lists compare those lists by
        // reference.
        Assert.Equal(JsonSerializer.Serialize(inbox), JsonSerializer.Serialize(loaded.Inbox));
        // A save with HighWaterUid 1 or with no account is refused, and the earlier file stays as
        // it was, so loading still gives the account.
        await Assert.ThrowsAsync<MailOperationException>(() => store.SaveAsync(new MailCacheDocument(1, account, inbox with { HighWaterUid = 1 })));
        await Assert.ThrowsAsync<MailOperationException>(() => store.SaveAsync(new MailCacheDocument(1, null, inbox)));
        Assert.Equal(account, (await store.LoadAsync()).Account);
        File.WriteAllText(_folder.Path("mail", "mail-v1.json"), "{\"Version\":");
        // A truncated cache file makes loading throw rather than return an empty document.
        await Assert.ThrowsAsync<MailOperationException>(() => store.LoadAsync());

        using var lease = store.AcquireLease();
        Assert.Throws<MailOperationException>(() => store.AcquireLease());
    }

    [Fact]
    public void KeysOfOneRequestMustAgree()
    {
        var key = new MailMessageKey("host:993/user", 7, 1);

        // Keys may differ only in Uid; none at all, a zero Uid, a repeated key, or a second folder
        // or UidValidity is refused.
        ImapMailProvider.ValidateKeys([key, key with { Uid = 2 }]);
        Assert.Throws<MailOperationException>(() => ImapMailProvider.ValidateKeys([]));
        Assert.Throws<MailOperationException>(() => ImapMailProvider.ValidateKeys([key with { Uid = 0 }]));
        Assert.Throws<MailOperationException>(() => ImapMailProvider.ValidateKeys([key, key]));
        Assert.Throws<MailOperationException>(() => ImapMailProvider.ValidateKeys([key, key with { Uid = 2, FolderFullName = "Archive" }]));
        Assert.Throws<MailOperationException>(() => ImapMailProvider.ValidateKeys([key, key with { Uid = 2, UidValidity = 8 }]));
    }
}

/*
 * Declares the contracts for mail access: a provider interface for reading folders, bodies and
 * attachments and for changing flags, read state and location, a per-account password store, and
 * two exceptions for sign-in and operation failures. Each provider call takes the app password as
 * its own argument, apart from the account.
 */
namespace FlowDesk.Core.Mail;

public interface IMailProvider
{
    Task<MailInboxSnapshot> GetInboxAsync(MailAccount account, string appPassword, CancellationToken cancellationToken);
    Task<IReadOnlyList<MailFolder>> GetFoldersAsync(MailAccount account, string appPassword, CancellationToken cancellationToken);
    Task<MailInboxSnapshot> GetFolderAsync(MailAccount account, string folderFullName, string appPassword, CancellationToken cancellationToken);
    /// <summary>
    /// This default ignores previous: the exact, case-sensitive name "INBOX" routes to
    /// GetInboxAsync, and any other name, including "inbox", goes to the three-argument overload.
    /// </summary>
    Task<MailInboxSnapshot> GetFolderAsync(MailAccount account, string folderFullName, string appPassword, MailInboxSnapshot? previous, CancellationToken cancellationToken)
        => folderFullName == "INBOX" ? GetInboxAsync(account, appPassword, cancellationToken) : GetFolderAsync(account, folderFullName, appPassword, cancellationToken);
    Task<MailBody> GetBodyAsync(MailAccount account, MailMessageKey key, string appPassword, CancellationToken cancellationToken);
    Task MarkAsReadAsync(MailAccount account, MailMessageKey key, string appPassword, CancellationToken cancellationToken);
    Task SetFlagAsync(MailAccount account, IReadOnlyList<MailMessageKey> keys, MailMessageFlag flag, bool value, string appPassword, CancellationToken cancellationToken);
    Task MoveAsync(MailAccount account, IReadOnlyList<MailMessageKey> keys, string destinationFullName, bool requireTrash, string appPassword, CancellationToken cancellationToken);
    Task DownloadAttachmentAsync(MailAccount account, MailMessageKey key, string appPassword, MailAttachment attachment, Stream destination, CancellationToken cancellationToken);
}

/// <summary>
/// Keeps each account's app password outside the mail cache; the caller hands in the store.
/// </summary>
public interface IMailCredentialStore
{
    string? Read(string accountId);
    void Write(string accountId, string password);
    void Delete(string accountId);
}

public sealed class MailSignInException : Exception
{
    /// <summary>
    /// The exception carries a fixed user-facing message and has no other constructor.
    /// </summary>
    public MailSignInException() : base("로그인하지 못했습니다. IMAP 사용 설정, 로그인 아이디와 앱 비밀번호를 확인하세요. 이 버전은 비밀번호 방식의 IMAP 인증을 지원합니다.") { }
}
/// <summary>
/// Deriving from IOException means any handler catching IOException also catches this.
/// </summary>
public sealed class MailOperationException(string message) : IOException(message)
{
    /// <summary>
    /// This defaults to false and is init-only, so only the code that throws can set it.
    /// </summary>
    public bool MayHaveChanged { get; init; }
}

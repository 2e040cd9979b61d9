namespace FlowDesk.Core.Mail;

public enum MailMessageFlag
{
    Seen,
    Flagged
}

public enum MailFolderRole
{
    Inbox,
    Trash,
    Other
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

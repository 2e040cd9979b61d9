/*
 * Flags a message can carry, and the role given to each mail folder.
 */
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

/*
 * Describes an IMAP mail account with per-account sync, notification and remote-image settings,
 * plus static helpers that trim and range-check user-entered login, host, port and sync interval.
 * Each helper throws on bad input with a user-facing message. MailAttachment carries metadata for
 * one message part.
 */
using System.Text.Json.Serialization;

namespace FlowDesk.Core.Mail;

public sealed record MailAccount(
    string LoginName,
    string Host,
    int Port,
    bool BackgroundSync = true,
    bool Notifications = false,
    bool AlwaysAllowRemoteImages = false,
    int SyncIntervalMinutes = 2)
{
    /// <summary>
    /// Excluded from JSON and rebuilt from other fields; host is lowercased, so "IMAP.Local", 993,
    /// "bob" gives "imap.local:993/bob".
    /// </summary>
    [JsonIgnore]
    public string Id => $"{Host.ToLowerInvariant()}:{Port}/{LoginName}";

    public static string NormalizeLogin(string value)
    {
        var trimmed = value.Trim();
        if (trimmed.Length is 0 or > 254 || trimmed.Any(char.IsWhiteSpace) || trimmed.Any(char.IsControl))
            throw new ArgumentException("메일 로그인 아이디를 입력하세요.");

        var at = trimmed.IndexOf('@');
        // A login without '@' passes; with one, it must occur exactly once and not first or last.
        if (at >= 0 && (at == 0 || at == trimmed.Length - 1 || trimmed.LastIndexOf('@') != at))
            throw new ArgumentException("메일 로그인 아이디 또는 주소를 확인하세요.");

        return trimmed;
    }

    public static string NormalizeHost(string value)
    {
        var trimmed = value.Trim().TrimEnd('.');
        if (trimmed.Length is 0 or > 253 || Uri.CheckHostName(trimmed) == UriHostNameType.Unknown)
            throw new ArgumentException("IMAP 서버 주소를 확인하세요. https:// 같은 접두사는 넣지 않습니다.");

        return trimmed.ToLowerInvariant();
    }

    public static void ValidatePort(int port)
    {
        if (port is < 1 or > 65535)
            throw new ArgumentException("포트는 1~65535 사이의 값이어야 합니다.");
    }

    public static void ValidateSyncInterval(int minutes)
    {
        if (minutes is < 1 or > 1440)
            throw new ArgumentOutOfRangeException(nameof(minutes), "메일 확인 주기는 1~1440분 사이여야 합니다.");
    }
}

public sealed record MailAttachment(
    string PartId,
    string FileName,
    long EncodedBytes,
    string ContentType);

/*
 * Runs a private IMAP server for the mail tests: the constructor writes the config and user list,
 * starts dovecot in the foreground and waits for its port, and Dispose stops it before the folder
 * goes.
 */
using System.Diagnostics;
using System.Net.Sockets;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;

namespace FlowDesk.Tests;

/// <summary>
/// Debian's dovecot on 127.0.0.1, in a folder of its own with users user1 to user9 (password
/// "secret" and the number), started for the mail tests and stopped by its pid.
/// </summary>
public sealed class DovecotServer : IDisposable
{
    public const string Host = "127.0.0.1";
    public const int Port = 10143;
    private readonly TestFolder _folder = new();
    private readonly Process _process;

    public DovecotServer()
    {
        // Mode 755 lets users other than the owner read and enter the folder.
        File.SetUnixFileMode(_folder.Root, (UnixFileMode)0b111_101_101);
        _folder.File("dovecot.conf", File.ReadAllText("dovecot.conf").Replace("DIR", _folder.Root));
        _folder.File("users", string.Concat(Enumerable.Range(1, 9).Select(user => $"user{user}@example.test:{{PLAIN}}secret{user}\n")));
        Directory.CreateDirectory(_folder.Path("mail"));
        Process.Start("chown", ["dovecot:dovecot", _folder.Path("mail")]).WaitForExit();
        _process = Process.Start("dovecot", ["-F", "-c", _folder.Path("dovecot.conf")]);
        // Waits up to about ten seconds: each refused connection sleeps 100 ms, and from attempt
        // 100 the filter no longer matches, so the SocketException leaves the constructor.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var probe = new TcpClient(Host, Port);
                return;
            }
            catch (SocketException) when (attempt < 100)
            {
                Thread.Sleep(100);
            }
        }
    }

    public static string Password(string login) => "secret" + login[4];

    public static async Task AppendAsync(string login, MimeMessage message, string folder = "INBOX", MessageFlags flags = MessageFlags.None)
    {
        using var client = new ImapClient();
        await client.ConnectAsync(Host, Port, SecureSocketOptions.Auto);
        await client.AuthenticateAsync(login, Password(login));
        await (folder == "INBOX" ? client.Inbox : await client.GetFolderAsync(folder)).AppendAsync(new AppendRequest(message, flags));
        await client.DisconnectAsync(true);
    }

    public void Dispose()
    {
        // SIGTERM through kill lets dovecot shut itself down, and waiting for the process before
        // removing the folder keeps its files from vanishing under it.
        Process.Start("kill", ["-TERM", _process.Id.ToString()]).WaitForExit();
        _process.WaitForExit();
        _folder.Dispose();
    }
}

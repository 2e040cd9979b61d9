// Stand-in for Windows Credential Manager, which this machine lacks: it keeps each account's app
// password in memory for the life of the instance. Nothing is protected or persisted.
using FlowDesk.Core.Mail;

namespace FlowDesk.Stubs;

public sealed class InMemoryMailCredentialStore : IMailCredentialStore
{
    private readonly Dictionary<string, string> _passwords = new(StringComparer.Ordinal);

    public string? Read(string accountId) => _passwords.GetValueOrDefault(accountId);

    public void Write(string accountId, string password) => _passwords[accountId] = password;

    public void Delete(string accountId) => _passwords.Remove(accountId);
}

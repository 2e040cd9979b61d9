/*
 * Manages one mail account's workspace: the cached inbox, the folder list and selected folder, an
 * in-memory body cache, and the stored app password. Every public operation goes through RunAsync.
 * RunAsync waits for one-time initialization, links shutdown and caller cancellation, queues on a
 * single-permit gate, publishes busy and status text, and turns failures into
 * MailOperationException. All visible state is an immutable MailWorkspaceState that Publish swaps
 * in; before the swap, Publish prunes the folder, body and on-disk caches by comparing the new
 * state with the old one. A periodic poll and a post-selection refresh run quietly through
 * RefreshInBackgroundAsync, which gives way to any foreground operation. Disposal cancels the
 * shared shutdown source, waits for initialization, polling and the running operation, then clears
 * everything under the gate.
 */
using FlowDesk.Core.Mail;

namespace FlowDesk.Infrastructure.Mail;

/// <summary>
/// With enablePolling false, no poll loop is started; timeProvider is read only when deciding
/// whether a cached folder snapshot is stale, and falls back to the system clock when null.
/// </summary>
public sealed class MailWorkspace(
    MailCacheStore cache,
    IMailCredentialStore credentials,
    IMailProvider provider,
    bool enablePolling = true,
    TimeProvider? timeProvider = null) : IAsyncDisposable
{
    /// <summary>
    /// Single permit shared by initialization, every RunAsync action, background refresh and the
    /// final cleanup in disposal, so cache and state mutations never overlap among them.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Cancelled only by DisposeCoreAsync; it is linked into every operation and background refresh
    /// and stops the poll loop.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Guards _initialization, _disposal, _active, _backgroundSync, _pendingOperations, _pollTimer
    /// and the write of _current.
    /// </summary>
    private readonly object _lifetime = new();
    private Task? _initialization;
    private Task? _polling;
    private PeriodicTimer? _pollTimer;
    private Task? _disposal;
    /// <summary>
    /// Lease taken from the cache at initialization and held until disposal; released at once if
    /// initialization fails.
    /// </summary>
    private FileStream? _lease;
    /// <summary>
    /// Linked source of the foreground operation currently holding the gate, so
    /// CancelCurrentOperation reaches exactly that one; null between operations.
    /// </summary>
    private CancellationTokenSource? _active;
    /// <summary>
    /// Source of a running background refresh; RunAsync cancels it so a user operation does not
    /// wait behind a quiet sync.
    /// </summary>
    private CancellationTokenSource? _backgroundSync;
    /// <summary>
    /// Counts RunAsync calls from entry until exit, including time spent queued on the gate;
    /// background refresh and poll ticks are skipped while it is above zero.
    /// </summary>
    private int _pendingOperations;
    /// <summary>
    /// Operation name and status text of the last quiet or background failure, so a later success
    /// of the same operation can clear that message without wiping a newer one.
    /// </summary>
    private (string Operation, string Status)? _quietFailure;
    /// <summary>
    /// True only between a successful initialization and disposal; RunAsync refuses to run while it
    /// is false.
    /// </summary>
    private volatile bool _ready;
    /// <summary>
    /// Most-recently-used-first bodies with an estimated byte size each; RememberBody caps it at 20
    /// entries and MaximumBodyCacheBytes in total.
    /// </summary>
    private readonly LinkedList<(MailMessageKey Key, MailBody Body, long Accounting)> _bodies = [];
    /// <summary>
    /// Snapshots of non-inbox folders, newest first, capped at 8 by Publish; the inbox snapshot
    /// lives in Current.Inbox instead.
    /// </summary>
    private readonly LinkedList<(string FullName, MailInboxSnapshot Snapshot)> _mailboxes = [];
    /// <summary>
    /// Folders whose local snapshot may not match the server, such as a move destination; selecting
    /// one forces a server check and writes are refused while the selected one is listed.
    /// </summary>
    private readonly HashSet<string> _unconfirmedFolders = new(StringComparer.Ordinal);
    /// <summary>
    /// 32L &lt;&lt; 20 is 33,554,432 bytes, used both as the total in-memory body budget and as the
    /// largest single body kept.
    /// </summary>
    private const long MaximumBodyCacheBytes = 32L << 20;
    /// <summary>
    /// State seen before initialization finishes: no account and no inbox.
    /// </summary>
    private MailWorkspaceState _current = new(
        null, null, false, "메일 계정을 연결하세요.", false);

    /// <summary>
    /// Paired with the Volatile.Write in Publish so readers on other threads see a whole published
    /// state.
    /// </summary>
    public MailWorkspaceState Current => Volatile.Read(ref _current);
    public bool IsReady => _ready;
    /// <summary>
    /// Raised from Publish on whatever thread published, usually a thread-pool thread; cleared at
    /// disposal.
    /// </summary>
    public event Action<MailWorkspaceState>? StateChanged;
    /// <summary>
    /// Receives the count of newly arrived unread inbox messages from RefreshInboxCoreAsync.
    /// </summary>
    public event Action<int>? NewMailReceived;

    /// <summary>
    /// Returns the same task to every caller; once disposal has started it throws
    /// ObjectDisposedException instead.
    /// </summary>
    public Task InitializeAsync()
    {
        lock (_lifetime)
        {
            ObjectDisposedException.ThrowIf(_disposal is not null, this);
            // Task.Run keeps lease acquisition and cache loading off the caller's thread.
            return _initialization ??= Task.Run(InitializeCoreAsync);
        }
    }

    private async Task InitializeCoreAsync()
    {
        // Waiting with the shutdown token lets disposal abandon initialization that is still
        // queued.
        await _gate.WaitAsync(_shutdown.Token).ConfigureAwait(false);
        try
        {
            // If the lease or load fails, the catch below leaves _ready false and the stored
            // initialization task still completes normally, so later calls do not retry and every
            // RunAsync call fails with the published status.
            _lease = cache.AcquireLease();
            MailCacheDocument document = await cache.LoadAsync(_shutdown.Token).ConfigureAwait(false);
            cache.Bodies.Maintain();
            // With no saved account, stored bodies are removed so none outlive the account they
            // came from.
            if (document.Account is null) cache.Bodies.Clear();
            _ready = true;
            Publish(new MailWorkspaceState(
                document.Account,
                document.Inbox,
                false,
                document.Account is null
                    ? "메일 계정을 연결하세요."
                    : "저장된 목록입니다. 보관한 본문은 이 PC에서 먼저 엽니다.",
                false));
            // Polling starts only after a successful load, so the first tick already sees the
            // cached account and its interval.
            if (enablePolling) _polling = Task.Run(PollAsync);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // Dropping the lease on failure leaves the cache free for another holder.
            _lease?.Dispose();
            _lease = null;
            Publish(Current with { Status = FriendlyError(error) + " 앱을 완전히 종료한 뒤 다시 시도하세요." });
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Verifies the account by fetching the inbox before anything is stored, then writes the
    /// password and the cache document together, undoing the password on a failed save.
    /// </summary>
    public Task ConnectAsync(
        string loginName,
        string host,
        int port,
        string appPassword,
        bool backgroundSync,
        bool notifications,
        CancellationToken cancellationToken = default) => RunAsync(
        "메일 서버에 연결하는 중…",
        async token =>
        {
            // Input is checked first, so bad values fail before any network call.
            string normalizedLogin = MailAccount.NormalizeLogin(loginName);
            if (string.IsNullOrWhiteSpace(appPassword))
                throw new MailOperationException("앱 비밀번호를 입력하세요.");
            MailAccount.ValidatePort(port);
            var account = new MailAccount(
                normalizedLogin, MailAccount.NormalizeHost(host), port,
                backgroundSync, notifications);
            MailAccount? existing = Current.Account;
            // Only a reconnect of the same account id is allowed; a different account must be
            // disconnected first.
            if (existing is not null && existing.Id != account.Id)
                throw new MailOperationException("다른 계정을 연결하려면 기존 계정의 연결을 먼저 해제하세요.");
            // Reconnecting keeps the remote-image choice and sync interval of the existing
            // account; a first connect gets false and 2 minutes.
            account = account with
            {
                AlwaysAllowRemoteImages = Current.Account?.AlwaysAllowRemoteImages ?? false,
                SyncIntervalMinutes = Current.Account?.SyncIntervalMinutes ?? 2,
            };

            MailInboxSnapshot inbox = await provider
                .GetInboxAsync(account, appPassword, token).ConfigureAwait(false);
            // A cancellation that arrives after the fetch stops here, before the credential store
            // is touched.
            token.ThrowIfCancellationRequested();
            // The old password is kept so a failed cache save can restore it, or delete the new
            // one if there was none, leaving credentials and cache describing the same account.
            string? previousPassword = credentials.Read(account.Id);
            credentials.Write(account.Id, appPassword);
            try
            {
                // CancellationToken.None, because the credential is already written and abandoning
                // the save halfway would leave the two stores out of step.
                await cache.SaveAsync(
                    new MailCacheDocument(1, account, inbox),
                    CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
                if (previousPassword is null) credentials.Delete(account.Id);
                else credentials.Write(account.Id, previousPassword);
                throw;
            }
            // In-memory caches from before the connect are dropped; no new-mail notification is
            // raised here, since only RefreshInboxCoreAsync counts new messages.
            _bodies.Clear();
            _mailboxes.Clear();
            _unconfirmedFolders.Clear();
            Publish(new MailWorkspaceState(
                account, inbox, true, "연결했습니다. 기존 메일은 알림을 보내지 않습니다.", false)
            { StatusIsTemporary = true });
            return true;
        },
        cancellationToken);

    public Task RefreshAsync(CancellationToken cancellationToken = default) => RunAsync(
        "받은편지함을 확인하는 중…", async token =>
    {
        return await RefreshInboxCoreAsync(token).ConfigureAwait(false);
    }, cancellationToken);

    /// <summary>
    /// Fetches INBOX, counts new unread messages against the previous snapshot, saves, publishes
    /// and notifies; quiet keeps the current status for background use.
    /// </summary>
    private async Task<bool> RefreshInboxCoreAsync(
        CancellationToken token, bool notifyNew = true, bool quiet = false)
    {
        MailAccount account = RequireAccount();
        MailInboxSnapshot? previous = Current.Inbox;

        MailInboxSnapshot inbox = await FetchMailboxAsync("INBOX", token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        // New means unread, above the previous high-water UID and absent before, under the same
        // UIDVALIDITY. Example: previous validity 7, high-water 100; new messages 101 (unread) and
        // 102 (read) give a count of 1. A changed validity gives 0.
        int newCount = previous is not null && previous.UidValidity == inbox.UidValidity
            ? inbox.Messages.Count(message => !message.IsRead
                && message.Uid > previous.HighWaterUid
                && !previous.Messages.Any(old => old.Uid == message.Uid))
            : 0;
        // The mark never drops within one UIDVALIDITY, so older UIDs reported later are not
        // counted as new.
        if (previous?.UidValidity == inbox.UidValidity)
            inbox = inbox with { HighWaterUid = Math.Max(previous.HighWaterUid, inbox.HighWaterUid) };

        // Saved before publishing; a failed or cancelled save leaves the published state
        // unchanged.
        await cache.SaveAsync(
            new MailCacheDocument(1, account, inbox), token).ConfigureAwait(false);
        _unconfirmedFolders.Remove("INBOX");
        Publish(Current with
        {
            Account = account,
            Inbox = inbox,
            NeedsSignIn = false,
            FolderNeedsRefresh = Current.SelectedFolderFullName != "INBOX" && Current.FolderNeedsRefresh,
            Status = quiet
                ? Current.Status
                : $"받은편지함 {inbox.Messages.Count:N0}개 · 본문을 열면 서버에도 읽음으로 표시합니다.",
            StatusIsTemporary = quiet ? Current.StatusIsTemporary : true,
        });
        // Notifications need both the caller's notifyNew and the account setting, and at least one
        // new message.
        if (notifyNew && account.Notifications && newCount > 0) Notify(NewMailReceived, newCount);
        return true;
    }

    public Task LoadFoldersAsync(CancellationToken cancellationToken = default) => RunAsync(
        "메일함 목록을 가져오는 중…", async token =>
        {
            await LoadFoldersCoreAsync(token).ConfigureAwait(false);
            Publish(Current with { Status = "메일함 목록을 가져왔습니다.", StatusIsTemporary = true });
            return true;
        }, cancellationToken);

    /// <summary>
    /// Reloads the folder list and falls back to the inbox when the selected folder no longer
    /// exists or cannot be selected.
    /// </summary>
    private async Task LoadFoldersCoreAsync(CancellationToken token)
    {
        MailAccount account = RequireAccount();
        IReadOnlyList<MailFolder> loaded = await provider
            .GetFoldersAsync(account, ReadPassword(account), token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        // INBOX is prepended and DistinctBy keeps the first entry per FullName, so the built-in
        // inbox entry wins over the server's copy.
        MailFolder[] folders = loaded.Prepend(MailFolder.Inbox)
            .DistinctBy(folder => folder.FullName).ToArray();

        bool selectedExists = folders.Any(
            folder => folder.FullName == Current.SelectedFolderFullName && folder.CanSelect);
        Publish(Current with
        {
            Folders = folders.SequenceEqual(Current.Folders) ? Current.Folders : folders,
            FoldersLoaded = true,
            SelectedFolderFullName = selectedExists ? Current.SelectedFolderFullName : MailFolder.InboxFullName,
            SelectedFolderSnapshot = selectedExists ? Current.SelectedFolderSnapshot : null,
            FolderNeedsRefresh = selectedExists
                ? Current.FolderNeedsRefresh
                : _unconfirmedFolders.Contains(MailFolder.InboxFullName),
        });
    }

    /// <summary>
    /// Shows a cached snapshot at once when there is one; if it is unconfirmed or stale, the action
    /// returns true and a selected-folder background refresh runs after RunAsync has released the
    /// gate.
    /// </summary>
    public async Task SelectFolderAsync(string fullName, CancellationToken cancellationToken = default)
    {
        if (await RunAsync(
            "메일함을 가져오는 중…",
            async token =>
            {
                MailAccount account = RequireAccount();
                if (!Current.Folders.Any(folder => folder.FullName == fullName && folder.CanSelect))
                    throw new MailOperationException("선택할 수 없는 메일함입니다. 새로고침하세요.");
                // Runs quietly, so no busy status is published for a cache hit.
                MailInboxSnapshot? cached = FindMailbox(fullName);
                if (cached is not null)
                {
                    bool unconfirmed = _unconfirmedFolders.Contains(fullName);
                    Publish(Current with
                    {
                        SelectedFolderFullName = fullName,
                        SelectedFolderSnapshot = fullName == MailFolder.InboxFullName ? null : cached,
                        FolderNeedsRefresh = unconfirmed,
                        Status = Current.StatusIsTemporary ? string.Empty : Current.Status,
                    });
                    // Example: interval 2 minutes, synced 3 minutes ago, so age 3 >= 2 returns
                    // true and a refresh follows.
                    TimeSpan age = (timeProvider ?? TimeProvider.System).GetUtcNow() - cached.SyncedAtUtc;
                    // Age is diagnostic, not durable authority. If the wall clock moved backward,
                    // or an unconfirmed state is still present, check the server instead of
                    // serving a snapshot that can live forever on an inactive page.
                    return unconfirmed || age < TimeSpan.Zero
                        || age >= TimeSpan.FromMinutes(account.SyncIntervalMinutes);
                }
                // No cache: busy and status are published by hand because the operation is quiet.
                MailWorkspaceState previous = Current;
                Publish(Current with { IsBusy = true, Status = "메일함을 가져오는 중…", StatusIsTemporary = false });
                try { await SelectFolderCoreAsync(fullName, token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // On cancellation the earlier status is restored instead of leaving the
                    // loading text behind.
                    Publish(Current with
                    {
                        Status = previous.StatusIsTemporary ? string.Empty : previous.Status,
                        StatusIsTemporary = previous.StatusIsTemporary,
                    });
                    throw;
                }
                finally { Publish(Current with { IsBusy = false }); }
                // False means the server fetch already happened, so no background refresh follows.
                return false;
            }, cancellationToken, quiet: true).ConfigureAwait(false))
            await RefreshInBackgroundAsync(fullName, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Folders load first, which may move the selection to the inbox, so the second step refreshes
    /// whatever is selected afterwards.
    /// </summary>
    public Task RefreshSelectedFolderAsync(CancellationToken cancellationToken = default) => RunAsync(
        "메일함을 새로고침하는 중…", async token =>
    {
        await LoadFoldersCoreAsync(token).ConfigureAwait(false);
        await SelectFolderCoreAsync(Current.SelectedFolderFullName, token).ConfigureAwait(false);
        return true;
    }, cancellationToken);

    /// <summary>
    /// Refreshes one folder from the server; the inbox path also counts and notifies new mail,
    /// while other folders get a snapshot that Publish adds to _mailboxes.
    /// </summary>
    private async Task SelectFolderCoreAsync(string fullName, CancellationToken token)
    {
        RequireAccount();
        MailFolder folder = Current.Folders.FirstOrDefault(item => item.FullName == fullName && item.CanSelect)
            ?? throw new MailOperationException("선택할 수 없는 메일함입니다. 새로고침하세요.");
        if (fullName == MailFolder.InboxFullName)
        {
            await RefreshInboxCoreAsync(token).ConfigureAwait(false);
            Publish(Current with
            {
                SelectedFolderFullName = fullName,
                SelectedFolderSnapshot = null,
                FolderNeedsRefresh = false,
            });
            return;
        }
        MailInboxSnapshot snapshot = await FetchMailboxAsync(fullName, token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        Publish(Current with
        {
            SelectedFolderFullName = fullName,
            SelectedFolderSnapshot = snapshot,
            FolderNeedsRefresh = false,
            NeedsSignIn = false,
            Status = $"{folder.DisplayName} {snapshot.Messages.Count:N0}개를 가져왔습니다.",
            StatusIsTemporary = true,
        });
    }

    private MailInboxSnapshot? FindMailbox(string fullName)
    {
        if (fullName == MailFolder.InboxFullName) return Current.Inbox;
        // A missing name yields the default tuple, whose Snapshot is null.
        return _mailboxes.FirstOrDefault(entry => entry.FullName == fullName).Snapshot;
    }

    private Task<MailInboxSnapshot> FetchMailboxAsync(string fullName, CancellationToken token)
    {
        MailAccount account = RequireAccount();
        // The cached snapshot, or null, is passed along with the request.
        return provider.GetFolderAsync(
            account,
            fullName,
            ReadPassword(account),
            FindMailbox(fullName),
            token);
    }

    /// <summary>
    /// Removes only the first match; Publish forgets a name before adding it, so at most one entry
    /// per name exists.
    /// </summary>
    private void ForgetMailbox(string fullName)
    {
        for (LinkedListNode<(string FullName, MailInboxSnapshot Snapshot)>? node = _mailboxes.First;
            node is not null; node = node.Next)
        {
            if (node.Value.FullName != fullName) continue;
            _mailboxes.Remove(node);
            return;
        }
    }

    /// <summary>
    /// Null arguments keep the account's current values; the interval is checked after merging.
    /// </summary>
    public Task UpdatePreferencesAsync(
        bool backgroundSync, bool notifications, bool? alwaysAllowRemoteImages = null,
        int? syncIntervalMinutes = null) => RunAsync(
        "메일 설정을 저장하는 중…", async token =>
        {
            MailAccount current = RequireAccount();
            MailAccount account = current with
            {
                BackgroundSync = backgroundSync,
                Notifications = notifications,
                AlwaysAllowRemoteImages = alwaysAllowRemoteImages
                    ?? current.AlwaysAllowRemoteImages,
                SyncIntervalMinutes = syncIntervalMinutes ?? current.SyncIntervalMinutes,
            };
            // 1440 minutes is one day; the check covers both new and existing values.
            if (account.SyncIntervalMinutes is < 1 or > 1440)
                throw new MailOperationException("메일 확인 주기는 1~1440분 사이로 입력하세요.");
            // The inbox is saved unchanged with the new account; Publish then moves the poll timer
            // to a changed interval.
            await cache.SaveAsync(new MailCacheDocument(1, account, Current.Inbox), token)
                .ConfigureAwait(false);
            Publish(Current with { Account = account, Status = "메일 설정을 저장했습니다.", StatusIsTemporary = true });
            return true;
        });

    public Task DisconnectAsync()
    {
        // Cancelling first keeps the disconnect from queuing behind a long operation.
        CancelCurrentOperation();
        return RunAsync("연결을 해제하는 중…", async token =>
        {
            MailAccount account = RequireAccount();
            token.ThrowIfCancellationRequested();
            // Bodies and the password go before the cache document, and NeedsSignIn is published
            // so no server call is made with a half-removed account.
            cache.Bodies.Clear();
            _bodies.Clear();
            credentials.Delete(account.Id);
            Publish(Current with { NeedsSignIn = true });
            // CancellationToken.None so the empty document is written once deletion has begun.
            await cache.SaveAsync(MailCacheDocument.Empty, CancellationToken.None).ConfigureAwait(false);
            // A null account makes Publish clear the folder and body caches too.
            Publish(new MailWorkspaceState(
                null, null, true,
                "연결과 로컬 목록·본문을 삭제했습니다. 서버의 메일과 내려받은 파일은 그대로입니다.",
                false) { StatusIsTemporary = true });
            return true;
        });
    }

    public Task ClearBodyCacheAsync() => RunAsync("저장된 본문을 비우는 중…", token =>
    {
        token.ThrowIfCancellationRequested();
        cache.Bodies.Clear();
        _bodies.Clear();
        Publish(Current with
        {
            Status = "저장된 본문을 비웠습니다. 다음에 열면 서버에서 다시 가져옵니다.",
            StatusIsTemporary = true,
        });
        return Task.FromResult(true);
    });

    /// <summary>
    /// Looks in the in-memory list, then the on-disk store, then the server; a server fetch is
    /// skipped while sign-in is needed.
    /// </summary>
    public Task<MailBody> GetBodyAsync(MailMessageKey key, CancellationToken cancellationToken = default) => RunAsync(
        "본문을 가져오는 중…", async token =>
        {
            MailAccount account = RequireMessage(key);
            for (LinkedListNode<(MailMessageKey Key, MailBody Body, long Accounting)>? cached = _bodies.First;
                cached is not null; cached = cached.Next)
            {
                // A hit moves to the front and touches the disk entry, keeping both caches ordered
                // by use.
                if (cached.Value.Key != key) continue;
                MailBody remembered = cached.Value.Body;
                _bodies.Remove(cached);
                _bodies.AddFirst(cached);
                cache.Bodies.Touch(key);
                return remembered;
            }
            MailBody? stored = await cache.Bodies.TryLoadAsync(key, token).ConfigureAwait(false);
            if (stored is not null)
            {
                RememberBody(key, stored);
                return stored;
            }
            // Cached bodies are still served without a password; only a server fetch needs
            // sign-in.
            if (Current.NeedsSignIn) throw new MailSignInException();
            MailBody body = await provider.GetBodyAsync(account, key, ReadPassword(account), token)
                .ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            // A failed disk save does not fail the call; the body is still returned and kept in
            // memory, and a lasting status explains it.
            bool persisted = await cache.Bodies.TrySaveAsync(key, body, token).ConfigureAwait(false);
            RememberBody(key, body);
            if (!persisted)
                Publish(Current with
                {
                    Status = "본문은 열었지만 이 PC에 보관하지 못했습니다. 저장 공간·권한 또는 크기 제한을 확인하세요.",
                    StatusIsTemporary = false,
                });
            return body;
        }, cancellationToken, quiet: true);

    /// <summary>
    /// Estimates memory as 2 bytes per UTF-16 char of text and HTML plus inline image bytes.
    /// Example: 1,000 text chars, 5,000 HTML chars and one 10,000-byte image give 2 * 6,000 +
    /// 10,000 = 22,000.
    /// </summary>
    private void RememberBody(MailMessageKey key, MailBody body)
    {
        long bytes = 2L * (body.Text.Length + (body.Html?.Length ?? 0))
            + (body.InlineImages?.Sum(image => (long)image.Data.Length) ?? 0);
        // A body above the whole budget is never kept, so it cannot flush every other entry.
        if (bytes > MaximumBodyCacheBytes) return;
        _bodies.AddFirst((key, body, bytes));
        // Oldest entries are dropped until at most 20 remain and the total fits the budget.
        while (_bodies.Count > 20 || _bodies.Sum(entry => entry.Accounting) > MaximumBodyCacheBytes)
            _bodies.RemoveLast();
    }

    public Task MarkAsReadAsync(MailMessageKey key, CancellationToken cancellationToken = default)
        => RunAsync("서버에 읽음으로 표시하는 중…", async token =>
        {
            // The key must match the visible list, and writes are refused while the folder is
            // unconfirmed or sign-in is needed.
            MailAccount account = RequireMessage(key);
            RequireWritableFolder();
            MailInboxSnapshot snapshot = Current.VisibleMailbox;
            // Single cannot miss because RequireMessage checked the UID; an already-read message
            // makes no server call.
            if (snapshot.Messages.Single(message => message.Uid == key.Uid).IsRead) return true;
            await provider.MarkAsReadAsync(account, key, ReadPassword(account), token).ConfigureAwait(false);
            MailInboxSnapshot updated = snapshot with
            {
                Messages = snapshot.Messages.Select(message => message.Uid == key.Uid
                    ? message with { IsRead = true } : message).ToArray(),
            };
            await CommitMailboxAsync(updated, "서버에 읽음으로 표시했습니다.", quiet: true).ConfigureAwait(false);
            return true;
        }, cancellationToken, quiet: true);

    public Task SetFlagAsync(
        IReadOnlyList<MailMessageKey> keys, MailMessageFlag flag, bool value,
        CancellationToken cancellationToken = default)
    {
        // The keys are copied at call time, so later changes to the caller's list do not affect
        // the queued operation.
        MailMessageKey[] selection = keys.ToArray();
        return RunAsync("메일 표시를 변경하는 중…", async token =>
        {
            MailAccount account = RequireSelection(selection);
            MailInboxSnapshot snapshot = Current.VisibleMailbox;
            await provider.SetFlagAsync(account, selection, flag, value, ReadPassword(account), token)
                .ConfigureAwait(false);
            HashSet<uint> uids = selection.Select(key => key.Uid).ToHashSet();
            MailInboxSnapshot updated = snapshot with
            {
                Messages = snapshot.Messages.Select(message => uids.Contains(message.Uid)
                    ? flag == MailMessageFlag.Seen ? message with { IsRead = value }
                        : message with { IsFlagged = value }
                    : message).ToArray(),
            };
            await CommitMailboxAsync(updated, $"메일 {selection.Length:N0}개의 표시를 변경했습니다.")
                .ConfigureAwait(false);
            return true;
        }, cancellationToken);
    }

    /// <summary>
    /// Moves messages to another selectable folder, removes them from the visible list and, for the
    /// inbox as destination, re-reads the inbox.
    /// </summary>
    public Task MoveAsync(
        IReadOnlyList<MailMessageKey> keys, string destinationFullName, bool toTrash = false,
        CancellationToken cancellationToken = default)
    {
        MailMessageKey[] selection = keys.ToArray();
        return RunAsync(toTrash ? "메일을 휴지통으로 이동하는 중…" : "메일을 이동하는 중…", async token =>
        {
            MailAccount account = RequireSelection(selection);
            MailFolder? destination = Current.Folders.FirstOrDefault(
                folder => folder.FullName == destinationFullName && folder.CanSelect);
            // The destination must exist, differ from the current folder and, for a trash move,
            // have the trash role.
            if (destination is null || destinationFullName == Current.SelectedFolderFullName
                || (toTrash && destination.Role != MailFolderRole.Trash))
                throw new MailOperationException("이동할 메일함을 다시 선택하세요.");
            MailInboxSnapshot snapshot = Current.VisibleMailbox;
            // Forgotten and marked unconfirmed before the server call, so a move that fails midway
            // still forces a server check when that folder is opened.
            ForgetMailbox(destinationFullName);
            _unconfirmedFolders.Add(destinationFullName);
            await provider.MoveAsync(
                account, selection, destinationFullName, toTrash, ReadPassword(account), token)
                .ConfigureAwait(false);
            HashSet<uint> uids = selection.Select(key => key.Uid).ToHashSet();
            // The moved UIDs are removed locally instead of refetching the source folder.
            MailInboxSnapshot updated = snapshot with
            {
                Messages = snapshot.Messages.Where(message => !uids.Contains(message.Uid)).ToArray(),
            };
            await CommitMailboxAsync(
                    updated, $"메일 {selection.Length:N0}개를 ‘{destination.DisplayName}’으로 이동했습니다.")
                .ConfigureAwait(false);
            if (destinationFullName == MailFolder.InboxFullName)
            {
                // Moved messages would otherwise look new, so notification is off;
                // CancellationToken.None because the move is already done on the server.
                try { await RefreshInboxCoreAsync(CancellationToken.None, notifyNew: false).ConfigureAwait(false); }
                catch (Exception)
                {
                    throw new MailOperationException("메일은 이동했지만 받은편지함을 다시 확인하지 못했습니다. 받은편지함에서 새로고침하세요.");
                }
                Publish(Current with
                {
                    Status = $"메일 {selection.Length:N0}개를 받은편지함으로 이동했습니다.",
                    StatusIsTemporary = true,
                });
            }
            return true;
        }, cancellationToken);
    }

    /// <summary>
    /// Checks all keys, writability and that each key is visible, then returns the account.
    /// </summary>
    private MailAccount RequireSelection(IReadOnlyList<MailMessageKey> keys)
    {
        ImapMailProvider.ValidateKeys(keys);
        RequireWritableFolder();
        foreach (MailMessageKey key in keys) RequireMessage(key);
        return RequireAccount();
    }

    private void RequireWritableFolder()
    {
        if (Current.NeedsSignIn) throw new MailSignInException();
        if (Current.FolderNeedsRefresh)
            throw new MailOperationException("먼저 새로고침으로 서버 상태를 확인하세요.");
    }

    /// <summary>
    /// Writes the snapshot into Inbox or SelectedFolderSnapshot depending on the selection; only
    /// the inbox is persisted to the cache document.
    /// </summary>
    private async Task CommitMailboxAsync(
        MailInboxSnapshot snapshot, string status, bool quiet = false)
    {
        MailWorkspaceState next;
        if (Current.SelectedFolderFullName == MailFolder.InboxFullName)
        {
            next = Current with { Inbox = snapshot };
        }
        else
        {
            next = Current with { SelectedFolderSnapshot = snapshot };
        }

        if (next.SelectedFolderFullName == MailFolder.InboxFullName)
        {
            try
            {
                // CancellationToken.None because the server change has already happened.
                await cache.SaveAsync(
                    new MailCacheDocument(1, next.Account, snapshot), CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // The server state is published before throwing, so the list matches the server
                // even though the cache file does not.
                Publish(next);
                throw new MailOperationException("서버에는 변경했지만 이 PC에 저장하지 못했습니다. 저장 공간을 확인하고 새로고침하세요.");
            }
        }
        // NeedsSignIn is reset because the server call just succeeded; quiet keeps the current
        // status.
        Publish(next with
        {
            Status = quiet ? next.Status : status,
            StatusIsTemporary = quiet ? next.StatusIsTemporary : true,
            NeedsSignIn = false,
        });
    }

    public Task<MailAttachmentSaved> SaveAttachmentAsync(
        MailMessageKey key, MailAttachment attachment, string directory,
        CancellationToken cancellationToken = default) => RunAsync(
        "첨부파일을 저장하는 중…", async token =>
        {
            MailAccount account = RequireMessage(key);
            // The attachment must still be in the visible message's list; a changed list asks for
            // reselection.
            IReadOnlyList<MailAttachment> currentAttachments = Current.VisibleMailbox.Messages
                .Single(message => message.Uid == key.Uid).Attachments;
            if (!currentAttachments.Contains(attachment))
                throw new MailOperationException("첨부파일 목록이 변경됐습니다. 메일을 다시 선택하세요.");

            // The password is read before downloading, so a missing credential fails before any
            // file is created.
            string password = ReadPassword(account);
            MailAttachmentSaved saved = await MailAttachmentSaver.SaveAsync(
                directory,
                attachment.FileName,
                (stream, downloadToken) => provider.DownloadAttachmentAsync(
                    account, key, password, attachment, stream, downloadToken),
                token,
                100L << 20).ConfigureAwait(false);
            Publish(Current with
            {
                Status = "첨부파일을 저장했습니다. 신뢰하는 발신자의 파일만 여세요.",
                StatusIsTemporary = true,
                NeedsSignIn = false,
            });
            return saved;
        }, cancellationToken);

    public Task<IReadOnlyList<MailAttachmentSaved>> SaveAttachmentsAsync(
        MailMessageKey key, IReadOnlyList<MailAttachment> attachments, string directory,
        CancellationToken cancellationToken = default) => RunAsync(
        "첨부파일을 저장하는 중…", async token =>
        {
            MailAccount account = RequireMessage(key);
            // An empty batch is rejected.
            if (attachments.Count == 0) throw new MailOperationException("저장할 첨부파일이 없습니다.");
            IReadOnlyList<MailAttachment> currentAttachments = Current.VisibleMailbox.Messages
                .Single(message => message.Uid == key.Uid).Attachments;
            if (attachments.Any(attachment => !currentAttachments.Contains(attachment)))
                throw new MailOperationException("첨부파일 목록이 변경됐습니다. 메일을 다시 선택하세요.");

            // The password is read once and shared by every download in the batch.
            string password = ReadPassword(account);
            var saved = new List<MailAttachmentSaved>(attachments.Count);
            try
            {
                foreach (MailAttachment attachment in attachments)
                {
                    saved.Add(await MailAttachmentSaver.SaveAsync(
                        directory,
                        attachment.FileName,
                        (stream, downloadToken) => provider.DownloadAttachmentAsync(
                            account, key, password, attachment, stream, downloadToken),
                        token,
                        100L << 20).ConfigureAwait(false));
                }
            }
            catch
            {
                // A batch that exceeds space or fails mid-file must not imply partial completion.
                foreach (MailAttachmentSaved item in saved)
                {
                    // Delete errors are ignored so the original failure is the one rethrown.
                    try { File.Delete(item.FullPath); }
                    catch (Exception) { }
                }
                throw;
            }
            Publish(Current with
            {
                Status = $"첨부파일 {saved.Count:N0}개를 저장했습니다. 신뢰하는 발신자의 파일만 여세요.",
                StatusIsTemporary = true,
                NeedsSignIn = false,
            });
            return (IReadOnlyList<MailAttachmentSaved>)saved;
        }, cancellationToken);

    /// <summary>
    /// Cancels only the operation holding the gate; queued operations keep waiting.
    /// </summary>
    public void CancelCurrentOperation()
    {
        lock (_lifetime) _active?.Cancel();
    }

    private MailAccount RequireAccount() => Current.Account ?? throw new MailOperationException("메일 계정을 먼저 연결하세요.");
    private MailAccount RequireMessage(MailMessageKey key)
    {
        MailAccount account = RequireAccount();
        // The key must match the account, the selected folder, the visible mailbox's UIDVALIDITY
        // and a UID in it; any mismatch asks for a refresh.
        if (account.Id != key.AccountId || key.FolderFullName != Current.SelectedFolderFullName
            || Current.VisibleMailbox?.UidValidity != key.UidValidity
            || !(Current.VisibleMailbox?.Messages.Any(message => message.Uid == key.Uid) ?? false))
            throw new MailOperationException("선택한 메일이 더 이상 현재 목록에 없습니다. 새로고침 후 다시 선택하세요.");
        return account;
    }
    /// <summary>
    /// A missing credential becomes MailSignInException, which RunAsync turns into NeedsSignIn.
    /// </summary>
    private string ReadPassword(MailAccount account) => credentials.Read(account.Id) ?? throw new MailSignInException();

    /// <summary>
    /// Runs action on the thread pool after initialization, queued on the gate. quiet skips the
    /// busy status and cancellation message and records failures for ClearQuietFailure. Exceptions
    /// inside the action leave as OperationCanceledException or MailOperationException.
    /// </summary>
    private Task<T> RunAsync<T>(
        string status,
        Func<CancellationToken, Task<T>> action,
        CancellationToken cancellationToken = default,
        bool quiet = false) => Task.Run(async () =>
    {
        await InitializeAsync().ConfigureAwait(false);
        // After a failed initialization the saved status is the error message.
        if (!_ready) throw new MailOperationException(Current.Status);
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token, cancellationToken);
        lock (_lifetime)
        {
            // Raised before waiting on the gate, so polling and background refresh give way even
            // while this call is queued; a running background sync is cancelled.
            _pendingOperations++;
            _backgroundSync?.Cancel();
        }
        try
        {
            // A cancelled wait leaves through the outer finally only: no status is published and
            // the gate is not released.
            await _gate.WaitAsync(operation.Token).ConfigureAwait(false);
            lock (_lifetime) _active = operation;
            try
            {
                operation.Token.ThrowIfCancellationRequested();
                if (!quiet)
                {
                    _quietFailure = null;
                    Publish(Current with { IsBusy = true, Status = status, StatusIsTemporary = false });
                }
                T result = await action(operation.Token).ConfigureAwait(false);
                if (quiet) ClearQuietFailure(status);
                return result;
            }
            catch (OperationCanceledException)
            {
                // A cancellation not from this operation's token, such as a provider timeout, is
                // reported as a timeout even for quiet operations.
                if (!quiet || !operation.IsCancellationRequested)
                    Publish(Current with
                    {
                        Status = operation.IsCancellationRequested
                            ? "메일 작업을 취소했습니다."
                            : "서버 응답 시간이 초과됐습니다. 다시 시도하세요.",
                        StatusIsTemporary = operation.IsCancellationRequested,
                    });
                throw;
            }
            catch (Exception error)
            {
                // NeedsSignIn and FolderNeedsRefresh only become true here, never false;
                // MayHaveChanged marks a server write that may have been applied.
                string message = FriendlyError(error);
                if (quiet) _quietFailure = (status, message);
                Publish(Current with
                {
                    Status = message,
                    StatusIsTemporary = false,
                    NeedsSignIn = Current.NeedsSignIn || error is MailSignInException,
                    FolderNeedsRefresh = Current.FolderNeedsRefresh
                        || error is MailOperationException { MayHaveChanged: true },
                });
                throw new MailOperationException(message);
            }
            finally
            {
                // Cleared before the gate is released, so CancelCurrentOperation never reaches the
                // next operation's source.
                lock (_lifetime) _active = null;
                if (!quiet) Publish(Current with { IsBusy = false });
                _gate.Release();
            }
        }
        finally
        {
            // Runs even when the gate wait was cancelled, keeping the count balanced.
            lock (_lifetime) _pendingOperations--;
        }
    });

    /// <summary>
    /// With selectedOnly null it is a poll refreshing the inbox and the selected folder; otherwise
    /// it refreshes just that folder, if still selected.
    /// </summary>
    private async Task RefreshInBackgroundAsync(
        string? selectedOnly = null,
        CancellationToken cancellationToken = default)
    {
        using CancellationTokenSource operation = CancellationTokenSource.CreateLinkedTokenSource(
            _shutdown.Token, cancellationToken);
        lock (_lifetime)
        {
            // Skips rather than waits when foreground work is pending or the gate is taken;
            // returning here happens before try, so nothing is released.
            if (_pendingOperations > 0 || !_gate.Wait(0)) return;
            _backgroundSync = operation;
        }
        try
        {
            // Polls also need the account's BackgroundSync setting; a selection refresh is dropped
            // if the user has since moved to another folder.
            if (Current.Account is null || Current.NeedsSignIn
                || (selectedOnly is null && !Current.Account.BackgroundSync)
                || (selectedOnly is not null
                    && Current.SelectedFolderFullName != selectedOnly)) return;
            // A selection refresh of a non-inbox folder skips the inbox.
            if (selectedOnly is null || selectedOnly == MailFolder.InboxFullName)
                await RefreshInboxCoreAsync(operation.Token, quiet: true).ConfigureAwait(false);
            if (Current.SelectedFolderFullName != MailFolder.InboxFullName)
            {
                MailInboxSnapshot selected = await FetchMailboxAsync(
                    Current.SelectedFolderFullName, operation.Token).ConfigureAwait(false);
                operation.Token.ThrowIfCancellationRequested();
                Publish(Current with { SelectedFolderSnapshot = selected, FolderNeedsRefresh = false });
            }
            ClearQuietFailure("background-sync");
        }
        catch (OperationCanceledException) when (operation.IsCancellationRequested) { }
        catch (Exception error)
        {
            // Other cancellations are timeouts; the failure is stored under the shared
            // background-sync name so the next successful sync can clear it.
            string status = error is OperationCanceledException ? "서버 응답 시간이 초과됐습니다. 다시 시도하세요." : FriendlyError(error);
            _quietFailure = ("background-sync", status);
            Publish(Current with { Status = status, StatusIsTemporary = false, NeedsSignIn = Current.NeedsSignIn || error is MailSignInException });
        }
        finally
        {
            lock (_lifetime)
            {
                _backgroundSync = null;
            }
            _gate.Release();
        }
    }

    private void ClearQuietFailure(string operation)
    {
        // Does nothing unless the stored failure belongs to this operation and its text is still
        // the lasting status. Example: a failed background sync leaves a network message; the next
        // successful sync clears it unless a user operation has replaced it.
        if (_quietFailure is not ({ } failedOperation, { } failedStatus) || failedOperation != operation) return;
        _quietFailure = null;
        if (Current.Status == failedStatus && !Current.StatusIsTemporary)
            Publish(Current with { Status = string.Empty, StatusIsTemporary = true });
    }

    private async Task PollAsync()
    {
        PeriodicTimer timer;
        lock (_lifetime)
        {
            // Stored so Publish can change the period when the account interval changes; 2 minutes
            // without an account.
            _pollTimer = timer = new PeriodicTimer(TimeSpan.FromMinutes(Current.Account?.SyncIntervalMinutes ?? 2));
        }
        try
        {
            while (await timer.WaitForNextTickAsync(_shutdown.Token).ConfigureAwait(false))
            {
                lock (_lifetime)
                {
                    // continue inside the lock just skips this tick; the lock is released as the
                    // block exits.
                    if (_pendingOperations > 0) continue;
                }
                await RefreshInBackgroundAsync().ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested) { }
        finally
        {
            // The timer is released when polling ends, and `Publish` no longer changes its period.
            lock (_lifetime) _pollTimer = null;
            // Disposed after _pollTimer is cleared, so Publish never sets the period of a disposed
            // timer.
            timer.Dispose();
        }
    }

    /// <summary>
    /// Derives cache housekeeping from the difference between state and Current, so it must finish
    /// before Current is replaced at the end.
    /// </summary>
    private void Publish(MailWorkspaceState state)
    {
        // A changed or removed account invalidates every remembered folder snapshot and
        // unconfirmed mark.
        if (state.Account?.Id != Current.Account?.Id || state.Account is null)
        {
            _mailboxes.Clear();
            _unconfirmedFolders.Clear();
        }
        // Keeps the unconfirmed set in step with the selected folder's FolderNeedsRefresh.
        if (state.FolderNeedsRefresh) _unconfirmedFolders.Add(state.SelectedFolderFullName);
        else _unconfirmedFolders.Remove(state.SelectedFolderFullName);
        if (state.SelectedFolderFullName != MailFolder.InboxFullName
            && state.SelectedFolderSnapshot is { } selected)
        {
            ForgetMailbox(state.SelectedFolderFullName);
            // Newest first, at most 8 folders; older ones are refetched from the server when
            // needed.
            _mailboxes.AddFirst((state.SelectedFolderFullName, selected));
            while (_mailboxes.Count > 8) _mailboxes.RemoveLast();
        }
        // Folder discovery is account-scoped. Once the loaded list is replaced, a remembered
        // folder that disappeared (or a removed account) must not be treated as still cached.
        if (state.FoldersLoaded && !ReferenceEquals(state.Folders, Current.Folders))
        {
            var known = state.Folders
                .Where(folder => folder.CanSelect).Select(folder => folder.FullName)
                .ToHashSet(StringComparer.Ordinal);
            foreach (string name in _mailboxes.Select(entry => entry.FullName)
                .Where(name => !known.Contains(name)).ToArray()) ForgetMailbox(name);
            _unconfirmedFolders.RemoveWhere(name => !known.Contains(name));
        }
        MailAccount? account = state.Account;
        if (account is not null)
        {
            // Snapshot changes by reference tell the on-disk body store which mailbox contents are
            // current.
            if (!ReferenceEquals(state.Inbox, Current.Inbox) && state.Inbox is not null)
                cache.Bodies.RetainMailbox(account.Id, MailFolder.InboxFullName, state.Inbox);
            if (!ReferenceEquals(state.SelectedFolderSnapshot, Current.SelectedFolderSnapshot)
                && state.SelectedFolderSnapshot is not null)
                cache.Bodies.RetainMailbox(
                    account.Id,
                    state.SelectedFolderFullName,
                    state.SelectedFolderSnapshot);
            if (state.FoldersLoaded && !ReferenceEquals(state.Folders, Current.Folders))
                cache.Bodies.RetainFolders(account.Id, state.Folders);
        }
        // Refreshed pages can change between two unrelated servers or UIDVALIDITY epochs. Never
        // keep another identity's body, and discard a body as soon as its visible row disappears.
        if (account is null || state.NeedsSignIn
            || account.Id != Current.Account?.Id
            || state.Inbox?.UidValidity != Current.Inbox?.UidValidity)
        {
            // Also runs on an inbox UIDVALIDITY change, because the same UIDs may then name
            // different messages.
            _bodies.Clear();
        }
        else if (!ReferenceEquals(state.Inbox, Current.Inbox)
            || !ReferenceEquals(state.SelectedFolderSnapshot, Current.SelectedFolderSnapshot)
            || state.SelectedFolderFullName != Current.SelectedFolderFullName)
        {
            // Keeps a body only while its key's folder is the inbox or the selected folder with
            // the same UIDVALIDITY and UID. Example: a body from Archive is dropped once Sent is
            // selected.
            for (LinkedListNode<(MailMessageKey Key, MailBody Body, long Accounting)>? cached = _bodies.First;
                cached is not null;)
            {
                LinkedListNode<(MailMessageKey Key, MailBody Body, long Accounting)>? next = cached.Next;
                MailMessageKey key = cached.Value.Key;
                MailInboxSnapshot? snapshot
                    = key.FolderFullName == MailFolder.InboxFullName ? state.Inbox
                        : key.FolderFullName == state.SelectedFolderFullName
                            ? state.SelectedFolderSnapshot : null;
                if (snapshot?.UidValidity != key.UidValidity
                    || !snapshot.Messages.Any(message => message.Uid == key.Uid))
                    _bodies.Remove(cached);
                cached = next;
            }
        }
        lock (_lifetime)
        {
            if (_pollTimer is not null)
            {
                int? next = state.Account?.SyncIntervalMinutes;
                // Only an actual change of interval resets the period.
                if (next is { } newInterval && newInterval != Current.Account?.SyncIntervalMinutes)
                    _pollTimer.Period = TimeSpan.FromMinutes(newInterval);
            }
            // The write is under the lock so the timer update and the new state are observed
            // together.
            Volatile.Write(ref _current, state);
        }
        // Raised outside the lock so a handler reading Current or calling back cannot block other
        // lock users.
        Notify(StateChanged, state);
    }

    private static void Notify<T>(Action<T>? handlers, T value)
    {
        if (handlers is null) return;
        // Each handler runs separately, and a throwing one is traced and skipped, so others and
        // the publishing operation continue.
        foreach (Action<T> handler in handlers.GetInvocationList().Cast<Action<T>>())
        {
            try { handler(value); }
            catch { System.Diagnostics.Trace.TraceWarning("A mail notification callback failed."); }
        }
    }

    /// <summary>
    /// Arms are tested top to bottom; messages from mail exceptions pass through, and the
    /// IOException arm only sees IO errors not matched above.
    /// </summary>
    private static string FriendlyError(Exception error) => error switch
    {
        MailSignInException or MailOperationException => error.Message,
        ArgumentException => "메일 서버 주소, 포트, 로그인 아이디와 앱 비밀번호를 확인하세요.",
        MailKit.Security.SslHandshakeException or System.Security.Authentication.AuthenticationException
            => "보안 연결을 확인하지 못했습니다. PC 시간과 네트워크의 인증서 설정을 확인하세요.",
        System.Net.Sockets.SocketException or MailKit.ServiceNotConnectedException
            => "메일 서버에 연결하지 못했습니다. 네트워크를 확인하세요. 기존 목록은 보존됩니다.",
        UnauthorizedAccessException or System.ComponentModel.Win32Exception
            => "메일 저장소 또는 Windows 자격 증명에 접근하지 못했습니다.",
        IOException => "메일 통신 또는 저장에 실패했습니다. 네트워크와 저장 공간을 확인하세요. 기존 목록은 보존됩니다.",
        _ => "메일 작업을 완료하지 못했습니다. 잠시 후 다시 시도하세요.",
    };

    public ValueTask DisposeAsync()
    {
        // Every caller gets the same disposal task; setting _disposal under the lock makes
        // InitializeAsync throw from then on.
        lock (_lifetime) return new(_disposal ??= Task.Run(DisposeCoreAsync));
    }

    private async Task DisposeCoreAsync()
    {
        // Cancelling first lets queued initialization, polling, background sync and running
        // operations all stop before the waits below.
        _shutdown.Cancel();
        // InitializeCoreAsync handles its other errors itself, so only cancellation can come out
        // here.
        if (_initialization is not null) try { await _initialization.ConfigureAwait(false); } catch (OperationCanceledException) { }
        // PollAsync swallows its shutdown cancellation, so awaiting it does not throw.
        if (_polling is not null) await _polling.ConfigureAwait(false);
        // No token: this waits until the running operation releases the gate before clearing
        // shared state.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Later RunAsync calls that get past initialization fail on _ready instead of touching
            // cleared caches.
            _ready = false;
            _bodies.Clear();
            _mailboxes.Clear();
            _unconfirmedFolders.Clear();
            _lease?.Dispose();
            _lease = null;
            StateChanged = null;
            NewMailReceived = null;
        }
        finally { _gate.Release(); }
    }
}

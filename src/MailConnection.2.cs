namespace TalkMail;

using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Search;
using MailKit.Security;
using MimeKit;

/// <summary>One account's live connection: a persistent IMAP session plus on-demand SMTP.
/// All IMAP work goes through <see cref="RunAsync{T}(Func{ImapClient, Task{T}}, CancellationToken)"/>, which
/// is serialized (one command at a time) and reconnects transparently if the session has
/// dropped — the same session is then reused for every later command, which is the whole
/// point of holding the connection in the first place.</summary>
public sealed class MailConnection : IDisposable {
    public Account Account { get; }
    private Settings fs;
    private readonly ImapClient _imap;
    private readonly SemaphoreSlim _gate;

    public MailConnection(Account account, Settings settings) {
        fs = settings;
        Account = account;
        _imap = new ImapClient { Timeout = 60_000 };
        _gate = new SemaphoreSlim(1, 1);
    }

    /// <summary>Runs <paramref name="work"/> with the IMAP client, connecting first if
    /// needed. One retry across a single lost-connection; anything else (auth failure,
    /// missing folder, ...) propagates unchanged.</summary>
    public async Task<T> RunAsync<T>(Func<ImapClient, Task<T>> work, CancellationToken cancel = default) {
        // The gate is taken before the try, so a cancelled wait never reaches the finally and
        // never releases a slot it didn't hold.
        await _gate.WaitAsync(cancel);
        try {
            for (var attempt = 1; ; attempt++) {
                try {
                    cancel.ThrowIfCancellationRequested();
                    // Connecting ignores the caller's token so a cancel can't abandon the shared
                    // session mid-handshake; cancellation is checked on either side instead.
                    await EnsureConnectedAsync(CancellationToken.None);
                    cancel.ThrowIfCancellationRequested();
                    return await work(_imap);
                } catch (Exception ex) when (attempt == 1 && IsConnectionLost(ex)) {
                    Log.Info("Connection lost (" + ex.GetType().Name + "); reconnecting");
                    // Tear down the half-dead session so IsConnected reads false and the next pass
                    // reconnects from scratch; errors here are swallowed because the link is
                    // already gone.
                    try { await _imap.DisconnectAsync(false, CancellationToken.None); } catch (Exception) { }
                }
            }
        } finally {
            _gate.Release();
        }
    }

    /// <summary>Overload for work that produces nothing.</summary>
    public Task RunAsync(Func<ImapClient, Task> work, CancellationToken cancel = default)
        => RunAsync<bool>(async c => { await work(c); return true; }, cancel);

    private static bool IsConnectionLost(Exception ex)
        => ex is ServiceNotConnectedException || ex is System.IO.IOException
        || ex is System.Net.Sockets.SocketException || ex is ImapProtocolException;

    private async Task EnsureConnectedAsync(CancellationToken cancel) {
        // A connected but unauthenticated client still needs login, so both flags are checked
        // before skipping the connect step.
        if (_imap.IsConnected && _imap.IsAuthenticated) return;
        await ConnectImapAsync(Account, fs, _imap, cancel);
    }

    /// <summary>Connects (if not already) and authenticates (if not already) the given IMAP
    /// client for the account. The app keeps the client open, so later commands reuse the
    /// connection — this is what removes the per-command login round trip.</summary>
    public static async Task ConnectImapAsync(Account account, Settings settings,
                                              ImapClient imap, CancellationToken cancel) {
        if (!imap.IsConnected)
            await imap.ConnectAsync(account.ImapHost, account.ImapPort,
                                    account.ImapSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTlsWhenAvailable,
                                    cancel);
        if (!imap.IsAuthenticated) await AuthenticateAsync(account, settings, imap, cancel);
    }

    private Task AuthenticateAsync(MailService client, CancellationToken cancel)
        => AuthenticateAsync(Account, fs, client, cancel);

    private static async Task AuthenticateAsync(Account account, Settings settings,
                                                MailService client, CancellationToken cancel) {
        var password = CredentialStore.Read(account.PasswordTarget);
        // A missing stored password stops here with a message telling the user what to do, before
        // any login is tried.
        if (password == null)
            throw new SignInNeededException(account.IsGmail
                ? "TalkMail needs an app password from Google for " + account.Email + ". Open the account's properties (Accounts menu) to make one and type it."
                : "There's no saved password for " + account.Email + ". Open the account's properties and type it.");
        // An empty UserName falls back to the email address as the login name.
        await client.AuthenticateAsync(account.UserName.Length > 0 ? account.UserName : account.Email,
                                       password, cancel);
    }

    /// <summary>Sends one message over a fresh SMTP connection.</summary>
    public async Task SendAsync(MimeMessage message, CancellationToken cancel = default) {
        using (var smtp = new SmtpClient { Timeout = 120_000 }) {
            var security = Account.SmtpSecurity switch {
                SmtpSecurity.SslTls => SecureSocketOptions.SslOnConnect,
                SmtpSecurity.StartTls => SecureSocketOptions.StartTls,
                _ => SecureSocketOptions.None
            };
            await smtp.ConnectAsync(Account.SmtpHost, Account.SmtpPort, security, cancel);
            await AuthenticateAsync(smtp, cancel);
            await smtp.SendAsync(message, cancel);
            await smtp.DisconnectAsync(true, cancel);
        }
        Log.Info("Message sent");

        // Gmail files a copy of everything you send into the Sent folder itself; for other
        // mailboxes we do it (the copy getting the \Seen flag).
        if (Account.IsGmail) return;
        try {
            // This waits for the IMAP gate, so the send can finish only after any command already
            // running on the shared session.
            await RunAsync(async imap => {
                var sent = await FindSpecialFolderAsync(imap, SpecialFolder.Sent,
                    new[] { "Sent", "Sent Items", "Sent Messages", "INBOX.Sent" }, cancel);
                if (sent != null) await sent.AppendAsync(message, MessageFlags.Seen, cancel);
            }, cancel);
        } catch (Exception ex) { Log.Error(ex, "SendAsync"); }
    }

    /// <summary>Finds a mailbox folder by special use (RFC 6154), else among common names.</summary>
    public static async Task<IMailFolder?> FindSpecialFolderAsync(ImapClient imap, SpecialFolder special,
                                                                  string[] names, CancellationToken cancel) {
        // SPECIAL-USE and XLIST both let the server name the Sent folder directly; without either,
        // only the name list below is used.
        if ((imap.Capabilities & (ImapCapabilities.SpecialUse | ImapCapabilities.XList)) != 0) {
            try {
                var byUse = imap.GetFolder(special);
                if (byUse != null) return byUse;
            } catch (Exception) { }          // not all servers answer SPECIAL-USE queries
        }
        // Only the first personal namespace is searched, non-recursively.
        var all = await imap.GetFoldersAsync(imap.PersonalNamespaces[0], false, cancel);
        // Names are tried in array order, so "Sent" beats "Sent Items" when both exist; each
        // matches either the full path or the leaf name, ignoring case.
        foreach (var name in names) {
            var f = all.FirstOrDefault(x => string.Equals(x.FullName, name, StringComparison.OrdinalIgnoreCase)
                                            || string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (f != null) return f;
        }
        return null;
    }

    /// <summary>Quick end-to-end check from the Accounts dialog: log into IMAP and SMTP
    /// with exactly what the dialog shows (passed in unsaved).</summary>
    public static async Task TestAsync(Account account, Settings settings, CancellationToken cancel) {
        // A throwaway connection, so the test never disturbs the account's live session and logs
        // in with the unsaved dialog values.
        using var conn = new MailConnection(account, settings);
        // Asking for the inbox count forces a real connect and login, and any failure surfaces to
        // the dialog.
        await conn.RunAsync(imap => imap.Inbox.StatusAsync(StatusItems.Count, cancel), cancel);
        using var smtp = new SmtpClient { Timeout = 60_000 };
        var security = account.SmtpSecurity switch {
            SmtpSecurity.SslTls => SecureSocketOptions.SslOnConnect,
            SmtpSecurity.StartTls => SecureSocketOptions.StartTls,
            _ => SecureSocketOptions.None
        };
        try {
            await smtp.ConnectAsync(account.SmtpHost, account.SmtpPort, security, cancel);
        } catch (Exception ex) {
            // Wraps only the connect step so the dialog can tell an unreachable server from a
            // failed login.
            throw new InvalidOperationException("Couldn't reach the outgoing (SMTP) server: " + ex.Message, ex);
        }
        await conn.AuthenticateAsync(smtp, cancel);
        await smtp.DisconnectAsync(true, cancel);
    }

    public void Dispose() {
        // Sends a polite LOGOUT when still connected; errors are ignored so Dispose always reaches
        // the client's own Dispose.
        try { if (_imap.IsConnected) _imap.Disconnect(true); } catch (Exception) { }
        _imap.Dispose();
    }
}

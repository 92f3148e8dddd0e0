/*
 * Holds one account's server connections: a long-lived IMAP client guarded by a one-slot
 * semaphore, plus SMTP and POP3 clients opened for each call. RunAsync takes the gate, connects
 * and signs in if needed and runs the caller's work, and after a dropped connection it disconnects
 * and tries once more. Sign-in uses an OAuth2 token for Microsoft accounts and a saved credential
 * for the others, and it throws SignInNeededException when no credential is saved. The POP3
 * receive and delete calls hold the same gate, so on one instance they never overlap IMAP work or
 * each other. Received POP3 messages go into the local Inbox and their UIDs are recorded on the
 * account. In offline mode network calls throw OfflineException, but PopDeleteAsync just returns.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace TalkMail;

/// <summary>Something needed the network and TalkMail is working offline.</summary>
public class OfflineException() : Exception("TalkMail is working offline. To connect, choose File, Work Offline again.");

/// <summary>
/// One mailbox's connections: a persistent IMAP client (work on its background thread through RunAsync) and on-demand SMTP.
/// Keeping IMAP alive between operations is what makes a screen reader responsive — connecting and authenticating costs
/// seconds we shouldn't pay on every keystroke.
/// </summary>
public sealed class MailConnection : IDisposable
{
    private readonly Settings _settings;
    private readonly ImapClient _imap;
    private readonly SemaphoreSlim _gate = new(1, 1); // IMAP commands are strictly serial on one connection

    public MailConnection(Account account, Settings settings)
    {
        _settings = settings;
        Account = account;
        _imap = new ImapClient();
        // Each IMAP command may take up to 60 seconds.
        _imap.Timeout = 60_000;
    }

    public Account Account { get; }

    /// <summary>Serializes IMAP work and (re)connects on demand. Throws SignInNeeded when there's no saved password.</summary>
    public async Task<T> RunAsync<T>(Func<ImapClient, Task<T>> work, CancellationToken cancel = default)
    {
        // The wait sits outside the try, so cancelling while waiting throws without releasing a
        // slot it never held.
        await _gate.WaitAsync(cancel);
        try
        {
            // The exception filter allows a retry only on attempt 1, so the loop runs at most
            // twice and a second failure reaches the caller.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    cancel.ThrowIfCancellationRequested();
                    // The caller's token is checked before and after connecting but not passed in,
                    // so a connect or sign-in under way runs to completion.
                    await EnsureConnectedAsync(CancellationToken.None);
                    cancel.ThrowIfCancellationRequested();
                    // Connection errors thrown from inside the work also trigger the retry, so the
                    // same work can run twice.
                    return await work(_imap);
                }
                catch (Exception ex) when (attempt == 1 && IsConnectionLost(ex))
                {
                    Log.Info("Connection lost (" + ex.GetType().Name + "); reconnecting");
                    // Disconnects without QUIT and ignores errors, so the next pass goes through
                    // EnsureConnectedAsync and connects again.
                    try { await _imap.DisconnectAsync(quit: false); } catch (Exception) { }
                }
            }
        }
        finally { _gate.Release(); }
    }

    public Task RunAsync(Func<ImapClient, Task> work, CancellationToken cancel = default) => RunAsync(async c => { await work(c); return true; }, cancel);

    /// <summary>
    /// Only these exception types count as a lost connection; offline, POP3 and sign-in errors
    /// propagate without a retry.
    /// </summary>
    private static bool IsConnectionLost(Exception ex) => ex is ServiceNotConnectedException or System.IO.IOException or System.Net.Sockets.SocketException or ImapProtocolException;

    private async Task EnsureConnectedAsync(CancellationToken cancel)
    {
        if (_settings.WorkOffline) throw new OfflineException();
        if (Account.Pop3) throw new InvalidOperationException(Account.Name + " is a POP3 account; its mail is in Local Folders.");
        // Nothing is done when the client is already connected and signed in.
        if (_imap.IsConnected && _imap.IsAuthenticated) return;
        await ConnectImapAsync(Account, _settings, _imap, cancel);
    }

    public static async Task ConnectImapAsync(Account account, Settings settings, ImapClient imap, CancellationToken cancel)
    {
        if (!imap.IsConnected)
            await imap.ConnectAsync(account.ImapHost, account.ImapPort, account.ImapSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTlsWhenAvailable, cancel);
        // A client that is connected but not signed in only gets signed in.
        if (!imap.IsAuthenticated) await AuthenticateAsync(account, settings, imap, cancel);
    }

    private Task AuthenticateAsync(MailService client, CancellationToken cancel) => AuthenticateAsync(Account, _settings, client, cancel);

    private static async Task AuthenticateAsync(Account account, Settings settings, MailService client, CancellationToken cancel)
    {
        if (account.IsMicrosoft)
        {
            // A token is requested at each sign-in, for IMAP, SMTP and POP3 alike.
            var token = await MicrosoftAuth.GetMailTokenAsync(account.Email, cancel);
            await client.AuthenticateAsync(new SaslMechanismOAuth2(account.Email, token), cancel);
            return;
        }
        // This takes the saved credential directly and never prompts: it may run on any thread, and a dialog opened off
        // the window thread would come up behind every window and hang the whole app.
        string? secret = CredentialStore.Read(account.PasswordTarget);
        if (secret is null)
            throw new SignInNeededException(account.IsGmail
                ? $"TalkMail needs an app password from Google for {account.Email}. Open the account's properties (Accounts menu) to make one and type it."
                : $"There's no saved password for {account.Email}. Open the account's properties and type it.");
        // The user name is used when it is set; otherwise the email address is the login.
        await client.AuthenticateAsync(account.UserName.Length > 0 ? account.UserName : account.Email, secret, cancel);
    }

    /// <summary>SMTP on demand; copies the message to the account's Sent Items on servers that don't do it themselves.
    /// <paramref name="saveCopy"/> turns that copy off.</summary>
    public async Task SendAsync(MimeMessage message, CancellationToken cancel = default, bool saveCopy = true)
    {
        if (_settings.WorkOffline) throw new OfflineException();
        using (var smtp = new SmtpClient { Timeout = 120_000 })
        {
            // Any setting besides SslTls and StartTls connects without TLS.
            var security = Account.SmtpSecurity switch { SmtpSecurity.SslTls => SecureSocketOptions.SslOnConnect, SmtpSecurity.StartTls => SecureSocketOptions.StartTls, _ => SecureSocketOptions.None };
            await smtp.ConnectAsync(Account.SmtpHost, Account.SmtpPort, security, cancel);
            await AuthenticateAsync(smtp, cancel);
            await smtp.SendAsync(message, cancel);
            await smtp.DisconnectAsync(quit: true, cancel);
        }
        // Logged before the Sent copy, so a failure while saving the copy doesn't fail the send.
        Log.Info("Message sent");

        if (!saveCopy || !_settings.SaveCopyInSent || Account.IsGmail || Account.IsMicrosoft) return; // Gmail/Outlook keep a copy automatically
        // POP3 accounts have no server folder, so the copy goes into the local Sent Items, marked
        // Seen.
        if (Account.Pop3) { try { LocalStore.Save(LocalStore.Sent, message, MessageFlags.Seen); } catch (Exception ex) { Log.Error(ex); } return; }
        try
        {
            // Goes through RunAsync, so the append waits behind other IMAP work and reconnects if
            // needed; errors are logged, not thrown.
            await RunAsync(async imap =>
            {
                var sent = await FindSpecialFolderAsync(imap, SpecialFolder.Sent, new[] { "Sent", "Sent Items", "Sent Messages", "INBOX.Sent" }, cancel);
                // When no Sent folder is found, no copy is saved.
                if (sent is not null) await sent.AppendAsync(message, MessageFlags.Seen, cancel);
            }, cancel);
        }
        catch (Exception ex) { Log.Error(ex); }
    }

    public static async Task<IMailFolder?> FindSpecialFolderAsync(ImapClient imap, SpecialFolder special, string[] names, CancellationToken cancel)
    {
        // The server is asked for a folder by role only if it advertises SPECIAL-USE or XLIST.
        if ((imap.Capabilities & (ImapCapabilities.SpecialUse | ImapCapabilities.XList)) != 0)
        {
            try
            {
                var found = imap.GetFolder(special);
                if (found is not null) return found;
            }
            catch (Exception) { /* fall through to name matching */ }
        }
        // Names are tried in the given order against the full name or the leaf name, so with
        // ["Sent", "INBOX.Sent"] a folder named "Sent" anywhere wins over "INBOX.Sent".
        var all = await imap.GetFoldersAsync(imap.PersonalNamespaces[0], cancellationToken: cancel);
        foreach (var name in names)
        {
            var f = all.FirstOrDefault(x => string.Equals(x.FullName, name, StringComparison.OrdinalIgnoreCase)
                                         || string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (f is not null) return f;
        }
        return null;
    }

    /// <summary>Connects and authenticates without doing anything (the New Account dialog's Test button).</summary>
    public static async Task TestAsync(Account account, Settings settings, CancellationToken cancel)
    {
        // This instance serves the IMAP check and the SMTP sign-in, and disposing it disconnects
        // IMAP.
        using var c = new MailConnection(account, settings);
        // POP3 accounts keep their incoming server in the Imap host, port and SSL fields.
        if (account.Pop3)
        {
            using var pop = new Pop3Client { Timeout = 60_000 };
            await pop.ConnectAsync(account.ImapHost, account.ImapPort, account.ImapSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTlsWhenAvailable, cancel);
            await AuthenticateAsync(account, settings, pop, cancel);
            await pop.DisconnectAsync(quit: true, cancel);
        }
        else await c.RunAsync(imap => imap.Inbox.StatusAsync(StatusItems.Count, cancel), cancel);
        // The outgoing server is tested too: it's unrelated to the incoming one.
        using var smtp = new SmtpClient { Timeout = 60_000 };
        var tls = account.SmtpSecurity switch { SmtpSecurity.SslTls => SecureSocketOptions.SslOnConnect, SmtpSecurity.StartTls => SecureSocketOptions.StartTls, _ => SecureSocketOptions.None };
        // Only connect failures are wrapped with this message; sign-in failures propagate as they
        // are.
        try { await smtp.ConnectAsync(account.SmtpHost, account.SmtpPort, tls, cancel); }
        catch (Exception ex) { throw new InvalidOperationException("Couldn't reach the outgoing (SMTP) server: " + ex.Message, ex); }
        await c.AuthenticateAsync(smtp, cancel);
        await smtp.DisconnectAsync(quit: true, cancel);
    }

    /// <summary>POP3: new messages only — already-downloaded ones are recognized by UID and left to the housekeeping.</summary>
    public async Task<List<(string, MimeMessage, long, string)>> PopReceiveAsync(CancellationToken cancel = default)
    {
        if (_settings.WorkOffline) throw new OfflineException();
        // Each tuple holds the local file name, the message, its size on the server and its UID,
        // which is empty when the server has no UIDs.
        var got = new List<(string, MimeMessage, long, string)>();
        await _gate.WaitAsync(cancel);
        try
        {
            using var pop = new Pop3Client { Timeout = 120_000 };
            await pop.ConnectAsync(Account.ImapHost, Account.ImapPort, Account.ImapSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTlsWhenAvailable, cancel);
            await AuthenticateAsync(pop, cancel);

            // Without UIDL support the UIDs are null, so every message is downloaded again on each
            // receive.
            var uids = pop.SupportsUids ? await pop.GetMessageUidsAsync(cancel) : null;
            var sizes = await pop.GetMessageSizesAsync(cancel);
            var remove = new List<int>();
            for (var i = 0; i < pop.Count; i++)
            {
                // An empty UID is never recorded, so that message counts as new every time.
                var uid = uids?[i] ?? "";
                if (uid.Length == 0 || !Account.PopDownloaded.ContainsKey(uid))
                {
                    var msg = await pop.GetMessageAsync(i, cancel);
                    var file = LocalStore.Save(LocalStore.Inbox, msg, MessageFlags.None); // unread until opened
                    got.Add((file, msg, sizes[i], uid));
                    // The first download time is stored and used later for the age check.
                    if (uid.Length > 0) Account.PopDownloaded[uid] = DateTime.Now;
                }
                // Housekeeping applies to everything on the server, new or remembered.
                var when = uid.Length > 0 && Account.PopDownloaded.TryGetValue(uid, out var d) ? d : DateTime.Now;
                // && binds tighter than ||: remove everything when not leaving mail on the server,
                // or else only mail older than RemoveAfterDays days, so with 14 a message fetched
                // 15 days ago is removed. A message with no UID gets age zero.
                if (!Account.LeaveOnServer || Account.RemoveAfterDays > 0 && DateTime.Now - when > TimeSpan.FromDays(Account.RemoveAfterDays))
                    remove.Add(i);
            }
            // Deleting only marks the messages; the server removes them at QUIT.
            if (remove.Count > 0) await pop.DeleteMessagesAsync(remove, cancel);
            await pop.DisconnectAsync(quit: true, cancel); // QUIT is what commits deletions
            // Forget UIDs the server has dropped.
            if (uids is not null)
                foreach (var stale in Account.PopDownloaded.Keys.Except(uids).ToList()) Account.PopDownloaded.Remove(stale);
            Log.Info($"POP3: {got.Count} new");
        }
        finally { _gate.Release(); }
        // The account's PopDownloaded map is changed in memory only here.
        return got;
    }

    /// <summary>POP3: delete messages from the server, matching by UID.</summary>
    public async Task PopDeleteAsync(IReadOnlyCollection<string> ids, CancellationToken cancel = default)
    {
        // An empty list or offline mode returns without connecting instead of throwing.
        if (ids.Count == 0 || _settings.WorkOffline) return;
        await _gate.WaitAsync(cancel);
        try
        {
            using var pop = new Pop3Client { Timeout = 120_000 };
            await pop.ConnectAsync(Account.ImapHost, Account.ImapPort, Account.ImapSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTlsWhenAvailable, cancel);
            await AuthenticateAsync(pop, cancel);
            // Without UID support nothing can be matched, so nothing is deleted, though the
            // session still connects and quits.
            if (pop.SupportsUids)
            {
                // Pairs each UID with its message index on the server, which is what
                // DeleteMessagesAsync takes.
                var uids = (await pop.GetMessageUidsAsync(cancel)).Select((u, i) => (u, i));
                var indexes = uids.Where(x => ids.Contains(x.u)).Select(x => x.i).ToList();
                if (indexes.Count > 0) await pop.DeleteMessagesAsync(indexes, cancel);
            }
            await pop.DisconnectAsync(quit: true, cancel);
        }
        finally { _gate.Release(); }
    }

    public void Dispose()
    {
        // Sends QUIT if connected and ignores any error, so disposal goes on to release the
        // client.
        try { if (_imap.IsConnected) _imap.Disconnect(quit: true); } catch (Exception) { }
        _imap.Dispose();
    }
}

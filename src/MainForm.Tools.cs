/*
 * Handles the Tools menu and account management for the main window. This covers repairing and
 * replaying message rules, finding mail that sits in a rule's folder without matching any rule,
 * applying rules on demand, push-mail watchers and the check timer, working offline, adding,
 * editing and removing accounts, identities, and importing mail files. Most handlers change the
 * shared _settings, call Save, and then bring running state (_connections, _watchers, the folder
 * tree and the message list) into line with it. Server work runs inside a connection's RunAsync,
 * which hands the lambda an IMAP client. When data changes, the folder on screen (_current) is
 * reloaded.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using MailKit;
using MailKit.Net.Imap;
using MimeKit;

namespace TalkMail;

public partial class MainForm
{
    /// <summary>
    /// Replays only the "safe" rules over the last 30 days of each IMAP account's Inbox and returns
    /// one sentence for each account where mail was filed. The count filed is the number of UIDs
    /// found minus the number ApplyRulesImapAsync returns as left in the Inbox. For example, 12
    /// found and 9 left gives "3 messages...". An error on one account is logged, and the loop
    /// moves on to the next account.
    /// </summary>
    private async Task<List<string>> RefileInboxAsync()
    {
        var done = new List<string>();
        // Rules that delete or forward are left out, so this replay can only move or copy mail.
        // Nothing is deleted or sent. Rules with no move or copy target are dropped too.
        var safe = _settings.Rules
            .Where(r => r.Enabled && !r.Delete && !r.DeleteFromServer &&
                r.ForwardTo.Length == 0 && (r.MoveTo.Length > 0 || r.CopyTo.Length > 0)).ToList();
        // With no safe rules there is nothing to replay, and the empty list adds no lines to the
        // caller's report.
        if (safe.Count == 0) return done;
        // POP3 accounts are skipped because they have no server Inbox to search. ToList takes a
        // snapshot, so the awaits below iterate over a fixed list.
        foreach (var conn in _connections.Where(c => !c.Account.Pop3).ToList())
        {
            try
            {
                // The Inbox is opened ReadWrite because matching messages are moved or copied out
                // of it by the rule pass that follows.
                var uids = await conn.RunAsync(async imap =>
                {
                    await imap.Inbox.OpenAsync(MailKit.FolderAccess.ReadWrite);
                    return (await imap.Inbox.SearchAsync(
                        MailKit.Search.SearchQuery.DeliveredAfter(DateTime.Today.AddDays(-30)))).ToList();
                });
                if (uids.Count == 0) continue;
                // The returned list is treated as the UIDs that stayed in the Inbox. Its length is
                // what the moved count is worked out from.
                var leftIn = await ApplyRulesImapAsync(conn, null, uids, safe, false);
                int moved = uids.Count - leftIn.Count;
                if (moved > 0)
                    done.Add(Plural(moved, "message") + " from the last 30 days in " + conn.Account.Name +
                        "'s Inbox matched your rules, so TalkMail filed " + (moved == 1 ? "it" : "them") + " where the rules say.");
            }
            catch (Exception ex) { Log.Info("Couldn't file " + conn.Account.Name + "'s Inbox: " + ex.Message); }
        }
        return done;
    }

    /// <summary>
    /// Finds rules that have both For all messages and their own conditions. It clears For all
    /// messages and switches each such rule on, and reports what it did. If any rule changed, it
    /// refiles recent Inbox mail with the corrected rules, shows one summary dialog and reloads the
    /// open folder.
    /// </summary>
    private async Task RepairRulesAsync()
    {
        // The repaired flag and cleanup version are set and then saved even when no rule needs
        // changing. This records the repair as done either way.
        _settings.RulesRepaired = true;
        _settings.RuleCleanupVersion = RuleCleanupRelease;
        var done = new List<string>();
        foreach (var r in _settings.Rules.Where(r => r.AllMessages && r.HasConditions))
        {
            r.AllMessages = false;
            // Whether the rule was off is kept only so that the report can say it was turned back
            // on.
            bool off = !r.Enabled;
            r.Enabled = true;
            done.Add("The rule \"" + r.Name + "\" had For all messages checked as well as its own conditions, so it took " +
                "every message. TalkMail unchecked For all messages" +
                (off ? " and turned the rule back on" : "") + "; it now only takes the mail its conditions say.");
        }
        _settings.Save();
        // When no rule was changed there is no refile, no status text and no dialog.
        if (done.Count == 0) return;
        SetStatus("Putting your message rules right...");
        // Refiling runs after the rules are corrected and saved, so the Inbox is sorted by the
        // fixed rules. Its lines follow the rule lines in the report.
        done.AddRange(await RefileInboxAsync());
        SetStatus("Ready");
        foreach (var d in done) Log.Info("Rule repair: " + d);
        MessageBox.Show(this, "TalkMail put your message rules right:\r\n\r\n- " + string.Join("\r\n\r\n- ", done) +
            "\r\n\r\nMail that no rule is meant to catch stays in your Inbox. Check any time with Tools, " +
            "Message Rules, Check My Rules for Problems.", "Your message rules were put right - TalkMail",
            MessageBoxButtons.OK, MessageBoxIcon.Information);
        // A failed reload is only logged, because the summary dialog has already been shown.
        try { await OpenSelectedFolderAsync(); } catch (Exception ex) { Log.Error(ex, "RepairRulesAsync"); }
    }

    /// <summary>
    /// Find recent mail in an IMAP folder that rules move mail to, but which none of those rules would put there,
    /// and offer to move it back to the Inbox. Folders that a rule sends all messages to, with no conditions, are
    /// skipped.
    /// </summary>
    private async Task<List<RuleDoctor.Problem>> FindMisfiledAsync(Func<string, string> folderName, int days = 14)
    {
        var list = new List<RuleDoctor.Problem>();
        // Rule targets are codes of the form "imap:<account id>:<folder full name>", and only IMAP
        // targets are checked. Distinct makes a folder that several rules share get checked once.
        var targets = _settings.Rules.Where(r => r.MoveTo.StartsWith("imap:")).Select(r => r.MoveTo).Distinct().ToList();
        // Each target is paired with every rule that moves mail there, whether or not the rule is
        // enabled.
        foreach (var (code, rules) in targets.Select(t => (t, _settings.Rules.Where(r => r.MoveTo == t).ToList())))
        {
            // The code is split at the first colon after the prefix, so folder names may contain
            // colons. For example, "imap:a1:Work/Bills" gives account "a1" and folder
            // "Work/Bills". A code with no second colon is skipped.
            var rest = code.Substring("imap:".Length);
            int colon = rest.IndexOf(':');
            if (colon < 0) continue;
            var accountId = rest.Substring(0, colon);
            var fullName = rest.Substring(colon + 1);
            // A target whose account no longer has a connection is skipped.
            var conn = _connections.FirstOrDefault(c => c.Account.Id == accountId);
            if (conn == null) continue;
            // A rule that takes every message with no conditions makes any mail in that folder
            // belong there, so the folder is skipped.
            if (rules.Any(r => r.AllMessages && !r.HasConditions)) { continue; }
            // The short name is used only in the log. It is the text after the last '/', '.' or
            // '\', so "Work/Bills" gives "Bills". With no separator the index is -1 and the whole
            // name is kept.
            int slash = fullName.LastIndexOfAny(new[] { '/', '.', '\\' });
            string shortName = fullName.Substring(slash + 1);
            // Everything recent in that folder, matched or not. RuleDoctor decides which ones would
            // genuinely be filed there.
            var bad = await conn.RunAsync(async imap =>
            {
                // Declared outside the try so that the finally block can close whatever folder was
                // opened.
                IMailFolder? src = null;
                try
                {
                    await imap.Inbox.OpenAsync(MailKit.FolderAccess.ReadWrite);
                    src = await OpenImapFolderAsync(conn, fullName);
                    // The target folder is opened ReadOnly because this pass only inspects mail.
                    // Moving happens later, in the fix action.
                    await src.OpenAsync(MailKit.FolderAccess.ReadOnly);
                    // The window is the given number of days back from today's midnight, 14 by
                    // default.
                    var ids = (await src.SearchAsync(
                        MailKit.Search.SearchQuery.DeliveredAfter(DateTime.Today.AddDays(-days)))).ToList();
                    if (ids.Count == 0) return new List<UniqueId>();
                    // Envelope, internal date and size are fetched for each message. RuleDoctor
                    // then gets the whole messages for these summaries so that the rules can be
                    // tested against them.
                    var sums = (await src.FetchAsync(ids,
                        MessageSummaryItems.Envelope | MessageSummaryItems.InternalDate | MessageSummaryItems.Size)).ToList();
                    var source = await RuleDoctor.WholeMessagesAsync(src, sums, conn.Account, _settings);
                    var hits = new List<UniqueId>();
                    foreach (var s in sums)
                    {
                        string why;
                        // A message counts as rightly filed when one of this folder's own rules
                        // would put it there. The rule whose target matches the first destination
                        // supplies the logged description. If there is no such rule, the reason
                        // from RuleDoctor is kept.
                        if (RuleDoctor.OwnRuleWouldFile(rules, conn.Account, s, source, _settings, out why,
                            out var destinations))
                        {
                            why = rules.FirstOrDefault(r => r.MoveTo == destinations[0])?.Describe(folderName) ?? why;
                            Log.Info("Not flagging a " + shortName + " message from " +
                                RuleDoctor.SenderLine(s.Index, src, s) + ": rule " + why + " is its own rule " +
                                "and would file it there on its own.");
                            continue;
                        }
                        // Only messages that no rule of this folder would file are collected for
                        // moving back.
                        hits.Add(s.UniqueId);
                    }
                    return hits;
                }
                finally { await CloseImapFolderAsync(src); }
            });
            // A folder with nothing misfiled adds no problem.
            if (bad.Count == 0) continue;
            string rulesText = rules.Count == 0
                ? "no rule that's on files mail there now"
                : "the rule" + (rules.Count == 1 ? "" : "s") + " that file mail there: " +
                    string.Join(", ", rules.Select(r => "\"" + r.Name + "\""));
            // The key packs the target code and the count. The fix action captures this
            // connection, folder and UID list, so running it later moves exactly these messages.
            list.Add(new RuleDoctor.Problem($"misfiled|{code}|{bad.Count}",
                Plural(bad.Count, "message") + " from the last two weeks in " + folderName(code) +
                " don't match any rule (" + rulesText + "). Fix: move " + (bad.Count == 1 ? "it" : "them") +
                " back to the Inbox.",
                () => MoveBackToInboxAsync(conn, fullName, bad)));
        }
        return list;
    }

    /// <summary>One of an account's folders by its full name, from the folder list, for work already inside the
    /// account's RunAsync.</summary>
    private Task<IMailFolder> OpenImapFolderAsync(MailConnection conn, string fullName) =>
        Task.FromResult(FoldersOf(conn).FirstOrDefault(f => f.Folder!.FullName == fullName)?.Folder
            ?? throw new InvalidOperationException(fullName + " isn't among " + conn.Account.Name + "'s folders."));

    /// <summary>
    /// Closes the folder only if it is open. The property pattern also makes a null folder do
    /// nothing.
    /// </summary>
    private static async Task CloseImapFolderAsync(IMailFolder? folder)
    {
        if (folder is { IsOpen: true }) await folder.CloseAsync();
    }

    /// <summary>The fix for mail in a rule's folder that no rule would put there: back to the Inbox.</summary>
    private static Task MoveBackToInboxAsync(MailConnection conn, string fullName, List<UniqueId> bad) =>
        conn.RunAsync(async imap =>
        {
            // The folder is looked up on the server by full name and opened ReadWrite, because
            // moving UIDs out of a folder needs write access.
            IMailFolder f = await imap.GetFolderAsync(fullName);
            await f.OpenAsync(FolderAccess.ReadWrite);
            await f.MoveToAsync(bad, imap.Inbox);
        });

    /// <summary>
    /// Shows the rules editor. On OK it saves the edited rules. If the dialog listed rules to apply
    /// now, it runs only those over the folder on screen, whether local or IMAP, then saves and
    /// reloads that folder.
    /// </summary>
    private async Task MessageRulesAsync(MailRule? start = null)
    {
        List<MailRule>? apply;
        using (var dlg = new RulesDialog(_settings.Rules, FolderChoices(), _settings.Accounts, start))
        {
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            _settings.Rules = dlg.Rules;
            _settings.Save();
            // ApplyNow is read before the using block disposes the dialog.
            apply = dlg.ApplyNow;
        }
        if (apply == null || apply.Count == 0) return;
        // The current folder is captured once, so the awaits below keep working on the same folder
        // even if the selection changes.
        var f = _current;
        if (f == null)
        {
            MessageBox.Show(this, "Open a folder first, then choose Apply Now.", "Message Rules");
            return;
        }
        SetStatus("Applying rules...");
        if (f.IsLocal)
        {
            var serverDelete = new List<string>();
            foreach (var item in LocalStore.List(f.Local!))
            {
                // Each local message is loaded, passed to the rules together with its file size,
                // and disposed before the next one is loaded.
                using var message = LocalStore.Load(f.Local!, item.File);
                await ApplyRulesToLocalFileAsync(null, f.Local!, item.File, message,
                    LocalStore.SizeOf(f.Local!, item.File), "", serverDelete, apply);
            }
        }
        else
        {
            var uids = await f.Conn!.RunAsync(async imap =>
            {
                await OpenFolder(f.Folder!);
                // Messages already flagged as deleted but still in the folder are left out of the
                // rule pass.
                return (await f.Folder!.SearchAsync(MailKit.Search.SearchQuery.NotDeleted)).ToList();
            });
            await ApplyRulesImapAsync(f.Conn, f.Folder, uids, apply, false);
        }
        _settings.Save();
        await LoadFolderAsync(f);
        ScreenReader.Speak(this, "Rules applied.");
    }

    /// <summary>
    /// Edits the blocked-senders list. The list is replaced and saved only when the dialog returns
    /// OK.
    /// </summary>
    private void BlockedSenders()
    {
        using var dlg = new BlockedSendersDialog(_settings.BlockedSenders);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _settings.BlockedSenders = dlg.Blocked;
        _settings.Save();
    }

    /// <summary>
    /// Keep a waiting connection open to each IMAP account that takes part in Send/Receive, while push mail is on
    /// and TalkMail is working online, so new mail is checked for as soon as the server has it. Called whenever
    /// accounts or settings change.
    /// </summary>
    private void ApplyWatchers()
    {
        // Watchers are wanted only when push mail is on and the app is not working offline.
        bool want = _settings.PushMail && !_settings.WorkOffline;
        // Close watchers for accounts that are gone, no longer IMAP or left out of Send/Receive, or all of them when push
        // mail isn't wanted.
        foreach (var id in _watchers.Keys.ToList())
            if (!want || !_connections.Any(c => c.Account.Id == id && !c.Account.Pop3 && c.Account.IncludeInSendReceive)) StopWatcher(id);
        // When push mail is not wanted, the loop above has already stopped every watcher, so
        // nothing is started.
        if (!want) return;
        // Starts a watcher only for eligible accounts that do not already have one. Running
        // watchers are left alone.
        foreach (var conn in _connections.Where(c => !c.Account.Pop3 && c.Account.IncludeInSendReceive))
        {
            if (_watchers.ContainsKey(conn.Account.Id)) continue;
            // The watcher's callback posts a mail check back onto the UI thread. Any exception
            // from BeginInvoke, such as when the window's handle no longer exists, is swallowed.
            var w = new InboxWatcher(conn.Account, _settings, () =>
            {
                try { BeginInvoke(async () => await CheckMailAsync(false, false, true, null)); } catch (Exception) { }
            });
            _watchers[conn.Account.Id] = w;
            w.Start();
        }
    }

    /// <summary>
    /// Removes and disposes the account's watcher in one step. An id with no watcher does nothing.
    /// </summary>
    private void StopWatcher(string accountId)
    {
        if (_watchers.Remove(accountId, out var w)) w.Dispose();
    }

    /// <summary>
    /// The timer is always stopped first, so a new interval takes effect and a CheckMinutes of zero
    /// or less turns periodic checks off. Minutes become milliseconds, so 5 gives 300000.
    /// </summary>
    private void ApplyCheckTimer()
    {
        _checkTimer.Stop();
        if (_settings.CheckMinutes > 0)
        {
            _checkTimer.Interval = _settings.CheckMinutes * 60 * 1000;
            _checkTimer.Start();
        }
    }

    /// <summary>
    /// Flips offline mode, saves it, updates the status label and the watchers, and announces the
    /// new state. Going back online rebuilds each IMAP account's tree node and reloads the shown
    /// folder if it lives on a server.
    /// </summary>
    private async Task ToggleOfflineAsync()
    {
        _settings.WorkOffline = !_settings.WorkOffline;
        _settings.Save();
        UpdateOnlineLabel();
        ApplyWatchers();
        ScreenReader.Speak(this, _settings.WorkOffline ? "Working offline." : "Working online.");
        if (!_settings.WorkOffline)
        {
            foreach (var conn in _connections.Where(c => !c.Account.Pop3).ToList())
                await AddAccountNodeAsync(conn);
            var f = _current;
            if (f != null && !f.IsLocal) await LoadFolderAsync(f);
        }
    }

    /// <summary>
    /// The button texts also act as keys: the choice is matched by string rather than by index.
    /// This is what keeps the branches right when the Microsoft button is inserted before the
    /// "other" button. A cancelled pick is negative, and nothing happens.
    /// </summary>
    private async Task WelcomeAsync()
    {
        var gmailButton = "Add a Gmail account: " +
            "Your Gmail address and an app password from Google. TalkMail shows you how to make one.";
        var icloudButton = "Add an iCloud account: " +
            "Your iCloud email address and an app-specific password from Apple.";
        var microsoftButton = "Add a Microsoft account: " +
            "Outlook.com, Hotmail, Live, MSN, or a work or school account on Microsoft 365. " +
            "You sign in with Microsoft; no app password needed.";
        var otherButton = "Add an other email account: " +
            "For example sam@mail.example, with its server name and password (IMAP or POP3).";
        var buttons = new List<string> { gmailButton, icloudButton, otherButton };
        if (MicrosoftAuth.Ready) buttons.Insert(2, microsoftButton);
        int pick = PickDialog.Pick(this, "Welcome to TalkMail",
            "&Add your first email account. You can add more later from Tools, Accounts.", buttons);
        var chosen = pick < 0 ? null : buttons[pick];
        if (chosen == gmailButton) await AddAccountAsync(Account.ForGmail());
        else if (chosen == icloudButton) await AddAccountAsync(Account.ForICloud());
        else if (chosen == microsoftButton) await AddAccountAsync(Account.ForMicrosoft());
        else if (chosen == otherButton) await AddAccountAsync(null);
    }

    /// <summary>
    /// Microsoft presets get their own sign-in dialog. Every other case, including a null preset,
    /// uses AccountDialog. After OK the account is saved, gets a connection and a watcher if
    /// eligible, and is shown in the tree. A mail check then starts.
    /// </summary>
    internal async Task AddAccountAsync(Account? preset)
    {
        Account account;
        if (preset != null && preset.IsMicrosoft)
        {
            using var dlg = new MicrosoftAccountDialog(null);
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            account = dlg.Account;
        }
        else
        {
            using var dlg = new AccountDialog(_settings, null, preset);
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            account = dlg.Account;
        }
        _settings.Accounts.Add(account);
        _settings.Save();
        var conn = new MailConnection(account, _settings);
        _connections.Add(conn);
        ApplyWatchers();
        ScreenReader.Speak(this, account.Pop3
            ? "Added " + account.Email + ". Its mail comes into Local Folders, Inbox."
            : "Added " + account.Email + ". Opening its folders.");
        // IMAP accounts get their own tree node, which is selected. POP3 mail lands in the local
        // Inbox, so that node is selected instead.
        if (!account.Pop3) await AddAccountNodeAsync(conn, select: true);
        else _tree.SelectedNode = LocalNode("Inbox");
        _tree.Focus();
        await CheckMailAsync(false, false, true, null);
    }

    /// <summary>Dispose a connection and make a fresh one for the same account, so changed account settings take
    /// effect. If the folder shown belongs to the old connection, it is closed.</summary>
    private async Task ReconnectAsync(MailConnection old)
    {
        // The tree node is found while the old connection is still its key. The fresh connection
        // takes the old one's index, so the account order is kept.
        var node = AccountNode(old);
        var fresh = new MailConnection(old.Account, _settings);
        _connections[_connections.IndexOf(old)] = fresh;
        // If the shown folder belongs to the old connection, the list, hidden items and reader are
        // cleared so nothing refers to the disposed connection.
        if (_current?.Conn == old)
        {
            _current = null;
            _list.Items.Clear();
            _hiddenItems.Clear();
            ClearReader("No message selected.");
        }
        // Cached entries keyed by the old account id or connection are dropped, so the fresh
        // connection starts without them.
        _inboxUidNext.Remove(old.Account.Id);
        _oeNames.Remove(old);
        old.Dispose();
        // The old watcher is stopped, and ApplyWatchers then starts a new one for the account if
        // it still qualifies.
        StopWatcher(old.Account.Id);
        ApplyWatchers();
        // An account that is now POP3 loses its tree node. Otherwise the existing node is pointed
        // at the fresh connection and its folders are refilled.
        if (fresh.Account.Pop3) { node?.Remove(); return; }
        if (node != null) node.Tag = fresh;
        await AddAccountNodeAsync(fresh, select: true);
    }

    /// <summary>
    /// Nothing is copied back from the dialog. After OK the settings are saved, and the connection
    /// is rebuilt so the changes take effect. A null connection or a cancel does nothing.
    /// </summary>
    private async Task AccountPropertiesAsync(MailConnection? conn)
    {
        if (conn == null) return;
        if (conn.Account.IsMicrosoft)
        {
            using var dlg = new MicrosoftAccountDialog(conn.Account);
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
        }
        else
        {
            using var dlg = new AccountDialog(_settings, conn.Account, null);
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
        }
        _settings.Save();
        await ReconnectAsync(conn);
    }

    private async Task RemoveAccountAsync(MailConnection conn)
    {
        var account = conn.Account;
        // The confirm dialog defaults to No. Only Yes goes on to remove the account.
        if (MessageBox.Show(this,
            "Are you sure you want to remove " + account.Name + " (" + account.Email + ") from TalkMail? " +
            "Your mail stays on the server; TalkMail just stops showing it.",
            "Remove Account", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        // The stored password is deleted, and a Microsoft account is also signed out, before the
        // account leaves the settings.
        CredentialStore.Delete(account.PasswordTarget);
        if (account.IsMicrosoft) await MicrosoftAuth.SignOutAsync(account.Email);
        _settings.Accounts.Remove(account);
        // If this was the default account, the default is cleared so it does not point at a
        // removed account.
        if (_settings.DefaultAccountId == account.Id) _settings.DefaultAccountId = "";
        _settings.Save();
        _connections.Remove(conn);
        StopWatcher(account.Id);
        _inboxUidNext.Remove(account.Id);
        if (_current?.Conn == conn)
        {
            _current = null;
            _list.Items.Clear();
            _hiddenItems.Clear();
            ClearReader("No message selected.");
        }
        // The tree node is removed before the connection is disposed.
        AccountNode(conn)?.Remove();
        conn.Dispose();
        ScreenReader.Speak(this, account.IsGmail
            ? "Account removed. You can also delete TalkMail's app password on Google's App passwords page."
            : "Account removed.");
        await Task.CompletedTask;
    }

    /// <summary>
    /// The dialog's callbacks send add, properties and remove requests to the methods above. A
    /// connection is found by reference to the same Account object. Settings are saved after the
    /// dialog closes, however it was closed.
    /// </summary>
    private async Task AccountsAsync()
    {
        using var dlg = new AccountsDialog(_settings)
        {
            AddRequested = async preset => await AddAccountAsync(preset),
            PropertiesRequested = async account =>
            {
                var conn = _connections.FirstOrDefault(c => c.Account == account);
                if (conn != null) await AccountPropertiesAsync(conn);
            },
            RemoveRequested = async account =>
            {
                var conn = _connections.FirstOrDefault(c => c.Account == account);
                if (conn != null) await RemoveAccountAsync(conn);
            },
        };
        dlg.ShowDialog(this);
        _settings.Save();
        await Task.CompletedTask;
    }

    private void OpenOptions()
    {
        // Changes are applied only when the settings dialog returns OK.
        using var dlg = new SettingsDialog(_settings, _connections);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        ApplySettingsChanges();
    }

    /// <summary>Put settings changes into the running app straight away, without restarting.</summary>
    private void ApplySettingsChanges()
    {
        // Timers and watchers come first, then layout and columns. Then every list item, hidden
        // ones included, is redrawn inside BeginUpdate and EndUpdate and re-sorted, and the open
        // message is shown again.
        ApplyHideKey(false);
        ApplyUpdateInterval();
        ApplyCheckTimer();
        ApplyWatchers();
        ApplyLayout();
        ApplyTextSize();
        SetUpColumns();
        RetitleColumns();
        _list.BeginUpdate();
        foreach (ListViewItem item in _list.Items) UpdateItem(item);
        // Hidden items are refreshed as well, so they look right if they are shown again later.
        foreach (ListViewItem item in _hiddenItems) UpdateItem(item);
        SortList();
        _list.EndUpdate();
        if (_shownView != null) ShowMessage(_shownView);
    }

    internal void OpenContacts(bool find = false)
    {
        // When the dialog returns OK with contacts chosen, a new message opens addressed to them,
        // joined with "; ".
        using var dlg = new ContactsDialog(false, find);
        if (dlg.ShowDialog(this) == DialogResult.OK && dlg.WriteTo.Count > 0)
            Compose(null, null, string.Join("; ", dlg.WriteTo.Select(Contacts.Format)), null);
    }

    private void SwitchIdentity()
    {
        var all = Identities.All();
        // The current identity is preselected. If it is not found, IndexOf gives -1 and Math.Max
        // turns that into 0, the first entry.
        int pick = PickDialog.Pick(this, "Switch Identity", "&Identities:",
            all.Select(Identities.Display).ToList(), Math.Max(0, all.IndexOf(Settings.Identity)), "Switch", 440);
        // Cancelling, or picking the identity already in use, does nothing. Any other pick is made
        // current and the app restarts.
        if (pick < 0 || all[pick] == Settings.Identity) return;
        Identities.SetCurrent(all[pick]);
        Restart();
    }

    private void AddIdentity()
    {
        var name = InputDialog.Ask(this, "New Identity", "Type your &name:");
        if (string.IsNullOrWhiteSpace(name)) return;
        // Characters not allowed in file names are removed by splitting on them and joining the
        // pieces, so "Sam/Work" becomes "SamWork". A name left empty gets the same message as a
        // duplicate. Duplicates are compared case-insensitively.
        name = string.Concat(name.Trim().Split(Path.GetInvalidFileNameChars()));
        if (name.Length == 0 || Identities.All().Contains(name, StringComparer.OrdinalIgnoreCase))
        {
            MessageBox.Show(this, "There's already an identity with that name.", "New Identity");
            return;
        }
        Identities.Create(name);
        if (MessageBox.Show(this, "You have added a new identity, " + name + ". Do you want to switch to it now?",
            "Identity Added", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
        {
            Identities.SetCurrent(name);
            Restart();
        }
    }

    private void ManageIdentities()
    {
        using var dlg = new IdentitiesDialog(false);
        dlg.ShowDialog(this);
        // The dialog may name an identity to switch to. Only a different one causes a switch and a
        // restart.
        if (dlg.SwitchTo is { } to && to != Settings.Identity)
        {
            Identities.SetCurrent(to);
            Restart();
        }
    }

    private void ExitAndLogOff()
    {
        Identities.AskAtStart = true;     // back to the "who is using this?" prompt next time
        ExitTalkMail();
    }

    /// <summary>Close the program and start a fresh copy, which reads its settings afresh - how switching
    /// identities takes effect.</summary>
    private void Restart()
    {
        // If any open compose window has changes, the user must confirm. The default answer is No.
        if (OwnedForms.OfType<ComposeForm>().Any(f => f.HasChanges) &&
            MessageBox.Show(this, "You're still writing a message. Switch anyway? The message will be lost.",
            "TalkMail", MessageBoxButtons.YesNo,
            MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        // If the new copy cannot be started, the error is logged and this window stays open
        // instead of exiting.
        try { Process.Start(Application.ExecutablePath, "--restart"); }
        catch (Exception ex) { Log.Error(ex, "Restart"); return; }
        ExitTalkMail();
    }

    /// <summary>
    /// Imports mail files into the folder on screen. A file ending in .eml is loaded as one
    /// message, and any other file is read as an mbox until its end. Messages already parsed from a
    /// file that then fails are kept. The file is still named as not read in full.
    /// </summary>
    private async Task ImportMessagesAsync()
    {
        var f = _current;
        if (f == null)
        {
            MessageBox.Show(this, "First choose the folder to import into.", "Import Messages");
            return;
        }
        using var open = new OpenFileDialog
        {
            Title = "Import Messages",
            Filter = "Mail files (*.eml;*.mbox;*.mbx)|*.eml;*.mbox;*.mbx|All files (*.*)|*.*",
            Multiselect = true
        };
        if (open.ShowDialog(this) != DialogResult.OK) return;
        var messages = new List<MimeMessage>();
        var failed = new List<string>();
        foreach (var file in open.FileNames)
        {
            try
            {
                if (file.EndsWith(".eml", StringComparison.OrdinalIgnoreCase))
                {
                    messages.Add(MimeMessage.Load(file));
                    continue;
                }
                using var stream = File.OpenRead(file);
                var parser = new MimeParser(stream, MimeFormat.Mbox);
                while (!parser.IsEndOfStream) messages.Add(parser.ParseMessage());
            }
            catch (Exception ex) { Log.Error(ex, "ImportMessagesAsync"); failed.Add(Path.GetFileName(file)); }
        }
        // Files that couldn't be read, or only in part, are named after what was done.
        var note = failed.Count > 0 ? " These files couldn't be read in full: " + string.Join(", ", failed) + "." : "";
        if (messages.Count == 0)
        {
            MessageBox.Show(this, "No messages were found in those files." + note, "Import Messages");
            return;
        }
        if (f.IsLocal)
        {
            // Imported messages are stored marked as Seen, both locally and on the server.
            foreach (var m in messages) LocalStore.Save(f.Local!, m, MessageFlags.Seen);
        }
        else
        {
            // Messages are appended to the open IMAP folder one by one inside the connection's
            // RunAsync.
            await f.Conn!.RunAsync(async imap =>
            {
                foreach (var m in messages)
                    await f.Folder!.AppendAsync(m, MessageFlags.Seen);
            });
        }
        // The folder is reloaded before the summary, so the imported messages are already in the
        // list.
        await LoadFolderAsync(f);
        MessageBox.Show(this, Plural(messages.Count, "message") + " imported into " + FolderName(f) + "." + note,
            "Import Messages");
    }
}

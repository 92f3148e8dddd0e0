using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MailKit.Search;
using MimeKit;

namespace TalkMail;

/// <summary>The main window: every account's folders and messages.</summary>
public partial class MainForm : Form
{
    async Task CheckMessageRemindersAsync()
    {
        var now = DateTime.Now;
        // A reminder is due once its time is at or before now, so ones that came while TalkMail
        // was closed fire at the next check.
        var due = _settings.MessageReminders.Where(r => r.Due <= now).ToList();
        if (due.Count == 0) return;
        // Take them out before anyone sees them, so a reminder that has come isn't down for the same message twice.
        foreach (var r in due) _settings.MessageReminders.Remove(r);
        // The reminders are saved as removed before any marking is tried, so one that fails or
        // isn't found is not tried again.
        _settings.Save();
        foreach (var r in due)
        {
            var found = false;
            var where = "";
            string? problem = null;
            try
            {
                if (r.AccountId == "local")
                {
                    where = LocalStore.DisplayName(r.Folder);
                    // File names are compared without regard to case.
                    var item = LocalStore.List(r.Folder).FirstOrDefault(i => i.File.Equals(r.File, StringComparison.OrdinalIgnoreCase));
                    if (item is not null)
                    {
                        // Only Seen is cleared; the message's other flags stay as they were.
                        LocalStore.SetFlags(r.Folder, item.File, item.Flags & ~MessageFlags.Seen);
                        found = true;
                        LocalFolderChangedCountOnly(r.Folder);
                        // It's in the folder on screen, so mark its row there.
                        if (_current?.Local is { } localName && localName.Equals(r.Folder, StringComparison.OrdinalIgnoreCase))
                            MarkShownUnread(row => row.File == r.File);
                    }
                }
                else if (_connections.FirstOrDefault(c => c.Account.Id == r.AccountId) is { } conn && r.MessageId.Length > 0)
                {
                    where = conn.Account.Name;
                    // The Message-ID is the message wherever it's moved to; its position in the folder is not.
                    found = await conn.RunAsync(async imap =>
                    {
                        var f = await imap.GetFolderAsync(r.Folder);
                        await OpenFolder(f);
                        var uids = await f.SearchAsync(SearchQuery.HeaderContains("Message-ID", r.MessageId!));
                        if (uids.Count == 0) return false;
                        // The whole Message-ID match is unmarked, so copies of the same mail in
                        // the folder all come back unread. Silent means the server needn't send
                        // the new flags back.
                        await f.RemoveFlagsAsync(uids, MessageFlags.Seen, true);
                        return true;
                    });
                    // The rows on screen change only when that connection's folder is the one
                    // showing; otherwise only the server changes.
                    if (found && _current is { IsLocal: false } t && t.Conn == conn && t.Folder.FullName == r.Folder)
                        MarkShownUnread(row => (row.Summary.Envelope?.MessageId == r.MessageId));
                    if (found && FoldersOf(conn).FirstOrDefault(x => x.Folder.FullName == r.Folder) is { } nameTag)
                        where = FolderName(nameTag) + ", " + conn.Account.Name;
                }
            }
            catch (Exception ex) { Log.Error(ex, "CheckMessageRemindersAsync"); problem = Friendly(ex); }
            // There is one sound and one spoken line per reminder, whether it was marked, failed
            // or not found.
            Sounds.Play(SoundEvent.Reminder, _settings);
            ScreenReader.Speak(this, found
                ? $"Reminder: the message from {r.From}, {r.Subject}. It's marked unread in {where}."
                : problem is not null
                    ? $"Reminder: the message from {r.From}, {r.Subject}. TalkMail couldn't mark it unread: {problem}"
                    : $"Reminder: the message from {r.From}, {r.Subject}. TalkMail couldn't find it any more; it may have been moved or deleted.");
        }
    }

    /// <summary>Marks the rows that match unread, in the list and among the rows taken out
    /// of it, and tells the folder's status again.</summary>
    void MarkShownUnread(Func<Row, bool> match)
    {
        // The rows taken out of the list are changed too, so they are right when they're shown
        // again.
        foreach (var item in _list.Items.Cast<ListViewItem>().Concat(_hiddenItems))
        {
            var row = (Row)item.Tag!;
            if (!match(row)) continue;
            row.Seen = false;
            UpdateItem(item);
        }
        if (_current is { } t) ShowFolderStatus(t);
    }

    void ShowMessageReminders()
    {
        using var dlg = new MessageRemindersDialog(_settings);
        dlg.ShowDialog(this);
        // The settings are saved however the dialog was closed, so edits and removals made in it
        // are kept.
        _settings.Save();
    }

    /// <summary>How an account reads in lists of folders and found messages: the email
    /// address when the settings ask for it and the account has one; otherwise the name.</summary>
    string AccountLabel(FolderTag t)
    {
        if (t.IsLocal) return "Local Folders";
        var a = t.Conn.Account;
        return _settings.GoToFolderByEmail && !string.IsNullOrWhiteSpace(a.Email) ? a.Email.Trim() : a.Name;
    }

    /// <summary>One line for a found message: read or unread, who, subject, date, and where
    /// it is (its folder too, when asked).</summary>
    Found MakeFound(FolderTag t, IMessageSummary s, string? file, bool withFolder)
    {
        // A message with no flags fetched counts as read, so it never adds to the unread count.
        var seen = s.Flags?.HasFlag(MessageFlags.Seen) ?? true;
        var e = s.Envelope;
        // In a sent folder the recipients matter, so To is shown instead of From.
        var who = IsSentFolder(t) ? MessageText.ShortAddresses(e?.To) : MessageText.ShortAddresses(e?.From);
        var subject = string.IsNullOrWhiteSpace(e?.Subject) ? "(no subject)" : e!.Subject!;
        // Falls back from the server's date to the header date, then to MinValue, so an undated
        // message sorts after every dated one.
        var date = s.InternalDate ?? e?.Date ?? DateTimeOffset.MinValue;
        var where = withFolder ? FolderName(t) + ", " + AccountLabel(t) : AccountLabel(t);
        var text = $"{(seen ? "Read" : "Unread")}, {(who.Length > 0 ? who : "(nobody)")}, {subject}, {MessageText.Date(date)}, {where}";
        return new Found(t, s.UniqueId, file, e?.MessageId, date, seen, text);
    }

    /// <summary>The newest messages of every account's inbox (POP accounts' too, from what's on
    /// this computer) in one list, newest first, so "what's new" needn't be read off a lot of
    /// lists.</summary>
    async Task AllInboxesAsync()
    {
        SetStatus("Getting every Inbox...");
        ScreenReader.Speak(this, "Getting every Inbox.", true);
        var found = new List<Found>();
        var problems = new List<string>();
        // Each account runs at the same time as the others, so the shared found and problems lists
        // are only touched under a lock. POP accounts are read from the local Inbox below instead.
        await Task.WhenAll(_connections.Where(c => !c.Account.Pop3 && c.Account.IncludeInSendReceive).Select(async conn =>
        {
            // An inbox with no folder node counts as not connected, and the other accounts go on.
            if (InboxNode(conn)?.Tag is not FolderTag t) { lock (problems) problems.Add(conn.Account.Name + ": not connected"); return; }
            try
            {
                var msgs = await conn.RunAsync(async imap =>
                {
                    await OpenFolder(t.Folder);   // the latest from the server
                    var total = t.Folder.Count;
                    // Fetches by index, not UID: with 250 messages this asks for indices 150 to
                    // the end (-1); with 40, Math.Max starts at 0 so all are fetched.
                    return total == 0 ? (IList<IMessageSummary>)[] : await t.Folder.FetchAsync(Math.Max(0, total - 100), -1, ListRequest);
                });
                lock (found) found.AddRange(msgs.Select(s => MakeFound(t, s, null, false)));
            }
            catch (Exception ex) { Log.Error(ex, "AllInboxesAsync"); lock (problems) problems.Add(conn.Account.Name + ": " + Friendly(ex)); }
        }));
        // This runs after WhenAll, so no lock is needed. The local Inbox is added only when at
        // least one account is POP.
        if (_connections.Any(c => c.Account.Pop3) && LocalNode("Inbox")?.Tag is FolderTag local)
        {
            // Read off the UI thread.
            var rows = await Task.Run(() => LocalRows("Inbox"));
            found.AddRange(rows.OrderByDescending(RowSorter.Date).Take(100).Select(r => MakeFound(local, r.Summary, r.File, false)));
        }
        found = [.. found.OrderByDescending(f => f.Date)];
        var unread = found.Count(f => !f.Seen);
        SetStatus($"All Inboxes: {found.Count:N0} message(s), {unread:N0} unread" + (problems.Count > 0 ? ". Couldn't get " + string.Join("; ", problems) : ""));
        await ShowFoundAsync("All Inboxes", $"All Inboxes, newest first. {Plural(found.Count, "message")}, {unread} unread" + (problems.Count > 0 ? ". Couldn't get " + string.Join("; ", problems) : "") + ":", found);
    }

    /// <summary>Searches every folder of every IMAP account, and Local Folders, for what the
    /// Find box asks, and lists what it finds, newest first. All Mail is left out, and on
    /// Gmail the starred folder too, since their messages are in other folders as well.</summary>
    async Task FindEverywhereAsync(FindMessageDialog d)
    {
        SetStatus("Searching every folder...");
        ScreenReader.Speak(this, "Searching every folder. This can take a little while.", true);
        var query = d.Query();
        var found = new List<Found>();
        var problems = new List<string>();
        await Task.WhenAll(_connections.Where(c => !c.Account.Pop3).Select(async conn =>
        {
            var folders = FoldersOf(conn);
            if (folders.Count == 0) { lock (problems) problems.Add(conn.Account.Name + ": not connected"); return; }
            foreach (var t in folders)
            {
                if (t.Folder.Attributes.HasFlag(FolderAttributes.All)) continue;
                if (t.Folder.Attributes.HasFlag(FolderAttributes.Flagged) && conn.Account.IsGmail) continue;
                try
                {
                    var msgs = await conn.RunAsync(async imap =>
                    {
                        await OpenFolder(t.Folder);
                        if (t.Folder.Count == 0) return (IList<IMessageSummary>)[];
                        // Keeps at most the last 100 UIDs the search returned, last first.
                        // Together with the cap of 1000 below, this bounds the work across many
                        // folders.
                        var uids = (await t.Folder.SearchAsync(query)).Reverse().Take(100).ToList();
                        return uids.Count == 0 ? (IList<IMessageSummary>)[] : await t.Folder.FetchAsync(uids, ListRequest);
                    });
                    lock (found) found.AddRange(msgs.Select(s => MakeFound(t, s, null, true)));
                }
                catch (Exception ex) when (ex is not (OfflineException or SignInNeededException)) { Log.Info($"Find in {conn.Account.Name} {t.Folder.FullName}: {ex.Message}"); }
                catch (Exception ex) { lock (problems) problems.Add(conn.Account.Name + ": " + Friendly(ex)); return; }
            }
        }));
        // Local Folders are searched on this computer, with the same conditions.
        foreach (var t in LocalFolderTags())
        {
            var rows = await Task.Run(() => LocalRows(t.Local, d.Matches));
            found.AddRange(rows.Select(r => MakeFound(t, r.Summary, r.File, true)));
        }
        // The results are sorted first so the cap of 1000 keeps the newest across all accounts.
        found = [.. found.OrderByDescending(f => f.Date).Take(1000)];
        // Keeps only the part of the description before ". Choose", leaving just the search terms.
        var foundText = Plural(found.Count, "message") + " found in every folder (" + d.Description.Split(". Choose")[0] + ")";
        SetStatus(foundText + (problems.Count > 0 ? ". Couldn't search " + string.Join("; ", problems) : ""));
        await ShowFoundAsync("Find Results", foundText + (problems.Count > 0 ? ". Couldn't search " + string.Join("; ", problems) : "") + ", newest first:", found);
    }

    /// <summary>Lists messages found across folders or accounts, and on Enter opens the
    /// folder the chosen one is in with the message selected.</summary>
    async Task ShowFoundAsync(string title, string label, List<Found> found)
    {
        if (found.Count == 0)
        {
            ScreenReader.Speak(this, title == "All Inboxes" ? "There are no messages in your Inboxes." : "No messages were found.", true);
            return;
        }
        var pick = PickDialog.Pick(this, title, label, found.Select(f => f.Text).ToList(), 0, "&Go to Message", 760);
        // Cancelling puts the focus back on the message list.
        if (pick < 0) { _list.Focus(); return; }
        await GoToMessageAsync(found[pick]);
    }

    async Task GoToMessageAsync(Found f)
    {
        var node = NodeFor(f.Tag);
        if (node is not null) { _rebuildingFolders = true; _tree.SelectedNode = node; _rebuildingFolders = false; }
        _folderTimer.Stop();   // the folder is loaded here, so the timer mustn't load it again
        await LoadFolderAsync(f.Tag, null, null);   // the folder as it's really in, not narrowed to a search
        var rows = _list.Items.Cast<ListViewItem>().ToList();
        var index = rows.FindIndex(x =>
        {
            var r = (Row)x.Tag!;
            // Local messages have no useful UID, so they are matched by their file name; server
            // messages are matched by UID.
            return f.File is null ? r.Uid == f.Uid : r.File == f.File;
        });
        // The same mail can be in a folder under several UIDs, or have been renumbered; the message, not the number, is what a find is for.
        if (index < 0 && f.MessageId is not null) index = rows.FindIndex(x => ((Row)x.Tag!).Summary.Envelope?.MessageId == f.MessageId);
        // Not among the messages loaded: load the folder narrowed to that message.
        if (index < 0 && !f.Tag.IsLocal && _current == f.Tag)
        {
            // Only server folders are narrowed, and only while the chosen folder is still the one
            // loaded, so a folder the user has since left isn't reloaded.
            await LoadFolderAsync(f.Tag, SearchQuery.Uids([f.Uid]), null, "the message you chose. Choose the folder again to see all its messages");
            index = _list.Items.Cast<ListViewItem>().ToList().FindIndex(x => ((Row)x.Tag!).Uid == f.Uid);
        }
        _list.Focus();
        if (index < 0) { ScreenReader.Speak(this, "TalkMail opened " + FolderName(f.Tag) + ", but the message isn't in the list. The current view may hide it, or it's older than the messages shown.", true); return; }
        SelectIndex(index);
    }

    /// <summary>Backs up TalkMail's data folder to one zip: accounts without their passwords,
    /// message rules, Local Folders, address book, calendar, quick replies and settings. Mail
    /// in accounts isn't in it; it stays on the mail servers.</summary>
    async Task BackUpAsync()
    {
        using var save = new SaveFileDialog
        {
            Title = "Back Up TalkMail",
            FileName = $"TalkMail backup {DateTime.Now:yyyy-MM-dd}.zip",
            Filter = "TalkMail backups (*.zip)|*.zip",
            DefaultExt = "zip",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        if (save.ShowDialog(this) != DialogResult.OK) return;
        var path = save.FileName;
        // The trailing backslash makes this a folder test rather than a text prefix test, so a
        // sibling folder whose name merely begins with the same letters can still take the backup.
        // Saving inside the data folder is refused because the zip would be made of that very
        // folder.
        if (Path.GetFullPath(path).StartsWith(Path.GetFullPath(Settings.BaseDir).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(this, "Please save the backup somewhere outside TalkMail's own folder, for example in Documents or on a USB drive.", "Back Up TalkMail");
            return;
        }
        _settings.Save();   // the latest, in the backup itself
        SetStatus("Backing up TalkMail...");
        ScreenReader.Speak(this, "Backing up TalkMail.", true);
        UseWaitCursor = true;
        try
        {
            var n = await Task.Run(() => Backup.Create(path));
            // For example, 5,242,880 bytes is shown as 5.0 MB.
            var size = new FileInfo(path).Length;
            SetStatus($"Backed up {n:N0} files to {path}.");
            MessageBox.Show(this,
                $"TalkMail is backed up: {n:N0} files, {size / 1024.0 / 1024:N1} MB, in\r\n{path}\r\n\r\n" +
                "It has your accounts (without passwords), message rules, Local Folders, address book, calendar, quick replies and settings, for every identity. Mail in your accounts stays on your mail servers.\r\n\r\n" +
                "To put it back, on this or another computer, choose File, Restore TalkMail from a Backup.",
                "Back Up TalkMail", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "BackUpAsync");
            MessageBox.Show(this, "The backup couldn't be made: " + ex.Message, "Back Up TalkMail", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { UseWaitCursor = false; }
    }

    async Task RestoreAsync()
    {
        using var open = new OpenFileDialog
        {
            Title = "Restore TalkMail from a Backup",
            Filter = "TalkMail backups (*.zip)|*.zip",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        if (open.ShowDialog(this) != DialogResult.OK) return;
        if (MessageBox.Show(this,
                "Restoring puts back the accounts, message rules, Local Folders, address book, calendar, quick replies and settings from the backup, in place of what TalkMail has now. What TalkMail has now is kept in a folder next to it, in case you need it.\r\n\r\n" +
                "TalkMail closes and opens again to do this. Restore now?",
                "Restore TalkMail", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        // TalkMail exits after preparing the restore, so open compose windows would be lost. The
        // restore is stopped before anything is changed.
        if (OwnedForms.OfType<ComposeForm>().Any(f => !f.IsDisposed))
        {
            MessageBox.Show(this, "Please send or close the messages you're writing first.", "Restore TalkMail");
            return;
        }
        UseWaitCursor = true;
        // If preparing fails, nothing has been swapped and TalkMail keeps running.
        try { await Task.Run(() => Backup.PrepareRestore(open.FileName)); }
        catch (Exception ex)
        {
            UseWaitCursor = false;
            Log.Error(ex, "RestoreAsync");
            MessageBox.Show(this, "The backup couldn't be restored: " + ex.Message, "Restore TalkMail", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        UseWaitCursor = false;
        ScreenReader.Speak(this, "Restoring. TalkMail will open again in a moment.", true);
        try
        {
            // The application's own path: under Mono the process is mono itself.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Application.ExecutablePath, "--restart") { UseShellExecute = false });
        }
        catch (Exception ex)
        {
            Log.Error(ex, "RestoreAsync");
            MessageBox.Show(this, "Please start TalkMail again to finish restoring.", "Restore TalkMail");
        }
        // TalkMail exits even when the new start failed; the user has been asked to start it by
        // hand.
        ExitTalkMail();
    }
}

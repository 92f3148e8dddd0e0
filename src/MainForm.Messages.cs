using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using MimeKit;
using MailKit;

namespace TalkMail;

public partial class MainForm : Form
{
    /// <summary>Removes the hidden rows now showing, then puts the selection somewhere sensible.</summary>
    private void RemoveFromList(FolderTag t, List<ListViewItem> items, bool focus = true)
    {
        // The position of the first removed row is taken before removing, so the row that moves up
        // into its place gets selected. Clamp covers removal at the end: if the last 2 of 5 rows
        // go, row 2 is selected.
        var at = items.Count > 0 ? _list.Items.IndexOf(items[0]) : 0;
        _list.BeginUpdate();
        foreach (var item in items) { _list.Items.Remove(item); _hiddenItems.Remove(item); }
        _list.EndUpdate();

        ClearReader(_list.Items.Count > 0 ? "" : "There are no items in this view.");
        if (_list.Items.Count > 0)
        {
            var next = _list.Items[Math.Clamp(at, 0, _list.Items.Count - 1)];
            next.Selected = next.Focused = true;
            next.EnsureVisible();
        }
        if (focus) _list.Focus();
        SelectionChanged();
        var node = NodeFor(t);
        int unread = AllRows().Count(r => !r.Seen);
        SetUnread(node, unread, t.Local == "Outbox" ? LocalStore.Count("Outbox") : null);
        ShowFolderStatus(t, -1, false);
    }

    private MailboxAddress? SelectedSender()
    {
        var r = SelectedRow;
        if (r == null) return null;
        // Takes the first From mailbox with an '@', skipping address-less entries; null if there
        // is no envelope or no such mailbox.
        return r.Summary.Envelope?.From.Mailboxes.FirstOrDefault(a => a.Address.Contains('@'));
    }

    /// <summary>Adds the selected message's sender to the Address Book.
    /// An address already in the book is left alone.</summary>
    internal void AddSenderToContacts()
    {
        var from = SelectedSender();
        if (from == null) { ScreenReader.Speak(this, "Choose a message first.", force: true); return; }
        var who = string.IsNullOrWhiteSpace(from.Name) ? from.Address : from.Name;
        if (Contacts.Contains(from.Address))
            ScreenReader.Speak(this, $"{who} is already in your Address Book.", force: true);
        else
        {
            Contacts.Add(from.Name ?? "", from.Address);
            ScreenReader.Speak(this, $"{who} added to the Address Book.", force: true);
        }
    }

    /// <summary>Blocked Senders: block the selected message's sender and, if you ask, clear
    /// their messages from this folder.</summary>
    private async Task BlockSenderAsync()
    {
        var from = SelectedSender();
        if (from == null) { ScreenReader.Speak(this, "Choose a message first.", force: true); return; }
        // Checked without regard to case, so one address isn't listed twice in different case.
        if (!_settings.BlockedSenders.Contains(from.Address, StringComparer.OrdinalIgnoreCase))
            _settings.BlockedSenders.Add(from.Address);
        _settings.Save();
        var others = _list.Items.Cast<ListViewItem>().Where(i => i.Tag is Row r
            && r.Summary.Envelope?.From.Mailboxes.Any(m => string.Equals(m.Address, from.Address, StringComparison.OrdinalIgnoreCase)) == true).ToList();
        var answer = MessageBox.Show(this,
            $"{from.Address} has been added to your blocked senders list. Do you want to remove all messages from this sender from the current folder ({others.Count})?",
            "Block Sender", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (answer != DialogResult.Yes) return;
        // Selection is replaced with exactly this sender's rows, so DeleteAsync works on them
        // alone. Saying No keeps the block in place.
        foreach (ListViewItem item in _list.Items) item.Selected = others.Contains(item);
        await DeleteAsync();
    }

    /// <summary>Similar Messages: opens the rule editor with From already set to the selected
    /// sender, so their mail can be filed into another folder.</summary>
    private async Task FileSimilarMessagesAsync()
    {
        var from = SelectedSender();
        if (from == null || _current is not { } current)
        { ScreenReader.Speak(this, "Choose a message with a sender first.", force: true); return; }
        // The folder the mail is in now isn't offered as a destination.
        var folders = FolderChoices().Where(f => f.Code != FolderCode(current)).ToList();
        var rule = new MailRule { Name = "File mail from " + from.Name, FromContains = from.Address };
        if (string.IsNullOrWhiteSpace(from.Name))
            rule.Name = "File mail from " + from.Address;
        using var editor = new RuleEditor(rule, folders, _settings.Accounts, true);
        if (editor.ShowDialog(this) != DialogResult.OK) return;
        _settings.Rules.Add(editor.Rule);
        _settings.Save();
        ScreenReader.Speak(this, "Filing rule saved. It will run on new Inbox mail. Use Message Rules, Apply Now to file existing mail.", force: true);
    }

    /// <summary>Create Rule from Message. The sender is filled in: From: "contains" their
    /// address is the clearest thing to say "from this person".</summary>
    private async Task CreateRuleFromMessageAsync()
    {
        var from = SelectedSender();
        // With no sender selected the rule still opens, with From left empty. With 3 rules
        // already, it is named "New Mail Rule #4".
        var rule = new MailRule
        {
            Name = $"New Mail Rule #{_settings.Rules.Count + 1}",
            FromContains = from?.Address ?? "",
        };
        await MessageRulesAsync(rule);
    }

    // ---- Find Message ------------------------------------------------------------

    /// <summary>Find Message: search one folder, or every account at once; results load in
    /// place, the same way a folder does.</summary>
    private async Task FindMessageAsync()
    {
        var folders = AllFolders();
        if (folders.Count == 0) return;
        // Choice 0 is "everywhere", so folder i sits at choice i + 1. With no current folder the
        // dialog opens on everywhere; if the current folder isn't in the list, FindIndex gives -1
        // and the dialog opens on the first folder.
        int start = _current == null ? 0
            : Math.Max(0, folders.FindIndex(f => ReferenceEquals(f.Folder, _current))) + 1;
        var choices = new List<string> { EverywhereChoice };
        choices.AddRange(folders.Select(f => f.Label));
        using var finder = new FindMessageDialog(choices, start);
        if (finder.ShowDialog(this) != DialogResult.OK) return;

        if (finder.FolderIndex <= 0)
        { await FindEverywhereAsync(finder); return; }

        // The - 1 undoes the offset of the "everywhere" choice.
        var (tag, _) = folders[finder.FolderIndex - 1];
        var node = NodeFor(tag);
        // The tree is moved to the searched folder with _rebuildingFolders raised around the
        // change; the call below loads the results.
        if (node != null) { _rebuildingFolders = true; _tree.SelectedNode = node; _rebuildingFolders = false; }
        await LoadFolderAsync(tag, finder.Query(), finder.Matches, finder.Description);
        _list.Focus();
    }

    private void FindText(bool again)
    {
        if (!_readerHasMessage) { ScreenReader.Speak(this, "Open a message first.", force: true); return; }
        // A web-page preview holds its text inside a web browser, where this TextBox
        // search can neither move the focus there nor stop at the matching text.
        if (_settings.PreviewAsWebPage && PreviewFocused)
        { ScreenReader.Speak(this, "In the web page preview, use your screen reader's own Find command.", force: true); return; }
        // Find Again still asks when nothing has been searched yet.
        if (!again || _lastFindText.Length == 0)
        {
            var text = InputDialog.Ask(this, "Find", "Fi&nd what:", _lastFindText);
            // Cancelling or entering nothing keeps the previous search text.
            if (string.IsNullOrEmpty(text)) return;
            _lastFindText = text;
        }

        if (!TextFinder.FindNext(_reader, _lastFindText))
        { ScreenReader.Speak(this, $"{_lastFindText} was not found.", force: true); return; }

        FocusReaderAtSelection();
    }

    private void FocusReaderAtSelection()
    {
        // The selection is read before focusing and applied again after, so the match is what is
        // selected when the reader has focus.
        int at = _reader.SelectionStart, len = _reader.SelectionLength;
        _reader.Focus();
        _reader.Select(at, len);
        _reader.ScrollToCaret();
    }

    // ---- Printing, saving and properties ------------------------------------------

    /// <summary>Prints the selected messages, each with its details.</summary>
    internal async Task PrintAsync()
    {
        var items = SelectedItems();
        if (_current == null || items.Count == 0)
        {
            ScreenReader.Speak(this, "Choose a message first.", force: true);
            return;
        }
        var pages = new List<string>();
        foreach (var r in items.Select(i => (Row)i.Tag!))
            if (await GetFullAsync(r) is { } full)
                pages.Add(MessageText.ForReading(MessageView.From(full), true, false));
        if (pages.Count > 0) Printing.Print(this, WindowTitle((Row)items[0].Tag!), pages);
    }

    /// <summary>File -> Save As: write the open message out as a .eml (the same kind of
    /// file File -> Open reads back) or as plain text.</summary>
    internal async Task SaveAsAsync()
    {
        var row = SelectedRow;
        if (row == null) { ScreenReader.Speak(this, "Choose a message first.", force: true); return; }
        var message = await GetFullAsync(row);
        if (message == null) return;

        // Characters a file name can't hold are dropped: "Re: plans?" becomes "Re plans".
        var name = string.Concat(WindowTitle(row).Split(Path.GetInvalidFileNameChars())).Trim();
        using var dialog = new SaveFileDialog
        {
            Title = "Save Message As",
            FileName = name.Length > 0 ? name : "message",
            Filter = "Mail (*.eml)|*.eml|Text Files (*.txt)|*.txt",
            DefaultExt = "eml",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // Text is written when the text filter is chosen or the name ends in .txt; anything
            // else is written as MIME.
            if (dialog.FilterIndex == 2 || dialog.FileName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                File.WriteAllText(dialog.FileName, MessageText.ForReading(MessageView.From(message), true, false));
            else
                message.WriteTo(dialog.FileName);
            ScreenReader.Speak(this, "Saved.", force: true);
        }
        catch (Exception ex) { MessageBox.Show(this, "Couldn't save it: " + ex.Message, "TalkMail"); }
    }

    /// <summary>Properties for a message: its details and the full, unabbreviated header
    /// information. From the folder tree, the folder's or account's properties instead.</summary>
    internal async Task PropertiesAsync()
    {
        // The folder tree, or no message selected: show the folder or the account.
        if (_tree.Focused || SelectedRow == null)
        {
            var tag = _tree.SelectedNode?.Tag;
            if (tag is FolderTag sel)
            {
                // Counts for a server folder come only from rows already loaded, so they appear
                // only for the folder now open.
                var rows = ReferenceEquals(sel, _current) ? AllRows().ToList() : null;
                var text = $"Folder: {FolderName(sel)}\r\nIn: {(sel.IsLocal ? "Local Folders" : sel.Conn.Account.Name)}\r\n"
                    + (sel.IsLocal
                        ? $"Messages: {LocalStore.Count(sel.Local!)}\r\nUnread: {LocalStore.Unread(sel.Local!)}\r\nStored in: {LocalStore.DirOf(sel.Local!)}"
                        : rows == null
                            ? "Name on the server: " + sel.Folder.FullName
                            : $"Messages shown: {rows.Count}\r\nUnread: {rows.Count(r => !r.Seen)}\r\nName on the server: {sel.Folder.FullName}");
                PropertiesDialog.Show(this, FolderName(sel) + " Properties", text, "");
            } else if (tag is MailConnection conn)
                await AccountPropertiesAsync(conn);
            return;
        }
        var row = SelectedRow!;
        var message = await GetFullAsync(row);
        if (message == null) return;
        var e = row.Summary.Envelope;
        // Received uses the server's internal date, or the Date header when there is none.
        var general = $"Subject: {message.Subject}\r\nFrom: {message.From}\r\nTo: {message.To}\r\n"
            + (message.Cc.Count > 0 ? $"Cc: {message.Cc}\r\n" : "")
            + $"Sent: {message.Date.LocalDateTime:F}\r\nReceived: {(row.Summary.InternalDate ?? message.Date).LocalDateTime:F}\r\nSize: {SizeText(row.Summary.Size)}\r\n"
            + "Attachments: "
            + (MessageText.AttachmentsOf(message).Any() ? string.Join(", ", MessageText.AttachmentsOf(message).Select(MessageText.AttachmentName)) : "none")
            + "\r\n"
            + $"Priority: {(row.Priority > 0 ? "High" : row.Priority < 0 ? "Low" : "Normal")}\r\nStatus: {string.Join(", ", StatusWords(row))}\r\n"
            + "Folder: " + (_current != null ? FolderName(_current) : "");
        // The raw headers go in a box of their own below the general details.
        var headers = string.Join("\r\n", message.Headers.Select(h => $"{h.Field}: {h.Value}"));
        PropertiesDialog.Show(this, (string.IsNullOrWhiteSpace(e?.Subject) ? "(no subject)" : e.Subject) + " Properties", general, headers);
    }

    private void StartScheduleTimer()
    {
        // A message scheduled for later names its own time, so the queue is rebuilt
        // from the Outbox at startup.
        foreach (var item in LocalStore.List("Outbox"))
            try
            {
                using var queued = LocalStore.Load("Outbox", item.File);
                // A message with no send time is not scheduled. The flag records whether it
                // carried the undo header.
                if (SendAtOf(queued) is { } due)
                    _scheduled[item.File] = (due, queued.Headers.Contains(UndoHeader));
            }
            catch (Exception ex) { Log.Error(ex, "StartScheduleTimer"); }
        _scheduleTimer.Tick += async (_, _) => await ScheduleTickAsync();
        _scheduleTimer.Start();
    }

    /// <summary>The time a queued message names for itself, if it does.</summary>
    private static DateTime? SendAtOf(MimeMessage m)
    {
        var header = m.Headers[SendAtHeader];
        // An empty or unparsable header means the message is not scheduled. RoundtripKind keeps
        // the UTC kind from the "o" format, so ToLocalTime converts it correctly.
        return !string.IsNullOrEmpty(header)
            && DateTime.TryParse(header, null, System.Globalization.DateTimeStyles.RoundtripKind, out var when)
                ? when.ToLocalTime() : null;
    }

    private static void RemoveTalkMailHeaders(MimeMessage m)
    {
        m.Headers.Remove(LocalStore.AccountHeader);
        m.Headers.Remove(SendAtHeader);
        m.Headers.Remove(UndoHeader);
    }

    private async Task ScheduleTickAsync()
    {
        // Timer ticks keep arriving while the previous run is still awaiting; this flag makes them
        // skip until that run ends. It is reset in finally, even after an error.
        if (_scheduleBusy) return;
        _scheduleBusy = true;
        try
        {
            await SendDueAsync(undoOnly: false);
            await CheckMessageRemindersAsync();
        }
        catch (Exception ex) { Log.Error(ex, "ScheduleTickAsync"); }
        finally { _scheduleBusy = false; }
    }

    /// <summary>Puts a composed message in the Outbox to go out at a later time. With undo,
    /// it's the message Undo Send can bring back until then.</summary>
    internal void QueueSend(MailConnection conn, MimeMessage message, DateTime when, bool undo)
    {
        message.Headers[LocalStore.AccountHeader] = conn.Account.Id;
        // Stored as UTC in round-trip form, so SendAtOf reads back the same moment whatever the
        // time zone.
        message.Headers[SendAtHeader] = when.ToUniversalTime().ToString("o");
        // The undo header is removed when undo is off, so a message queued again without undo is
        // not treated as undoable.
        if (undo) message.Headers[UndoHeader] = "1"; else message.Headers.Remove(UndoHeader);
        var file = LocalStore.Save("Outbox", message, MessageFlags.Seen);
        _scheduled[file] = (when, undo);
        // Only the most recent undoable message can be brought back.
        if (undo) _undoFile = file;
        OutboxChanged();
    }

    /// <summary>Sends everything in the Outbox whose time has come - or, with undoOnly, only
    /// what's in its short grace period, for the instant before TalkMail closes.</summary>
    private async Task SendDueAsync(bool undoOnly)
    {
        var now = DateTime.Now;
        // With undoOnly every undoable message is taken whatever its time; otherwise only those
        // whose time has passed. ToList takes a snapshot because the loop removes entries from
        // _scheduled.
        var due = _scheduled.Where(kv => undoOnly ? kv.Value.Undo : kv.Value.When <= now).ToList();
        // Offline, nothing is sent and every entry stays scheduled.
        if (due.Count == 0 || _settings.WorkOffline) return;
        // The same gate is taken by UndoSendAsync, so one message can't be sent and brought back
        // at once.
        await _outboxGate.WaitAsync();
        try
        {
            foreach (var (file, info) in due)
            {
                // The entry leaves the schedule before the attempt, so after a failure the timer
                // doesn't retry it.
                _scheduled.Remove(file);
                // A file that is already gone was brought back or deleted; it is skipped.
                if (!File.Exists(Path.Combine(LocalStore.DirOf("Outbox"), file))) continue;
                MimeMessage m;
                try { m = LocalStore.Load("Outbox", file); }
                catch (Exception ex) { Log.Error(ex, "SendDueAsync"); continue; }
                var id = m.Headers[LocalStore.AccountHeader];
                var conn = _connections.FirstOrDefault(c => c.Account.Id == id) ?? DefaultSendingAccount();
                if (conn == null) continue;      // its account is gone: leave it in the outbox
                var subject = string.IsNullOrWhiteSpace(m.Subject) ? "(no subject)" : m.Subject;
                // These headers are for TalkMail's own use and are removed so they don't go out to
                // recipients.
                RemoveTalkMailHeaders(m);
                try
                {
                    await conn.SendAsync(m, default, true);
                    LocalStore.Delete("Outbox", file);
                    if (_undoFile == file) _undoFile = null;
                    Sounds.Play(SoundEvent.MessageSent, _settings);
                    ScreenReader.Speak(this, info.Undo ? "Message sent." : $"Scheduled message sent: {subject}.", force: false);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "SendDueAsync");
                    if (_undoFile == file) _undoFile = null;
                    // Put it back in the Outbox, with the account it's to go from.
                    try
                    {
                        // The account header was stripped before sending, so it is written back
                        // with the account actually tried. The send-time and undo headers are not
                        // restored, so on the next start this message is no longer scheduled.
                        m.Headers[LocalStore.AccountHeader] = conn.Account.Id;
                        m.WriteTo(Path.Combine(LocalStore.DirOf("Outbox"), file));
                    }
                    catch (Exception writeError) { Log.Error(writeError, "SendDueAsync"); }
                    Sounds.Play(SoundEvent.MailError, _settings);
                    ScreenReader.Speak(this, $"The message {subject} wasn't sent: {Friendly(ex)} It's in the Outbox, and will be sent the next time you send and receive.", force: false);
                }
            }
        }
        finally { _outboxGate.Release(); OutboxChanged(); }
    }

    /// <summary>Cancels the message that's in its grace period and puts it back to be edited.</summary>
    private async Task UndoSendAsync()
    {
        var file = _undoFile;
        if (file == null)
        {
            ScreenReader.Speak(this, _settings.UndoSendSeconds > 0
                ? "There's no message to bring back. Undo Send works for a few seconds after you send a message."
                : "Undo Send is turned off. Turn it on in Tools, Options, Send.", force: true);
            return;
        }
        MimeMessage? queued = null;
        await _outboxGate.WaitAsync();
        try
        {
            // The gate has to be taken first; if the file is no longer there, SendDueAsync has
            // already sent it.
            _scheduled.Remove(file);
            if (File.Exists(Path.Combine(LocalStore.DirOf("Outbox"), file)))
            { queued = LocalStore.Load("Outbox", file); LocalStore.Delete("Outbox", file); }
        }
        finally { _outboxGate.Release(); }
        _undoFile = null;
        OutboxChanged();
        if (queued == null) { ScreenReader.Speak(this, "Too late: the message has already been sent.", force: true); return; }
        // The account header stays, but the send-time and undo marks are removed from the draft.
        queued.Headers.Remove(SendAtHeader);
        queued.Headers.Remove(UndoHeader);
        _lastCompose = DateTime.MinValue;     // this was the user's decision, not a double-press
        Compose("draft", queued, null, null);
        ScreenReader.Speak(this, "Sending stopped. Your message is open again.", force: true);
    }

    // ---- Closing: don't lose a message still waiting to go ---------------------------

    private bool HasPendingUndo => _scheduled.Values.Any(v => v.Undo);

    private bool SendPendingBeforeClosing(FormClosingEventArgs e)
    {
        // Closing goes ahead unchanged when a send-before-exit is already under way (the Close or
        // ExitTalkMail at the end of this method comes back through here), when no undoable
        // message waits, when offline, or when Windows is shutting down or Task Manager is ending
        // the process, since there is no time to wait then.
        bool ready = _sendingBeforeExit || !HasPendingUndo || _settings.WorkOffline
                     || e.CloseReason is CloseReason.WindowsShutDown or CloseReason.TaskManagerClosing;
        if (ready) return false;
        // This close is cancelled and the send is posted with BeginInvoke, so it runs after the
        // closing handler has returned; true tells the caller the close was put off.
        e.Cancel = true;
        _sendingBeforeExit = true;
        // _exiting is read now, so the later call exits or closes as was asked at the moment of
        // closing.
        bool exiting = _exiting;
        SetStatus("Sending your message before closing...");
        BeginInvoke(new Action(async () =>
        {
            try { await SendDueAsync(undoOnly: true); }
            catch (Exception ex) { Log.Error(ex, "SendPendingBeforeClosing"); }
            // This runs even when sending failed, because the error is only logged; an unsent
            // message stays in the Outbox.
            if (exiting) ExitTalkMail(); else Close();
        }));
        return true;
    }

    // ---- Reminders on messages, not just meetings ------------------------------------

    // Reminders on messages are kept in the settings, one entry per message.
    private Task RemindMeAsync()
    {
        if (_current is not { } t || SelectedRow is not { } row)
        { ScreenReader.Speak(this, "Choose a message first.", force: true); return Task.CompletedTask; }
        // A server message is found again by its Message ID; a local one by its file name.
        if (!t.IsLocal && string.IsNullOrWhiteSpace(row.Summary.Envelope?.MessageId))
        {
            ScreenReader.Speak(this, "TalkMail can't set a reminder for this message, because it has no message ID to find it by. Flag it instead.", force: true);
            return Task.CompletedTask;
        }
        var due = WhenDialog.Ask(this, "Remind Me About This Message", "&Remind Me", true);
        if (due == null) { _list.Focus(); return Task.CompletedTask; }

        // Unlike SelectedSender, this takes the first From mailbox whatever its address.
        var from = row.Summary.Envelope?.From.Mailboxes.FirstOrDefault();
        _settings.MessageReminders.Add(new MessageReminder
        {
            AccountId = t.AccountId,
            Folder = t.IsLocal ? t.Local! : t.Folder.FullName,
            File = row.File ?? "",                    // a LocalStore message's own name
            MessageId = row.Summary.Envelope?.MessageId ?? "",
            Subject = string.IsNullOrWhiteSpace(row.Summary.Envelope?.Subject) ? "(no subject)" : row.Summary.Envelope!.Subject,
            From = string.IsNullOrWhiteSpace(from?.Name) ? from?.Address ?? "" : from!.Name,
            Due = due.Value,
        });
        _settings.Save();
        _list.Focus();
        ScreenReader.Speak(this, $"TalkMail will remind you about this message {WhenDialog.Describe(due.Value)}.", force: true);
        return Task.CompletedTask;
    }

}

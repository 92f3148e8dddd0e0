using System.Diagnostics;
using System.Text.RegularExpressions;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using MimeKit;

namespace TalkMail;

/// <summary>
/// The main window. Folders on the left, messages above and the message below them on the right. Moving up and down the
/// message list previews each message in turn.
/// </summary>
public partial class MainForm : Form
{
    private record FolderTag(MailConnection Conn, IMailFolder Folder);

    private partial class Row
    {
        public IMessageSummary Summary { get; }
        public UniqueId Uid => Summary.UniqueId;
        public bool Seen { get; set; }
    }

    // What the list fetches for each message: enough to show its row, never the body. A folder shows its newest messages first
    // and fetches older ones in batches.
    private static readonly MessageSummaryItems ListItems =
        MessageSummaryItems.Envelope | MessageSummaryItems.Flags | MessageSummaryItems.InternalDate |
        MessageSummaryItems.Size | MessageSummaryItems.UniqueId |
        MessageSummaryItems.BodyStructure;

    private const uint WholeMessageLimit = 150 * 1024;
    private const int FirstBatch = 40;
    private const int LaterBatch = 150;

    private readonly Settings _settings;
    private readonly List<MailConnection> _connections = [];

    // The UIDNEXT each INBOX had when we last looked at it, so the check can tell what's new.
    private readonly Dictionary<string, uint> _inboxUidNext = [];
    private readonly Dictionary<string, InboxWatcher> _watchers = [];

    //~Controls
    private readonly TreeView _tree;
    private readonly ListView _list;
    private readonly TextBox _reader;
    private bool _readerHasMessage;   // What's in the reader is a real message, not a folder summary or a notice.
    private readonly ToolStripStatusLabel _status;
    private readonly ColumnHeader _whoColumn;
    private readonly System.Windows.Forms.Timer _folderTimer = new() { Interval = 200 }, _previewTimer = new() { Interval = 120 }, _checkTimer = new();

    // Bodies kept in memory, so going back over old mail doesn't mean asking the server again. The readable text is kept for
    // each message; the whole message only when one was actually fetched whole.
    private readonly Dictionary<string, MessageView> _textCache = [];
    private readonly Dictionary<string, MimeMessage> _fullCache = [];
    private readonly Queue<string> _cacheOrder = [];
    private const int CacheLimit = 300;

    //~State
    private FolderTag? _current;
    private CancellationTokenSource? _folderCancel, _previewCancel, _prefetchCancel;
    private UniqueId? _shownUid;
    private bool _checking, _checkAgain;
    private Font? _boldFont;
    private DateTime _lastCompose = DateTime.MinValue;

    public MainForm()
    {
        _settings = Settings.Load();

        Text = "TalkMail";
        Size = new Size(1150, 780);
        StartPosition = FormStartPosition.CenterScreen;
        Font = SystemFonts.MessageBoxFont ?? Font;
        KeyPreview = true;

        _tree = new TreeView { HideSelection = false, Dock = DockStyle.Fill, ShowRootLines = true };
        _list = new ListView { View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = true, Dock = DockStyle.Fill, HeaderStyle = ColumnHeaderStyle.None };
        _list.ListViewItemSorter = new RowSorter(_settings, () => _current != null && IsSentFolder(_current.Folder));
        _reader = new TextBox { Multiline = true, ReadOnly = true, WordWrap = true, ScrollBars = ScrollBars.Vertical, HideSelection = false, BackColor = SystemColors.Window, Dock = DockStyle.Fill };
        _tree.AccessibleName = "Folders";
        _list.AccessibleName = "Messages";
        _reader.AccessibleName = "Message";
        _status = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };

        // Bold marks what's unread.
        _boldFont = new Font(_list.Font, FontStyle.Bold);

        _whoColumn = new ColumnHeader { Text = "From", Width = 220 };
        SetUpColumns();

        var right = new SplitContainer { Orientation = Orientation.Horizontal, Dock = DockStyle.Fill, TabStop = false };
        right.Panel1.Controls.Add(_list);
        right.Panel2.Controls.Add(_reader);

        var outer = new SplitContainer { Orientation = Orientation.Vertical, Dock = DockStyle.Fill, TabStop = false };
        outer.Panel1.Controls.Add(_tree);
        outer.Panel2.Controls.Add(right);
        Load += (_, _) => { outer.SplitterDistance = 260; right.SplitterDistance = Math.Max(150, right.Height * 45 / 100); };

        var statusStrip = new StatusStrip();
        statusStrip.Items.Add(_status);
        _status.Text = "Ready";

        var menu = BuildMenu();

        Controls.Add(outer);
        Controls.Add(statusStrip);
        Controls.Add(menu);
        MainMenuStrip = menu;

        _list.ContextMenuStrip = BuildMessageContextMenu();

        // Restarting the timer on every selection means a folder loads only once the arrow keys
        // stop for 200 milliseconds, not for every folder passed over.
        _tree.AfterSelect += (_, _) => { _folderTimer.Stop(); _folderTimer.Start(); };
        _tree.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; _list.Focus(); } };
        _folderTimer.Tick += async (_, _) => { _folderTimer.Stop(); await OpenSelectedFolderAsync(); };

        // Only selection changes the user makes in the list start a preview. Changes made by code
        // while the list doesn't have focus are left out.
        _list.SelectedIndexChanged += (_, _) => { if (_list.Focused) SelectionChanged(); };
        // Coming back to the list refreshes the reader only when it shows something other than the selected message.
        _list.Enter += (_, _) => { if (_list.SelectedItems.Count > 0 && _list.SelectedItems[0].Tag is Row r && r.Uid != _shownUid) SelectionChanged(); };
        _list.KeyDown += async (_, e) =>
        {
            // The preview timer is stopped so that its pending tick doesn't run SelectionSettled
            // again on top of Enter.
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; _previewTimer.Stop(); if (await EnsureShownAsync()) FocusReader(); }
            else if (e.KeyCode == Keys.A && e.Control) { e.SuppressKeyPress = true; foreach (ListViewItem i in _list.Items) i.Selected = true; }
        };
        // A selection that stays still for 120 milliseconds is what marks it read, in WhenSelected
        // mode, and starts prefetching.
        _previewTimer.Tick += (_, _) => { _previewTimer.Stop(); SelectionSettled(); };

        _checkTimer.Tick += async (_, _) => await CheckMailAsync();
    }

    private MenuStrip BuildMenu()
    {
        var menu = new MenuStrip();

        // A plain action made into a command for Bind, which shows any exception instead of letting it escape the click.
        ToolStripMenuItem Sync(string text, Keys keys, Action action)
            => Bind(text, keys, () => { action(); return Task.CompletedTask; });

        var file = new ToolStripMenuItem("&File");
        file.DropDownItems.AddRange([
            Sync("&New message", Keys.Control | Keys.N, () => Compose(null, null)),
            Bind("&Check for new mail", Keys.F5, () => CheckMailAsync(manual: true)),
            new ToolStripSeparator(),
            Sync("C&ontacts...", Keys.Control | Keys.Shift | Keys.B, OpenContacts),
            Sync("&Settings...", Keys.None, OpenSettings),
            new ToolStripSeparator(),
            Sync("E&xit", Keys.None, Close),
        ]);

        var message = new ToolStripMenuItem("&Message");
        message.DropDownItems.AddRange([
            Bind("&Reply", Keys.Control | Keys.R, () => ReplyAsync("reply")),
            Bind("Reply &all", Keys.Control | Keys.Shift | Keys.R, () => ReplyAsync("replyall")),
            Bind("&Forward", Keys.Control | Keys.F, () => ReplyAsync("forward")),
            new ToolStripSeparator(),
            Bind("A&ttachments...", Keys.Control | Keys.S, ShowAttachmentsAsync),
            new ToolStripSeparator(),
            Bind("Mark as r&ead", Keys.Control | Keys.Q, () => MarkAsync(true)),
            Bind("Mark as &unread", Keys.Control | Keys.U, () => MarkAsync(false)),
            Bind("&Delete", Keys.Delete, DeleteAsync),
            new ToolStripSeparator(),
            Bind("Re&load this folder", Keys.Control | Keys.F5, () => _current is null ? Task.CompletedTask : LoadFolderAsync(_current)),
        ]);

        var view = new ToolStripMenuItem("&View");
        view.DropDownItems.AddRange([
            Sync("Sort by &date", Keys.Control | Keys.D1, () => SortList(SortBy.Date)),
            Sync("Sort by who it's &from", Keys.Control | Keys.D2, () => SortList(SortBy.Sender)),
            Sync("Sort by &subject", Keys.Control | Keys.D3, () => SortList(SortBy.Subject)),
            Sync("Sort with &unread first", Keys.Control | Keys.D4, () => SortList(SortBy.Unread)),
            new ToolStripSeparator(),
            Sync("&Reverse the order", Keys.Control | Keys.D0, () => SortList(_settings.SortBy, reverse: true)),
        ]);

        var accounts = new ToolStripMenuItem("&Accounts");
        accounts.DropDownItems.AddRange([
            Bind("Add a &Gmail account (app password)...", Keys.None, () => AddImapAccountAsync(Account.ForGmail())),
            Bind("Add an &iCloud account (app-specific password)...", Keys.None, () => AddImapAccountAsync(Account.ForICloud())),
            Bind("Add an &other email account...", Keys.None, () => AddImapAccountAsync(null)),
            new ToolStripSeparator(),
            Bind("Account &properties (names, servers, password)...", Keys.None, () => AccountPropertiesAsync()),
            Bind("&Remove account...", Keys.None, RemoveAccountAsync),
        ]);

        var help = new ToolStripMenuItem("&Help");
        help.DropDownItems.AddRange([
            Sync("&Keyboard keys", Keys.F1, ShowKeys),
            Sync("&About TalkMail", Keys.None, () => MessageBox.Show(this,
                "TalkMail " + Application.ProductVersion + "\r\n" +
                "An email program for screen reader users.\r\n" +
                "Copyright 2026 Jamie Rowan.",
                "About TalkMail")),
        ]);

        menu.Items.AddRange([file, message, view, accounts, help]);
        return menu;
    }

    // A menu command whose exceptions are shown to the user rather than thrown out of the click event.
    private ToolStripMenuItem Bind(string text, Keys keys, Func<Task> action, string? keysText = null)
    {
        var item = new ToolStripMenuItem(text);
        if (keys != Keys.None) item.ShortcutKeys = keys;
        if (keysText is not null) item.ShortcutKeyDisplayString = keysText;
        item.Click += async (_, _) => { try { await action(); } catch (Exception ex) { ShowError(ex); } };
        return item;
    }


    private void SortList(SortBy by, bool reverse = false)
    {
        // Choosing the current key again, or choosing reverse, flips the direction. A new key
        // starts ascending, except date, which starts newest first.
        if (reverse || by == _settings.SortBy) _settings.SortDescending = !_settings.SortDescending;
        else { _settings.SortBy = by; _settings.SortDescending = by == SortBy.Date; }
        _settings.Save();

        // Keep the selected message in view after the rows move.
        _list.Sort();
        if (_list.SelectedItems.Count > 0) _list.SelectedItems[0].EnsureVisible();

        var arrow = _settings.SortDescending;
        ScreenReader.Speak(this, _settings.SortBy switch
        {
            SortBy.Sender => arrow ? "Sorted by who it's from, Z to A." : "Sorted by who it's from, A to Z.",
            SortBy.Subject => arrow ? "Sorted by subject, Z to A." : "Sorted by subject, A to Z.",
            SortBy.Unread => arrow ? "Sorted with read messages first." : "Sorted with unread messages first.",
            _ => arrow ? "Sorted by date, newest first." : "Sorted by date, oldest first.",
        }, interrupt: true);
    }

    private void ShowKeys()
    {
        MessageBox.Show(this,
            "F6 and Shift+F6: move between folders, messages and message text.\r\n" +
            "Enter on a folder: go to its messages. Enter on a message: read it. Escape in the message text: back to the list.\r\n" +
            "Enter on a line with a web link in the message text: open the link. Applications key on a message: more choices, such as adding the sender to contacts.\r\n" +
            "F5: check for new mail. Ctrl+F5: reload this folder.\r\n" +
            "Ctrl+N: new message. Ctrl+R: reply. Ctrl+Shift+R: reply all. Ctrl+F: forward.\r\n" +
            "Ctrl+S: attachments. Ctrl+Q: mark as read. Ctrl+U: mark as unread. Delete: delete.\r\n" +
            "Sorting: Ctrl+1 by date, Ctrl+2 by who it's from, Ctrl+3 by subject, Ctrl+4 unread first. Ctrl+0, or pressing the same one again, reverses the order.\r\n" +
            "In a new message: Ctrl+Enter or Alt+S sends. Escape closes.",
            "Keyboard keys");
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // F6 and Shift+F6 move between the folders, the messages and the message text.
        if (keyData == Keys.F6 || keyData == (Keys.F6 | Keys.Shift))
        {
            Control[] zones = [_tree, _list, _reader];
            int at = Array.FindIndex(zones, p => p.ContainsFocus), dir = keyData.HasFlag(Keys.Shift) ? -1 : 1;
            // With focus outside the three areas, F6 goes to the folders. Adding the length before
            // taking the remainder wraps Shift+F6 from the folders round to the reader.
            Control next = zones[((at < 0 ? 0 : at + dir) + zones.Length) % zones.Length];
            // The reader always starts again at the top.
            if (next == _reader) FocusReader(); else next.Focus();
            return true;
        }
        // Escape in the reader goes back to the list.
        if (_reader.Focused && keyData == Keys.Escape) { _list.Focus(); return true; }
        // Enter in the reader opens a link on the current line; the reader is read-only, so Enter does nothing else there.
        if (_reader.Focused && keyData == Keys.Enter) { OpenLinkOnLine(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);

        Sounds.Register();
        ClearReader("No message selected.");

        foreach (var account in _settings.Accounts) _connections.Add(new MailConnection(account, _settings));
        ApplyCheckTimer();

        if (_connections.Count == 0)
        {
            await WelcomeAsync();
            return;
        }

        ApplyWatchers();
        // Every account's folders are fetched in parallel, and the first inbox is selected only
        // after all of them are done.
        await Task.WhenAll(_connections.Select(c => AddAccountNodeAsync(c, select: false)).ToList());
        SelectFirstInbox();
        await CheckMailAsync();
    }

    // Every place that replaces the reader's text wants the caret back at the top and the text scrolled from there.
    private void SetReaderText(string text)
    {
        _reader.Text = text;
        _reader.Select(0, 0);
        _reader.ScrollToCaret();
    }

    private void ShowMessage(MessageView v)
    {
        _shownView = v;
        _readerHasMessage = true;
        SetReaderText(MessageText.ForReading(v, _settings.ShowRecipients, _settings.HideQuoteMarks));
    }

    private void ClearReader(string text)
    {
        _shownView = null;
        _readerHasMessage = false;
        _shownUid = null;
        SetReaderText(text);
    }

    // The message in the reader, kept so it can be shown again when the reading options change.
    private MessageView? _shownView;

    private void SelectionChanged()
    {
        var row = SelectedRow;
        // Moving back onto the message already shown keeps the text and the caret where they are.
        if (row is not null && row.Uid == _shownUid && _readerHasMessage) return;

        // Until the message itself is shown, the reader says who it's from.
        if (SelectedRow is { } r) { var env = r.Summary.Envelope; var who = env?.From.Mailboxes.FirstOrDefault(); ClearReader(MessageText.FromLine(who?.Name ?? "", who?.Address ?? "")); }
        else ClearReader(_list.Items.Count > 0 ? "No message selected." : "This folder is empty.");

        _previewTimer.Stop();
        _previewTimer.Start();
    }

    private void SelectionSettled()
    {
        if (_current is not { } t || _list.SelectedItems.Count == 0) return;
        var item = _list.SelectedItems[0];
        // WhenSelected marks a message read after the 120-millisecond pause. Other modes wait for
        // Enter in EnsureShownAsync.
        if (_settings.MarkRead == MarkReadMode.WhenSelected) MarkRead(((Row)item.Tag!).Uid);
        PrefetchAroundAsync(t, _list.Items.IndexOf(item));
    }

    // Focus goes to the start of the message.
    private void FocusReader()
    {
        _reader.Focus();
        _reader.Select(0, 0);
        _reader.ScrollToCaret();
    }

    // Enter on a line of the message opens the link on the line the caret is on.
    private void OpenLinkOnLine()
    {
        string text = _reader.Text;
        int at = Math.Min(_reader.SelectionStart, text.Length);
        // Finds the start and end of the caret's line. A caret at the very end is clamped to the
        // text length, so the searches stay in range.
        int start = at == 0 ? 0 : text.LastIndexOf('\n', at - 1) + 1;
        int end = text.IndexOf('\r', at);
        if (end < 0) end = text.Length;
        string line = text[start..end];

        var link = MessageText.LinkAt(line, at - start);
        if (link is null) { ScreenReader.Speak(this, "There's no web link on this line.", interrupt: true); return; }
        OpenLink(link);
    }

    // Saves the sender of the selected message as a contact.
    private void AddSenderToContacts()
    {
        var who = SelectedRow?.Summary.Envelope?.From.Mailboxes.FirstOrDefault();
        // A sender with no '@' is treated as no sender at all.
        if (who is null || !who.Address.Contains('@')) { ScreenReader.Speak(this, "Choose a message first.", interrupt: true); return; }
        var name = string.IsNullOrWhiteSpace(who.Name) ? who.Address : who.Name;
        if (Contacts.Contains(who.Address)) { ScreenReader.Speak(this, $"{name} is already in your contacts.", interrupt: true); return; }
        Contacts.Add(who.Name ?? "", who.Address);
        ScreenReader.Speak(this, $"{name} added to contacts.", interrupt: true);
    }

    private void OpenLink(string uri)
    {
        // An email address in a message opens a new message to it.
        if (uri.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
        {
            var address = Uri.UnescapeDataString(uri[7..].Split('?')[0]);
            Compose(null, null, to: address);
            return;
        }

        if (!uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            ScreenReader.Speak(this, "TalkMail only opens web links and email links.", interrupt: true);
            return;
        }
        ScreenReader.Speak(this, "Opening link in your browser.", interrupt: true);
        try
        {
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
            Log.Info("Opened a link in the browser");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "OpenLink");
            // If the browser can't be started directly, Explorer is asked to open the link instead.
            try
            {
                // Quotes inside the link are escaped as %22, so they can't end the argument early.
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + uri.Replace("\"", "%22") + "\"") { UseShellExecute = false });
                Log.Info("Opened a link through Explorer");
            }
            catch (Exception ex2)
            {
                Log.Error(ex2, "OpenLink");
                MessageBox.Show(this, "TalkMail couldn't open your web browser: " + ex2.Message, "TalkMail",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }

    private void OpenContacts()
    {
        using var dialog = new ContactsDialog(false);
        // A new message opens addressed to whichever contacts were chosen.
        if (dialog.ShowDialog(this) == DialogResult.OK && dialog.WriteTo.Count > 0)
            Compose(null, null, to: string.Join("; ", dialog.WriteTo.Select(Contacts.Format)));
    }

    // ----------------------------------------------------------------------------------------------------------------
    // Accounts, settings, checking for mail.

    private async Task WelcomeAsync()
    {
        var gmail = new TaskDialogCommandLinkButton("Add a &Gmail account", "Your Gmail address and an app password from Google. TalkMail shows you how to make one.");
        var icloud = new TaskDialogCommandLinkButton("Add an &iCloud account", "Your iCloud email address and an app-specific password from Apple.");
        var other = new TaskDialogCommandLinkButton("Add an &other email account", "For example jamie@rowanmail.example, with its server name and password.");
        var page = new TaskDialogPage
        {
            Caption = "TalkMail",
            Heading = "Welcome to TalkMail",
            Text = "Add your first email account. You can add more later from the Accounts menu.",
            Buttons = { gmail, icloud, other, TaskDialogButton.Cancel },
        };
        var choice = TaskDialog.ShowDialog(this, page);
        if (choice == gmail) await AddImapAccountAsync(Account.ForGmail());
        else if (choice == icloud) await AddImapAccountAsync(Account.ForICloud());
        else if (choice == other) await AddImapAccountAsync(null);
    }

    // Keeps one watcher running per account while push mail is switched on, and none otherwise.
    private void ApplyWatchers()
    {
        // Copied to a list first, because StopWatcher removes entries from the dictionary being
        // enumerated.
        foreach (var id in _watchers.Keys.ToList())
            if (!_settings.PushMail || !_connections.Any(c => c.Account.Id == id)) StopWatcher(id);

        if (!_settings.PushMail) return;
        foreach (var conn in _connections)
        {
            if (_watchers.ContainsKey(conn.Account.Id)) continue;
            // InboxWatcher is given a callback that reaches the UI thread only through
            // BeginInvoke.
            var watcher = new InboxWatcher(conn.Account, _settings, () =>
            {
                // Runs on the watcher's own thread. The check has to go through the UI thread, which owns every mail connection.
                try { BeginInvoke(new Action(async () => await CheckMailAsync())); } catch (Exception) { }
            });
            _watchers[conn.Account.Id] = watcher;
            watcher.Start();
        }
    }

    private void StopWatcher(string accountId)
    {
        if (_watchers.Remove(accountId, out var w)) w.Dispose();
    }

    // One timer, kept to the newest setting.
    private void ApplyCheckTimer()
    {
        _checkTimer.Stop();
        if (_settings.CheckMinutes > 0)
        {
            // CheckMinutes is in minutes and the timer takes milliseconds, so 5 becomes 300,000.
            // Zero or less leaves the timer stopped.
            _checkTimer.Interval = _settings.CheckMinutes * 60 * 1000;
            _checkTimer.Start();
        }
    }

    private void OpenSettings()
    {
        using var dialog = new SettingsDialog(_settings, _connections);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        ApplyCheckTimer();
        ApplyWatchers();
        SetUpColumns();
        _list.BeginUpdate();
        // A row rebuilds its sub-items for the new column layout and reading options.
        foreach (ListViewItem item in _list.Items) UpdateItem(item);   // picks up the new reading options above
        _list.Sort();                                                  // and puts the rows back in order
        _list.EndUpdate();
        if (_list.SelectedItems.Count > 0) _list.SelectedItems[0].EnsureVisible();
        // The message is shown again with the new options. Because this goes through
        // SetReaderText, the caret goes back to the top.
        if (_shownView is not null) ShowMessage(_shownView);
    }

    // Whether a folder's messages are ones you sent, so the list shows who you wrote to rather than who wrote.
    private static bool IsSentFolder(IMailFolder f) =>
        f.Attributes.HasFlag(FolderAttributes.Sent) || f.Attributes.HasFlag(FolderAttributes.Drafts) ||
        f.Name.Equals("Sent", StringComparison.OrdinalIgnoreCase) || f.Name.StartsWith("Sent ", StringComparison.OrdinalIgnoreCase) ||
        f.Name.Equals("Drafts", StringComparison.OrdinalIgnoreCase);


    private void SelectFirstInbox()
    {
        foreach (TreeNode top in _tree.Nodes)
        {
            if (top.Nodes.Count == 0) continue;
            _tree.SelectedNode = top.Nodes[0];
            _tree.Focus();
            return;
        }
        if (_tree.Nodes.Count > 0) _tree.SelectedNode = _tree.Nodes[0];
        _tree.Focus();
    }


    private async Task LoadFolderAsync(FolderTag t)
    {
        // Superseding an older load must cancel it, otherwise two loads race to fill the same list.
        _folderCancel?.Cancel();
        _previewCancel?.Cancel();
        _folderCancel = new CancellationTokenSource();
        var cancel = _folderCancel.Token;

        _current = t;
        _list.Items.Clear();
        ClearReader("No message selected.");

        var name = MessageText.FolderName(t.Folder);
        Text = $"{name} - {t.Conn.Account.Name} - TalkMail";
        _whoColumn.Text = IsSentFolder(t.Folder) ? "To" : "From";
        SetStatus($"Opening {name}...");

        bool sent = IsSentFolder(t.Folder);
        try
        {
            // Summaries only, no message bodies, and only the newest batch.
            var (count, batch) = await t.Conn.RunAsync(async imap =>
            {
            }, cancel);

            // A load can be replaced by another without its token being cancelled in time, so both
            // the token and the current folder are checked after every await.
            if (cancel.IsCancellationRequested || _current != t) return;

            var lowest = Math.Max(0, count - FirstBatch);
            AppendRows(batch, sent);

            ShowFolderStatus(t, name, count, loading: lowest > 0);

            // The older messages follow, 150 at a time, added below. The folder is readable before this has finished.
            var bottom = Math.Max(0, count - _settings.MessagesPerFolder);
            for (var to = lowest - 1; to >= bottom; )
            {
                // Each batch ends just below the previous one. With the example above: 810 to 959,
                // then 660 to 809, then 510 to 659, then 500 to 509.
                var from = Math.Max(bottom, to - LaterBatch + 1);
                var older = await t.Conn.RunAsync(imap => t.Folder.FetchAsync(from, to,
                    new FetchRequest(ListItems)), cancel);
                if (cancel.IsCancellationRequested || _current != t) return;
                AppendRows(older, sent);
                to = from - 1;
            }
            ShowFolderStatus(t, name, count, loading: false);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            if (_current != t) return;
            Log.Error(ex, "LoadFolderAsync");
            SetStatus($"Couldn't open {name}: {Friendly(ex)}");
            ShowError(ex, t.Conn);
        }
    }


    private void ShowFolderStatus(FolderTag t, string name, int count, bool loading)
    {
        // The unread count covers only the rows loaded so far, not the whole folder.
        var unread = _list.Items.Cast<ListViewItem>().Count(i => !((Row)i.Tag!).Seen);
        SetUnread(NodeFor(t), unread);
        SetStatus($"{name}: {Plural(_list.Items.Count, "message")}, {unread} unread" +
            (loading ? ". Getting older messages..." : count > _list.Items.Count ? $". Showing the newest {_list.Items.Count} of {count}." : "."));
    }


    // sentFolder is passed in when adding a batch of rows: doing it once instead of for every one of them.
    private ListViewItem MakeItem(Row row, bool sentFolder)
    {
        var item = new ListViewItem { Tag = row };
        UpdateItem(item, sentFolder);
        return item;
    }

    /* A row has as many sub-items as there are columns: filled up to four for separate columns, trimmed back to one for the
    single column. */
    private void UpdateItem(ListViewItem item, bool? sentFolder = null)
    {
        var row = (Row)item.Tag!;
        var summary = row.Summary;

        var states = new List<string>();
        if (!row.Seen) states.Add("Unread"); else if (_settings.SayRead) states.Add("Read");
        if ((summary.Flags ?? 0).HasFlag(MessageFlags.Flagged)) states.Add("Flagged");
        if ((summary.Flags ?? 0).HasFlag(MessageFlags.Answered)) states.Add("Replied");
        // Body is filled only when the fetch included the body structure. Without it, the
        // attachments can't be known.
        if (summary.Body is not null && summary.Attachments.Any()) states.Add("Attachment");

        var isSent = sentFolder ?? (_current is not null && IsSentFolder(_current.Folder));
        var who = isSent ? MessageText.ShortAddresses(summary.Envelope?.To) : MessageText.ShortAddresses(summary.Envelope?.From);

        var subject = string.IsNullOrWhiteSpace(summary.Envelope?.Subject) ? "(no subject)" : summary.Envelope!.Subject;
        var date = MessageText.Date(summary.Envelope?.Date ?? summary.InternalDate ?? DateTimeOffset.MinValue);

        if (_settings.ShowColumnNames)
        {
            while (item.SubItems.Count < 4) item.SubItems.Add("");
            item.Text = string.Join(", ", states);
            item.SubItems[1].Text = who;
            item.SubItems[2].Text = subject;
            item.SubItems[3].Text = date;
        }
        else
        {
            // Every part of the row in one phrase.
            while (item.SubItems.Count > 1) item.SubItems.RemoveAt(item.SubItems.Count - 1);
            var parts = new List<string>(states) { who.Length > 0 ? who : "(nobody)", subject };
            if (_settings.SayDate) parts.Add(date);
            item.Text = string.Join(", ", parts);
        }

        // _boldFont is built from the list's font when the window is created, so it doesn't change
        // if the list's font changes later.
        item.Font = row.Seen ? _list.Font : _boldFont;
    }

    private Row? SelectedRow => _list.SelectedItems.Count > 0 ? (Row)_list.SelectedItems[0].Tag! : null;

    /// <summary>
    /// Account id, folder full name and uid together, because a uid is unique only within one
    /// folder of one account.
    /// </summary>
    private static string CacheKey(FolderTag t, UniqueId uid) => $"{t.Conn.Account.Id}|{t.Folder.FullName}|{uid.Id}";

    // A first-in, first-out cache over both kinds of body at once, bounded rather than growing for as long as the program is open.
    private void Remember(string key, MessageView text, MimeMessage? full)
    {
        // The key is queued only the first time it is seen, so a refresh keeps its original place
        // in the eviction order instead of adding a duplicate.
        if (!_textCache.ContainsKey(key)) _cacheOrder.Enqueue(key);
        _textCache[key] = text;
        if (full is not null) _fullCache[key] = full;
        // Eviction removes the oldest key from both caches together, so at most 300 keys are held
        // across both.
        while (_cacheOrder.Count > CacheLimit && _cacheOrder.TryDequeue(out var old)) { _textCache.Remove(old); _fullCache.Remove(old); }
    }

    // A readable version of a message. A small message is fetched whole; a large one only its text or HTML part.
    // The whole MimeMessage is returned too when one was fetched.
    private static async Task<(MessageView text, MimeMessage? full)> FetchTextAsync(IMailFolder folder, IMessageSummary s)
    {
        // A message with no body structure, or of 150 KiB or less, is fetched whole and kept for
        // replies and attachments. A larger one fetches only its HTML part, or its text part when
        // there is no HTML, and full stays null, so GetFullAsync has to fetch it again later.
        if (s.Body is null || (s.Size ?? 0) <= WholeMessageLimit)
        {
            var msg = await folder.GetMessageAsync(s.UniqueId);
            return (MessageView.From(msg), msg);
        }

        var body = s.HtmlBody ?? s.TextBody;
        // A part that doesn't come back as a TextPart leaves part null, and the view is built from
        // the summary alone.
        var part = body is null ? null : await folder.GetBodyPartAsync(s.UniqueId, body) as TextPart;
        return (MessageView.From(s, part), null);
    }

    private async Task<bool> EnsureShownAsync()
    {
        var item = _list.SelectedItems.Count > 0 ? _list.SelectedItems[0] : null;
        if (item is null || _current is not { } t) return false;

        var row = (Row)item.Tag!;
        var markRead = _settings.MarkRead != MarkReadMode.Never;

        // The message is already in the reader. Only the read state may need changing, without
        // fetching anything.
        if (row.Uid == _shownUid && _readerHasMessage)
        {
            if (markRead) MarkRead(row.Uid);
            return true;
        }

        // Fetching ahead stops while this message is fetched.
        _prefetchCancel?.Cancel();

        var key = CacheKey(t, row.Uid);
        if (!_textCache.TryGetValue(key, out var text))
        {
            _previewCancel?.Cancel();
            _previewCancel = new CancellationTokenSource();
            var cancel = _previewCancel.Token;

            try
            {
                var (fetched, full) = await t.Conn.RunAsync(async imap =>
                {
                    await OpenFolder(t.Folder);
                    return await FetchTextAsync(t.Folder, row.Summary);
                }, cancel);
                Remember(key, fetched, full);
                text = fetched;
            }
            catch (OperationCanceledException) { return false; }
            catch (Exception ex)
            {
                Log.Error(ex, "EnsureShownAsync");
                SetStatus("Couldn't load the message: " + Friendly(ex));
                return false;
            }

            // The user may have selected something else while waiting for the network; don't overwrite it with this one.
            if (cancel.IsCancellationRequested || _current != t || SelectedRow != row) return false;
        }

        ShowMessage(text);
        // _shownUid is set after ShowMessage because ShowMessage doesn't touch it, while
        // ClearReader resets it.
        _shownUid = row.Uid;

        if (markRead) MarkRead(row.Uid);
        PrefetchAroundAsync(t, _list.Items.IndexOf(item));
        return true;
    }

    private void MarkRead(UniqueId uid)
    {
        if (_current is not { } t) return;
        var item = _list.Items.Cast<ListViewItem>().FirstOrDefault(i => ((Row)i.Tag!).Uid == uid);
        // A row that is already read, or that is no longer in the list, sends nothing to the
        // server.
        if (item is null || ((Row)item.Tag!).Seen) return;   // Already read: no reason to open the folder and send a flag at all.

        ((Row)item.Tag!).Seen = true;
        UpdateItem(item);
        SetUnread(NodeFor(t), _list.Items.Cast<ListViewItem>().Count(i => !((Row)i.Tag!).Seen));

        // The row shows as read at once; the server is told in the background, and a failure is only logged.
        t.Conn.RunAsync(async imap =>
        {
            await OpenFolder(t.Folder);
            await t.Folder.AddFlagsAsync(uid, MessageFlags.Seen, silent: true);
        }).ContinueWith(task => Log.Error(task.Exception, "MarkRead"), TaskContinuationOptions.OnlyOnFaulted);
    }

    // Warms the preview cache for a few messages around the selection, so moving on to them is instant.
    private async Task PrefetchAroundAsync(FolderTag t, int index)
    {
        _prefetchCancel?.Cancel();
        _prefetchCancel = new CancellationTokenSource();
        var cancel = _prefetchCancel.Token;

        // The selected message first, then the next two, then the one before, then one further on,
        // since moving down the list is the likeliest next step.
        var offsets = new[] { index, index + 1, index + 2, index - 1, index + 3 };
        foreach (var i in offsets)
        {
            // Each step checks again for cancellation, a folder change and the index still being
            // in range, because the list can change while a fetch is awaited.
            if (cancel.IsCancellationRequested || _current != t || i < 0 || i >= _list.Items.Count) continue;
            var row = (Row)_list.Items[i].Tag!;
            var key = CacheKey(t, row.Uid);
            if (_textCache.ContainsKey(key)) continue;

            try
            {
                var (fetched, full) = await t.Conn.RunAsync(async imap =>
                {
                    await OpenFolder(t.Folder);
                    return await FetchTextAsync(t.Folder, row.Summary);
                }, cancel);
                Remember(key, fetched, full);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { Log.Error(ex, "PrefetchAroundAsync"); break; }
        }
    }

    private async Task<MimeMessage?> GetFullAsync()
    {
        if (_current is not { } t || SelectedRow is not { } row) return null;

        var key = CacheKey(t, row.Uid);
        if (_fullCache.TryGetValue(key, out var cached)) return cached;

        try
        {
            SetStatus("Getting the whole message...");
            var message = await t.Conn.RunAsync(async imap =>
            {
                await OpenFolder(t.Folder);
                return await t.Folder.GetMessageAsync(row.Uid);
            });
            // Text already cached for this message is kept, so the reader and the cache don't
            // switch to a differently built view.
            Remember(key, _textCache.GetValueOrDefault(key) ?? MessageView.From(message), message);
            SetStatus("Ready");
            return message;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "GetFullAsync");
            SetStatus("Couldn't get the message: " + Friendly(ex));
            return null;
        }
    }

    private async Task ShowAttachmentsAsync()
    {
        var m = await GetFullAsync();
        if (m is null) return;

        var parts = MessageText.AttachmentsOf(m).Select((e, i) => (MessageText.AttachmentName(e, i), e)).ToList();
        if (parts.Count == 0) { ScreenReader.Speak(this, "This message has no attachments.", interrupt: true); return; }

        using var dialog = new AttachmentsDialog(parts);
        dialog.ShowDialog(this);
    }

    // A second request within 700 milliseconds is ignored, so a repeated key press doesn't open two windows.
    private void Compose(string? kind, MimeMessage? original, string? to = null)
    {
        // DateTime.Now is wall-clock time, so a clock change can shorten or lengthen this
        // 700-millisecond window.
        if (DateTime.Now - _lastCompose < TimeSpan.FromMilliseconds(700)) return;
        _lastCompose = DateTime.Now;

        if (_connections.Count == 0) { MessageBox.Show(this, "Please add an email account first, from the Accounts menu.", "TalkMail"); return; }

        // A reply or forward goes out from the account of the folder being read. A new message uses the default account,
        // falling back to the account you're looking at.
        var conn = kind is not null && _current is not null ? _current.Conn
            : _connections.FirstOrDefault(c => c.Account.Id == _settings.DefaultAccountId) ?? _current?.Conn ?? SelectedConnection!;

        var window = new ComposeForm(_settings, _connections, conn);
        if (kind is not null && original is not null) window.Prepare(kind, original);
        else if (to is not null) window.SetTo(to);

        window.Show(this);
        window.Activate();
    }

    private async Task ReplyAsync(string kind)
    {
        var m = await GetFullAsync();
        if (m is null) { ScreenReader.Speak(this, "Choose a message first.", interrupt: true); return; }
        Compose(kind, m);
    }

    // ----------------------------------------------------------------------------------------------------------------
    // The rest of it.

    private List<ListViewItem> SelectedItems() => _list.SelectedItems.Cast<ListViewItem>().ToList();

    private async Task MarkAsync(bool read)
    {
        if (_current is not { } t) return;
        var items = SelectedItems();
        if (items.Count == 0) return;
        var uids = items.Select(i => ((Row)i.Tag!).Uid).ToList();

        await t.Conn.RunAsync(async imap =>
        {
            await OpenFolder(t.Folder);
            if (read) await t.Folder.AddFlagsAsync(uids, MessageFlags.Seen, silent: true);
            else await t.Folder.RemoveFlagsAsync(uids, MessageFlags.Seen, silent: true);
        });

        foreach (var i in items) { ((Row)i.Tag!).Seen = read; UpdateItem(i); }
        SetUnread(NodeFor(t), _list.Items.Cast<ListViewItem>().Count(i => !((Row)i.Tag!).Seen));
        ScreenReader.Speak(this, read ? "Marked as read." : "Marked as unread.", interrupt: true);
    }

    // Delete moves messages to Trash; in Trash itself, or with no Trash to move to, it removes them for good, after asking.
    private async Task DeleteAsync()
    {
        if (_current is not { } t) return;
        var items = SelectedItems();
        // A Delete key press while the folder tree has focus must not delete the messages still
        // selected in the list.
        if (items.Count == 0 || (!_list.ContainsFocus && !_reader.Focused)) return;   // Folder list selections are not messages.
        var uids = items.Select(i => ((Row)i.Tag!).Uid).ToList();

        var inTrash = t.Folder.Attributes.HasFlag(FolderAttributes.Trash)
                      || t.Folder.Name.Equals("Trash", StringComparison.OrdinalIgnoreCase)
                      || t.Folder.Name.Equals("Deleted Items", StringComparison.OrdinalIgnoreCase);
        // No is the default button, so pressing Enter by accident doesn't delete for good.
        bool Sure() => MessageBox.Show(this, "Delete " + Plural(items.Count, "message") + " for good? This can't be undone.",
                "TalkMail", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        if (inTrash && !Sure()) return;

        // Taken before the rows are removed, so the message that moves up into this position is
        // selected next.
        var index = _list.Items.IndexOf(items[0]);

        var movedToTrash = await t.Conn.RunAsync<bool?>(async imap =>
        {
            await OpenFolder(t.Folder);

            // The special-use flag is tried first, then the common names. Inside Trash, the lookup
            // is skipped and the messages are removed for good.
            var trash = inTrash ? null : await MailConnection.FindSpecialFolderAsync(imap, SpecialFolder.Trash,
                ["Trash", "Deleted Items", "Deleted Messages", "INBOX.Trash", "[Gmail]/Trash"], CancellationToken.None);

            // If the Trash folder found is the folder being read, the messages are removed for
            // good rather than moved onto themselves.
            if (trash is not null && trash.FullName != t.Folder.FullName)
            {
                await t.Folder.MoveToAsync(uids, trash);
                return true;
            }
            if (!inTrash && !Sure()) return null;

            // UID EXPUNGE only where the server supports UIDPLUS; otherwise a plain EXPUNGE.
            await t.Folder.AddFlagsAsync(uids, MessageFlags.Deleted, silent: true);
            // With UIDPLUS, only the selected uids are expunged. A plain EXPUNGE also removes
            // every other message in the folder already marked \Deleted.
            if (imap.Capabilities.HasFlag(ImapCapabilities.UidPlus)) await t.Folder.ExpungeAsync(uids);
            else await t.Folder.ExpungeAsync();
            return false;
        });
        if (movedToTrash == null) return;

        _list.BeginUpdate();
        foreach (var i in items) _list.Items.Remove(i);
        _list.EndUpdate();
        ClearReader(_list.Items.Count > 0 ? "" : "This folder is empty.");

        // The next message is selected and focused, so the screen reader follows it.
        if (_list.Items.Count > 0)
        {
            var next = _list.Items[Math.Min(index, _list.Items.Count - 1)];
            next.Selected = true;
            next.Focused = true;
            next.EnsureVisible();
        }
        _list.Focus();
        SelectionChanged();

        SetUnread(NodeFor(t), _list.Items.Cast<ListViewItem>().Count(i => !((Row)i.Tag!).Seen));
        ScreenReader.Speak(this, (items.Count == 1 ? "Message" : Plural(items.Count, "message")) + (movedToTrash == true ? " moved to Trash." : " deleted."), interrupt: true);
    }

    // ----------------------------------------------------------------------------------------------------------------
    // Checking for mail.

    private async Task CheckMailAsync(bool manual = false)
    {
        if (_connections.Count == 0) return;
        // Only one check runs at a time. A request that arrives during a check sets _checkAgain,
        // and one more check runs after this one, however many requests came in.
        if (_checking) { _checkAgain = true; return; }     // A push alert during a check is not lost: it checks again straight after
        _checking = true;

        // Automatic checks play their sounds only when that's switched on; a check you asked for yourself always does.
        var sounds = manual || _settings.CheckSoundsOnAutomatic;

        try
        {
            if (sounds) Sounds.Play(SoundEvent.CheckStarted, _settings);
            if (manual) { SetStatus("Checking for new mail..."); ScreenReader.Speak(this, "Checking for new mail.", interrupt: true); }

            // Unread mail already waiting is reported on the first check of each account.
            var news = new List<string>();
            var startup = new List<string>();
            var problems = new List<string>();
            var total = 0;

            // Accounts are checked in parallel. The lambdas continue on the UI thread, so adding
            // to news, startup and problems and adding to total never run at the same time. A
            // failure in one account is caught inside its own lambda and doesn't stop the others.
            await Task.WhenAll(_connections.ToList().Select(async conn =>
            {
                try
                {
                    var (first, delivered, unseen) = await CheckInboxAsync(conn);
                    SetUnread(InboxNode(conn), unseen);
                    if (first && unseen > 0) startup.Add($"{unseen} unread in {conn.Account.Name}");
                    if (delivered > 0)
                    {
                        // The sum over all accounts decides whether there is one new-mail sound
                        // and announcement.
                        total += delivered;
                        news.Add($"{delivered} in {conn.Account.Name}");
                        // Only fetch the new messages when they're the folder actually on screen.
                        if (_current is { } t && t.Conn == conn && t.Folder.FullName.Equals("INBOX", StringComparison.OrdinalIgnoreCase))
                            await AddNewMessagesAsync(t);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "CheckMailAsync");
                    problems.Add($"{conn.Account.Name}: {Friendly(ex)}");
                }
            }));

            if (total > 0)
            {
                // One sound and one announcement, whichever accounts the mail is spread across.
                Sounds.Play(SoundEvent.NewMail, _settings);
                var message = "New mail: " + string.Join(", ", news) + ".";
                SetStatus(message);
                // New arrivals are spoken when you asked for the check or when SpeakNewMail is on.
                // The startup unread report below is spoken only when SpeakNewMail is on.
                if (_settings.SpeakNewMail || manual) ScreenReader.Speak(this, message, interrupt: false);
            }
            else if (startup.Count > 0)
            {
                Sounds.Play(SoundEvent.NewMail, _settings);
                var message = string.Join(", ", startup) + ".";
                SetStatus(message);
                if (_settings.SpeakNewMail) ScreenReader.Speak(this, message, interrupt: false);
            }
            else
            {
                // The finished sound and the "No new mail" status are held back when any account
                // failed, so a failure isn't reported as a quiet success.
                if (sounds && problems.Count == 0) Sounds.Play(SoundEvent.CheckFinished, _settings);
                if (problems.Count == 0) SetStatus($"No new mail. Checked at {DateTime.Now:t}.");
                if (manual && problems.Count == 0) ScreenReader.Speak(this, "No new mail.", interrupt: true);
            }

            if (problems.Count > 0)
            {
                SetStatus("Couldn't check " + string.Join("; ", problems));
                if (manual) { Sounds.Play(SoundEvent.MailError, _settings); ScreenReader.Speak(this, "Couldn't check " + string.Join("; ", problems), interrupt: false); }
            }
        }
        finally
        {
            // Cleared in finally so that a failure part way through can't block every later check.
            _checking = false;
        }

        // The repeat check runs outside the try, after _checking is cleared, so it isn't turned
        // back as a duplicate.
        if (_checkAgain) { _checkAgain = false; await CheckMailAsync(); }
    }

    // UIDNEXT is the number the folder gives its next arrival, so a higher one than recorded means new messages arrived.
    //
    // The first time round there is nothing to compare with, so nothing is reported as new; only the unread count is returned.
    private async Task<(bool first, int delivered, int unseen)> CheckInboxAsync(MailConnection conn)
    {
        var (next, unseen) = await conn.RunAsync(async imap =>
        {
            var inbox = imap.Inbox;
            if (inbox.IsOpen)
            {
                // STATUS isn't used on the open folder: NOOP refreshes what the server knows, and the unread messages are
                // searched for instead.
                await imap.NoOpAsync();
                var unseenResult = await inbox.SearchAsync(SearchQuery.NotSeen);
                var nextResult = inbox.UidNext;
                var next = nextResult.HasValue ? nextResult.Value.Id : 0;
                // The newest message's uid, plus one, is the least UIDNEXT can be.
                if (inbox.Count > 0)
                {
                    // Fetches only the uid of the last message by index, which is the newest.
                    var top = await inbox.FetchAsync(inbox.Count - 1, inbox.Count - 1, new FetchRequest(MessageSummaryItems.UniqueId));
                    // A UIDNEXT missing from the open folder counts as 0 above, so the newest uid
                    // plus one is its floor. For example, a newest uid of 812 gives at least 813.
                    if (top.Count > 0) next = Math.Max(next, top[0].UniqueId.Id + 1);
                }
                return (next, unseenResult.Count);
            }

            // STATUS on a folder that isn't open gives UIDNEXT and the unread count in one round
            // trip without selecting the folder.
            await inbox.StatusAsync(StatusItems.UidNext | StatusItems.Unread);
            var uidNext = inbox.UidNext;
            return (uidNext.HasValue ? uidNext.Value.Id : 0, inbox.Unread);
        });

        var key = conn.Account.Id;
        // The first check of an account only records UIDNEXT and reports nothing as delivered.
        // Removing the entry, as reconnecting and removing an account do, makes the next check a
        // first check again.
        if (!_inboxUidNext.TryGetValue(key, out var before)) { _inboxUidNext[key] = next; return (true, 0, unseen); }

        // The stored value never goes down, so a lower UIDNEXT reported once doesn't make the same
        // arrivals count as new a second time.
        _inboxUidNext[key] = Math.Max(before, next);
        // UIDNEXT minus the recorded value counts the uids handed out since the last check. For
        // example, recorded 500 and now 503 gives 3. A lower value than recorded gives 0 rather
        // than a negative count.
        return (false, next > before ? (int)(next - before) : 0, unseen);
    }

    private async Task AddNewMessagesAsync(FolderTag t)
    {
        // An empty list gives 0, so every message in the folder counts as newer than it.
        var highest = _list.Items.Cast<ListViewItem>().Select(i => ((Row)i.Tag!).Uid.Id).DefaultIfEmpty(0u).Max();

        var fresh = await t.Conn.RunAsync(async imap =>
        {
        });

        // Results for a folder the user has since left are thrown away.
        if (_current != t || fresh.Count == 0) return;
        var sent = IsSentFolder(t.Folder);

        _list.BeginUpdate();
        // Inserting at the top in ascending uid order leaves the newest at the very top. The rows
        // are not re-sorted, so they stay at the top whatever sort is chosen.
        foreach (var s in fresh.OrderBy(s => s.UniqueId.Id)) _list.Items.Insert(0, MakeItem(new Row(s), sent));
        _list.EndUpdate();
    }

    private async Task AddImapAccountAsync(Account? preset)
    {
        using var dialog = new AccountDialog(_settings, null, preset);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        var account = dialog.Account;
        await AddAccountAsync(account);
    }

    private async Task AddAccountAsync(Account account)
    {
        _settings.Accounts.Add(account);
        _settings.Save();

        var conn = new MailConnection(account, _settings);
        _connections.Add(conn);

        ApplyWatchers();
        ScreenReader.Speak(this, $"Added {account.Email}. Opening its folders.", interrupt: true);
        await AddAccountNodeAsync(conn, select: true);
        _tree.Focus();
        await CheckMailAsync();
    }

    private async Task ReconnectAsync(MailConnection old)
    {
        var node = _tree.Nodes.Cast<TreeNode>().FirstOrDefault(n => n.Tag == old);
        var conn = new MailConnection(old.Account, _settings);
        // The new connection takes the old one's position in the list, so the account keeps its
        // place.
        _connections[_connections.IndexOf(old)] = conn;
        if (_current?.Conn == old) { _current = null; _list.Items.Clear(); ClearReader("No message selected."); }
        // Forgetting the recorded UIDNEXT makes the next check treat this account as a first
        // check, so nothing is announced as new for it.
        _inboxUidNext.Remove(old.Account.Id);
        if (node is not null) node.Tag = conn;
        // The old connection is disposed before a new watcher is started, so the watcher callback
        // can't run a check on it.
        old.Dispose();
        StopWatcher(old.Account.Id);
        ApplyWatchers();
        await AddAccountNodeAsync(conn, select: true);
    }

    private Task AccountPropertiesAsync() => AccountPropertiesAsync(SelectedConnection);

    // Any change to an account's properties means connecting to it again.
    private async Task AccountPropertiesAsync(MailConnection? conn)
    {
        if (conn is null) return;
        using (var dialog = new AccountDialog(_settings, conn.Account, null))
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
        _settings.Save();
        await ReconnectAsync(conn);
    }

    private async Task RemoveAccountAsync()
    {
        var conn = SelectedConnection;
        if (conn is null) return;
        var account = conn.Account;

        if (MessageBox.Show(this, $"Remove {account.Name} ({account.Email}) from TalkMail? Your mail stays on the server; TalkMail just stops showing it.",
                "Remove account", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

        // The stored password is deleted before the account leaves settings, while PasswordTarget
        // is still at hand.
        CredentialStore.Delete(account.PasswordTarget);
        _settings.Accounts.Remove(account);
        _settings.Save();

        _connections.Remove(conn);
        StopWatcher(account.Id);
        _inboxUidNext.Remove(account.Id);
        if (_current?.Conn == conn) { _current = null; _list.Items.Clear(); ClearReader("No message selected."); }

        // The node is found by its Tag, which is the connection object itself, so the lookup
        // follows any replacement ReconnectAsync made.
        _tree.Nodes.Cast<TreeNode>().FirstOrDefault(n => n.Tag == conn)?.Remove();
        conn.Dispose();

        ScreenReader.Speak(this, account.IsGmail
            ? "Account removed. You can also delete TalkMail's app password on Google's App passwords page."
            : "Account removed.", interrupt: true);
        _tree.Focus();
    }

    private void SetStatus(string text) => _status.Text = text;
    private static string Plural(int n, string word) => n == 1 ? "1 " + word : $"{n} {word}s";

    // Connection and login failures, written for someone who is not going to read an exception message.
    public static string Friendly(Exception ex) => ex switch
    {
        SignInNeededException => ex.Message,
        AuthenticationException => "The server didn't accept the user name and password. For Gmail, use an app password from Google, not your Google password.",
        SslHandshakeException => "A secure connection to the server couldn't be made. Check the server name and port.",
        System.Net.Sockets.SocketException se => $"Couldn't reach the server ({se.SocketErrorCode}). Check the server name and your internet connection.",
        OperationCanceledException => "Cancelled.",
        _ => ex.InnerException is System.Net.Sockets.SocketException se2
                ? $"Couldn't reach the server ({se2.SocketErrorCode})." : ex.Message,
    };

    private void ShowError(Exception ex, MailConnection? conn = null)
    {
        Log.Error(ex, "ShowError");
        if (ex is OperationCanceledException) return;

        // If the problem is the password, offer to fix it rather than just saying so.
        if (ex is SignInNeededException or AuthenticationException && conn is not null)
        {
            if (MessageBox.Show(this, Friendly(ex) + "\r\n\r\nOpen the account's properties to type the password now?",
                    "TalkMail", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                AccountPropertiesAsync(conn).ContinueWith(t =>
                {
                    if (t.Exception is not null) Log.Error(t.Exception, "ShowError");
                }, TaskScheduler.FromCurrentSynchronizationContext());
            return;
        }

        Sounds.Play(SoundEvent.MailError, _settings);
        MessageBox.Show(this, Friendly(ex), "TalkMail", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _checkTimer.Stop();
        foreach (var id in _watchers.Keys.ToList()) StopWatcher(id);
        foreach (var c in _connections) c.Dispose();
        base.OnFormClosed(e);
    }

    // Orders the rows by the chosen key, with ties broken by date (newest first) and then by uid.
    private class RowSorter : System.Collections.IComparer
    {
        /// <summary>
        /// Strips any run of reply and forward prefixes, such as "Re: Fwd: Re[2]:", so a thread
        /// sorts together under its plain subject.
        /// </summary>
        private static readonly Regex ReplyPrefix = new(@"^\s*((re|fwd?|aw)(\[\d+\])?\s*:\s*)+", RegexOptions.IgnoreCase);

        private readonly Settings _settings;
        private readonly Func<bool> _sentFolder;

        public RowSorter(Settings settings, Func<bool> sentFolder)
        {
            _settings = settings;
            _sentFolder = sentFolder;
        }

        public int Compare(object? x, object? y)
        {
            var a = (Row)((ListViewItem)x!).Tag!;
            var b = (Row)((ListViewItem)y!).Tag!;

            var byKey = _settings.SortBy switch
            {
                SortBy.Sender => string.Compare(Who(a), Who(b), StringComparison.CurrentCultureIgnoreCase),
                SortBy.Subject => string.Compare(PlainSubject(a), PlainSubject(b), StringComparison.CurrentCultureIgnoreCase),
                SortBy.Unread => a.Seen.CompareTo(b.Seen),
                _ => 0,
            };
            // For Sender, Subject and Unread the key comparison is ascending and is negated for
            // descending order. When SortBy is Date, byKey is always 0, so this line never returns
            // and the date comparison below decides.
            if (byKey != 0) return !_settings.SortDescending || _settings.SortBy == SortBy.Date ? byKey : -byKey;

            var byDate = Date(b).CompareTo(Date(a));
            // Two messages with the same date are ordered by uid, higher first, so the order is
            // total and rows don't swap places between sorts.
            if (byDate == 0) byDate = b.Uid.Id.CompareTo(a.Uid.Id);
            // The date is both the tie-break for every other key and the key itself for
            // SortBy.Date. byDate already runs newest first, so it is flipped only when sorting by
            // date in ascending order; as a tie-break it stays newest first whatever the
            // direction.
            return _settings.SortBy != SortBy.Date || _settings.SortDescending ? byDate : -byDate;
        }

        private string Who(Row r) => _sentFolder()
            ? MessageText.ShortAddresses(r.Summary.Envelope?.To)
            : MessageText.ShortAddresses(r.Summary.Envelope?.From);

        // The subject without its "Re:" and "Fwd:" prefixes.
        private static string PlainSubject(Row r) => ReplyPrefix.Replace(r.Summary.Envelope?.Subject ?? "", "");

        /// <summary>
        /// The server's arrival date comes before the Date header here, while the row text shows
        /// the header date first, so the displayed date and the sort order can disagree for a
        /// message whose header date is off.
        /// </summary>
        private static DateTimeOffset Date(Row r) => r.Summary.InternalDate ?? r.Summary.Envelope?.Date ?? DateTimeOffset.MinValue;
    }
}

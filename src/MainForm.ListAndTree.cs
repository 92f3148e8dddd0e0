/*
 * Drives the main window's message list and folder tree. Each message Row becomes a list item
 * whose text reads the whole row as one phrase. Items the current view filters out are parked in
 * _hiddenItems, so ApplyView, counts and sorting can still reach them. Account folders are matched
 * to the standard names (Inbox, Sent Items, Deleted Items, Drafts, Junk E-mail) and kept in
 * _oeNames, which folder labels, IsSentFolder and the From/To column swap all read. Folders are
 * also turned into "local:" or "imap:" codes for rules and settings. The file also opens links
 * from the preview, turns exceptions into readable messages, and cleans up when the form closes.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using Microsoft.Toolkit.Uwp.Notifications;

namespace TalkMail;

public partial class MainForm : Form
{
    /// <summary>
    /// Starts the countdown after which the shown message is marked read, following the mark-read
    /// settings.
    /// </summary>
    void StartMarkReadTimer()
    {
        // Stopping first means each call restarts the countdown instead of leaving an earlier one
        // running; a zero or negative delay, or the Never mode, leaves the timer stopped.
        _markReadTimer.Stop();
        if (_settings.MarkReadSeconds <= 0 || _settings.MarkRead == MarkReadMode.Never) return;
        // The setting is in seconds and Interval is in milliseconds, so 5 seconds becomes 5000.
        _markReadTimer.Interval = _settings.MarkReadSeconds * 1000;
        _markReadTimer.Start();
    }

    /// <summary>Puts focus in the message's own text, whichever kind of preview is showing it.</summary>
    void FocusReader()
    {
        // Does nothing while the preview pane is hidden.
        if (!_settings.ShowPreviewPane) return;
        if (_settings.PreviewAsWebPage)
        {
            // When the web preview's HTML is out of date, it is reloaded instead of focused at
            // once. _focusWebWhenLoaded asks the navigation-complete handling to move focus into
            // the page once it exists.
            if (_webStale && _webHtml.Length > 0)
            {
                _webStale = false;
                _focusWebWhenLoaded = true;
                _web.Focus();
                _web.DocumentText = _webHtml;   // the navigation's completion focuses it
                return;
            }
            _web.Focus();
            // Document or Body can be null when no page has loaded, in which case only the browser
            // control keeps focus.
            _web.Document?.Body?.Focus();
            return;
        }
        _reader.Focus();
        // The caret goes to the very start so reading begins at the top of the message.
        _reader.Select(0, 0);
        _reader.ScrollToCaret();
    }

    /// <summary>
    /// Finds the line of the plain-text reader that holds the caret and opens the link there. It
    /// speaks a message instead when the line has no link.
    /// </summary>
    void OpenLinkOnLine()
    {
        string text = _reader.Text;
        // The caret is clamped so a SelectionStart past the text can't push IndexOf or the slice
        // out of range.
        int caret = Math.Min(_reader.SelectionStart, text.Length);
        // The line starts just after the previous '\n' and ends at the next '\r'. For "ab\r\ncd"
        // with the caret at 5, start is 4 and end is 6, giving "cd" with the caret at offset 1. A
        // caret of 0 skips the search, because LastIndexOf can't take a start index of -1.
        int start = caret == 0 ? 0 : text.LastIndexOf('\n', caret - 1) + 1;
        int end = text.IndexOf('\r', caret);
        if (end < 0) end = text.Length;

        // LinkAt is given the line alone and the caret's offset within it, and returns null when
        // no link is found there.
        string? uri = MessageText.LinkAt(text[start..end], caret - start);
        if (uri == null) { ScreenReader.Speak(this, "There's no web link on this line.", interrupt: true); return; }
        OpenLink(uri);
    }


    /// <summary>The web link under the web page preview's focus, or null.</summary>
    string? LinkUnderFocus()
    {
        // Walks from the focused element up through its parents and returns the first non-empty
        // href of an A or AREA element. Focus inside a link's text still finds the link this way.
        // Any exception from the browser document is logged, and the result is null.
        try
        {
            for (var e = _web.Document?.ActiveElement; e != null; e = e.Parent)
            {
                var tag = e.TagName;
                if (tag is "A" or "AREA")
                    if (e.GetAttribute("href") is { Length: > 0 } href) return href;
            }
        }
        catch (Exception ex) { Log.Error(ex); }
        return null;
    }

    /// <summary>
    /// Handles three kinds of link: mailto links open a new message, http and https links go to the
    /// browser, and any other scheme is refused with a spoken message.
    /// </summary>
    internal void OpenLink(string uri)
    {
        if (uri.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
        {
            var addr = Uri.UnescapeDataString(uri[7..].Split('?')[0]);
            Compose(to: addr);
            return;
        }
        if (!uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            ScreenReader.Speak(this, "TalkMail only opens web links and email links.", interrupt: true);
            return;
        }
        ScreenReader.Speak(this, "Opening link in your browser.", interrupt: true);
        try
        {
            // UseShellExecute lets the system's default handler for the URL open it.
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // If the shell won't open the URL, ask Explorer to open it instead.
            Log.Error(ex);
            try
            {
                // Any double quote in the URL is percent-encoded so it cannot close the quoted
                // argument early.
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + uri.Replace("\"", "%22") + "\"")
                    { UseShellExecute = false });
            }
            catch (Exception ex2)
            {
                // Only when both ways of opening fail does the user see a message box.
                Log.Error(ex2);
                MessageBox.Show(this, "TalkMail couldn't open your web browser: " + ex2.Message,
                    "TalkMail", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }

    /// <summary>
    /// An empty title means UpdateItem leaves the column name out of the spoken row phrase, so only
    /// the cell's value is read.
    /// </summary>
    string HeaderText(string name) => _settings.SayColumnNames ? name : "";

    /// <summary>The column really holds the recipients in the Sent folder, so show it as To.</summary>
    string ColumnTitle(string name) => name == "From" && _current != null && IsSentFolder(_current) ? "To" : name;

    /// <summary>
    /// Re-applies column titles from each column's Tag, so a From column reads To in sent-type
    /// folders. Columns tagged "Line" keep their text, and Status never goes through the From/To
    /// swap.
    /// </summary>
    void RetitleColumns()
    {
        foreach (ColumnHeader c in _list.Columns)
            if (c.Tag is string name && name != "Line")
                c.Text = HeaderText(name == "Status" ? name : ColumnTitle(name));
    }

    // Either separate columns for status, sender, subject and date, or one column that reads the whole row as a phrase.
    private void SetUpColumns()
    {
        // BeginUpdate and EndUpdate batch the column rebuild into one redraw.
        _list.BeginUpdate();
        _list.Columns.Clear();

        if (_settings.ShowColumnNames)
        {
            // Status always comes first; then the columns chosen in View, Columns, or else the ones the help names.
            if (_settings.MessageColumns.Count == 0) _settings.MessageColumns = ["From", "Subject", "Received", "Size"];
            // Each column's Tag holds its fixed key (Status, From and so on), while its Text may
            // be blank. UpdateItem, RetitleColumns and SortByColumn all switch on the Tag for this
            // reason.
            _list.Columns.AddRange(
                [new ColumnHeader { Text = HeaderText("Status"), Tag = "Status", Width = 130 },
                 .. _settings.MessageColumns.Select(c => new ColumnHeader { Text = HeaderText(c), Tag = c, Width = c == "Subject" ? 420 : 150 })]);
            // Column names at the top of the list.
            _list.HeaderStyle = ColumnHeaderStyle.Clickable;
        }
        else
        {
            // Without column names, one wide untitled column carries the whole phrase.
            _list.Columns.Add(new ColumnHeader { Text = "Message", Width = 2000 });
            _list.HeaderStyle = ColumnHeaderStyle.None;
        }

        _list.EndUpdate();
    }

    ListViewItem MakeItem(Row row)
    {
        // The Row goes into Tag before UpdateItem runs, because UpdateItem reads the row back from
        // the Tag.
        var item = new ListViewItem { Tag = row };
        UpdateItem(item);
        return item;
    }

    bool IsWatched(Row r) => _settings.WatchedConversations.Contains(r.Key);
    bool IsIgnored(Row r) => _settings.IgnoredConversations.Contains(r.Key);

    /// <summary>What the message is and does, in the order people expect to come across them.</summary>
    List<string> StatusWords(Row row)
    {
        // "Read" is only said when SayRead is on, while unread messages are always announced. A
        // positive Priority counts as high and a negative one as low.
        var s = new List<string>();
        if (!row.Seen) s.Add("Unread"); else if (_settings.SayRead) s.Add("Read");
        if (row.Priority > 0) s.Add("High priority");
        if (row.Priority < 0) s.Add("Low priority");
        if (row.Flagged) s.Add("Flagged");
        if (row.Answered) s.Add("Replied");
        if (row.Attach) s.Add("Attachment");
        if (IsWatched(row)) s.Add("Watched");
        if (IsIgnored(row)) s.Add("Ignored");
        return s;
    }

    /// <summary>
    /// Rounds up to whole kilobytes, with at least 1. For example, 1500 bytes gives
    /// (1500+1023)/1024 = 2, shown as "2KB", and 0 bytes gives 1KB. An unknown size gives an empty
    /// cell.
    /// </summary>
    static string SizeText(uint? size) => size is null ? "" : $"{Math.Max(1u, (size.Value + 1023) / 1024):N0}KB";

    /// <summary>
    /// Rebuilds an item's text and cells from its Row. Call it after any change to the row, the
    /// columns or the settings that affect wording.
    /// </summary>
    void UpdateItem(ListViewItem item)
    {
        var row = (Row)item.Tag;
        var s = row.Summary;
        var words = StatusWords(row);
        // In sent-type folders, the recipients take the sender's place in both layouts.
        bool sent = _current != null && IsSentFolder(_current);
        string from = MessageText.ShortAddresses(s.Envelope?.From);
        string to = MessageText.ShortAddresses(s.Envelope?.To);
        string subject = string.IsNullOrWhiteSpace(s.Envelope?.Subject) ? "(no subject)" : s.Envelope!.Subject!;
        // Received prefers the server's arrival time and the Sent column prefers the header date.
        // Each falls back to the other, and to DateTimeOffset.MinValue when neither exists.
        string received = MessageText.Date(s.InternalDate ?? s.Envelope?.Date ?? DateTimeOffset.MinValue);
        string sentDate = MessageText.Date(s.Envelope?.Date ?? s.InternalDate ?? DateTimeOffset.MinValue);

        if (_settings.ShowColumnNames)
        {
            // Cell 0 is always the status words, matching the Status column that SetUpColumns puts
            // first.
            var cells = new List<string> { string.Join(", ", words) };
            foreach (ColumnHeader c in _list.Columns)
            {
                if (c.Index == 0) continue;
                cells.Add((string)c.Tag! switch
                {
                    "From" => sent ? (to.Length > 0 ? to : "(nobody)") : from,
                    "To" => to,
                    "Subject" => subject,
                    "Received" => received,
                    "Sent" => sentDate,
                    "Size" => SizeText(s.Size),
                    "Account" => _current?.Conn?.Account.Name ?? "Local Folders",
                    _ => ""
                });
            }
            while (item.SubItems.Count < cells.Count) item.SubItems.Add("");
            while (item.SubItems.Count > cells.Count) item.SubItems.RemoveAt(item.SubItems.Count - 1);
            // Builds the phrase a screen reader hears for the row, naming each column before its
            // value and skipping empty cells. For example: "Unread, From Ann, Subject Hi, Received
            // ...".
            var sayNames = new List<string>();
            for (int i = 0; i < cells.Count; i++)
                if (cells[i].Length > 0)
                {
                    string name = i == 0 ? "" : _list.Columns[i].Text;
                    sayNames.Add(name.Length > 0 ? name + " " + cells[i] : cells[i]);
                }
            item.Text = string.Join(", ", sayNames);
            // The first cell's Text is the whole phrase. Each cell's own value is kept in its Tag,
            // and the Text of the other cells is left empty.
            item.SubItems[0].Tag = cells[0];
            for (int i = 1; i < cells.Count; i++)
            {
                item.SubItems[i].Text = "";
                item.SubItems[i].Tag = cells[i];
            }
        }
        else
        {
            while (item.SubItems.Count > 1) item.SubItems.RemoveAt(item.SubItems.Count - 1);
            // The single-column layout stores no cell value. The phrase is status words, then
            // sender or recipients (or "(nobody)"), then subject, then the date when SayDate is
            // on.
            item.SubItems[0].Tag = null;
            string who = sent ? to : from;
            var parts = new List<string>(words) { who.Length > 0 ? who : "(nobody)", subject };
            if (_settings.SayDate) parts.Add(received);
            item.Text = string.Join(", ", parts);
        }
        // Unread rows use the bold font, which must already have been created.
        item.Font = row.Seen ? _list.Font : _boldFont!;
    }

    /// <summary>
    /// HideRead hides seen rows, except the row whose Uid equals _shownUid. HideIgnored hides rows
    /// whose conversation key is in the ignored set.
    /// </summary>
    bool HiddenByView(Row r)
        => (_settings.HideRead && r.Seen && (_shownUid == null || r.Uid != _shownUid.Value))
           || (_settings.HideIgnored && IsIgnored(r));

    /// <summary>Puts new rows into the list, unless the filter hides them.</summary>
    void AddItems(IEnumerable<ListViewItem> items)
    {
        // Filtered items are kept in _hiddenItems, not dropped, so a later ApplyView can bring
        // them back.
        var keep = new List<ListViewItem>();
        foreach (var item in items)
            if (HiddenByView((Row)item.Tag)) _hiddenItems.Add(item);
            else keep.Add(item);
        _list.Items.AddRange(keep.ToArray());
    }

    /// <summary>Shows the messages the filter wants, whatever it wanted before - messages currently hidden come back.</summary>
    void ApplyView()
    {
        _list.BeginUpdate();
        // Visible and hidden items are gathered before both collections are cleared, so no item is
        // lost while the filter runs again.
        var all = _list.Items.Cast<ListViewItem>().Concat(_hiddenItems).ToList();
        _hiddenItems.Clear();
        _list.Items.Clear();
        AddItems(all);
        _list.Sort();
        _list.EndUpdate();
        // If nothing is selected after refiltering, the first item is selected and focused so
        // keyboard users land on a message.
        if (_list.Items.Count > 0 && _list.SelectedItems.Count == 0) { _list.Items[0].Selected = true; _list.Items[0].Focused = true; }
        // -1 tells ShowFolderStatus there is no server total to compare against.
        if (_current != null) ShowFolderStatus(_current, -1, false);
        SelectionChanged();
    }

    /// <summary>
    /// Includes hidden items, so counts and grouping cover the whole folder and not just the
    /// current view.
    /// </summary>
    IEnumerable<Row> AllRows() => _list.Items.Cast<ListViewItem>().Concat(_hiddenItems).Select(i => (Row)i.Tag);

    
    void ToggleMessageSelection()
    {
        var item = _list.FocusedItem;
        if (item == null) return;
        item.Selected = !item.Selected;
        // Speaks the running total of selected messages after each toggle.
        ScreenReader.Speak(this, Plural(_list.SelectedItems.Count, "message") + " selected.", interrupt: true);
    }

    void SelectAllMessages()
    {
        foreach (ListViewItem i in _list.Items) i.Selected = true;
        ScreenReader.Speak(this, Plural(_list.Items.Count, "message") + " selected.", interrupt: true);
    }

    void SortList()
    {
        var sorter = _list.ListViewItemSorter as RowSorter;
        if (sorter != null && _settings.GroupByConversation)
        {
            // A conversation moves as one, so its newest message places it.
            sorter.GroupNewest.Clear();
            // Records each conversation key's newest date, over hidden rows as well, so the sorter
            // can place a whole conversation by its latest message.
            foreach (var r in AllRows())
            {
                var d = RowSorter.Date(r);
                if (!sorter.GroupNewest.TryGetValue(r.Key, out var old) || d > old) sorter.GroupNewest[r.Key] = d;
            }
        }
        _list.Sort();
        // Keeps the first selected message on screen after the reorder.
        if (_list.SelectedItems.Count > 0) _list.SelectedItems[0].EnsureVisible();
    }

    void SortMessages(SortBy by, bool? descending = null)
    {
        // An explicit direction wins, and choosing the current key again flips the direction. A
        // new key starts descending for Date and Size and ascending for the rest, so switching
        // from Date to Subject gives "A to Z".
        if (descending is not null) _settings.SortDescending = descending.Value;
        else if (by == _settings.SortBy) _settings.SortDescending = !_settings.SortDescending;
        else { _settings.SortBy = by; _settings.SortDescending = by is SortBy.Date or SortBy.Size; }
        // The choice is saved before the list is re-sorted.
        _settings.Save();

        SortList();
        var d = _settings.SortDescending;
        ScreenReader.Speak(this, _settings.SortBy switch
        {
            SortBy.Sender => d ? "Sorted by From, Z to A." : "Sorted by From, A to Z.",
            SortBy.Subject => d ? "Sorted by Subject, Z to A." : "Sorted by Subject, A to Z.",
            SortBy.Unread => d ? "Sorted with read messages first." : "Sorted with unread messages first.",
            SortBy.Size => d ? "Sorted by Size, largest first." : "Sorted by Size, smallest first.",
            _ => d ? "Sorted by Received, newest first." : "Sorted by Received, oldest first.",
        }, interrupt: true);
    }

    /// <summary>Clicking a column heading sorts by it.</summary>
    void SortByColumn(int column)
    {
        // Out-of-range column indexes are ignored, and so are columns such as Account whose tag
        // has no sort.
        if (column < 0 || column >= _list.Columns.Count) return;
        switch (_list.Columns[column].Tag as string)
        {
            case "Status": SortMessages(SortBy.Unread); break;
            case "From": case "To": SortMessages(SortBy.Sender); break;
            case "Subject": SortMessages(SortBy.Subject); break;
            case "Sent": case "Received": SortMessages(SortBy.Date); break;
            case "Size": SortMessages(SortBy.Size); break;
        }
    }

    void SetStatus(string text) => _status.Text = text;

    /// <summary>
    /// One item gives "1 message"; otherwise the count is formatted with group separators, e.g.
    /// "1,234 messages".
    /// </summary>
    static string Plural(int n, string word) => n == 1 ? "1 " + word : $"{n:N0} {word}s";

    /// <summary>
    /// Updates the folder's unread count in the tree and writes the status bar summary. Counts
    /// include rows hidden by the view.
    /// </summary>
    void ShowFolderStatus(FolderTag t, int total = -1, bool loading = false)
    {
        var rows = AllRows().ToList();
        int unread = rows.Count(r => !r.Seen);
        SetUnread(NodeFor(t), unread, null);
        string s = $"{rows.Count:N0} message(s), {unread:N0} unread";
        if (_hiddenItems.Count > 0) s += $", {_hiddenItems.Count:N0} hidden by the current view";
        // Find results replace the normal summary, and the hidden-count wording is dropped with
        // it.
        if (_findDescription != null)
            s = $"Find results: {rows.Count:N0} message(s) found ({_findDescription})";
        // For example, total 500 with 200 rows loaded adds "Showing the newest 200 of 500." A
        // total of -1 never adds this.
        if (loading) s += ". Getting older messages...";
        else if (total > rows.Count && _findDescription == null)
            s += $". Showing the newest {rows.Count:N0} of {total:N0}.";
        SetStatus(s);
    }

    /// <summary>
    /// Turns an exception into a sentence for the user. A socket error is also recognised when it
    /// is only the inner exception.
    /// </summary>
    public static string Friendly(Exception ex) => ex switch
    {
        SignInNeededException or OfflineException => ex.Message,
        AuthenticationException => "The server didn't accept the user name and password. For Gmail, use an app password from Google, not your Google password.",
        SslHandshakeException => "A secure connection to the server couldn't be made. Check the server name and port.",
        System.Net.Sockets.SocketException se => $"Couldn't reach the server ({se.SocketErrorCode}). Check the server name and your internet connection.",
        OperationCanceledException => "Cancelled.",
        _ => ex.InnerException is System.Net.Sockets.SocketException inner ? $"Couldn't reach the server ({inner.SocketErrorCode})." : ex.Message,
    };

    /// <summary>
    /// Logs every error, then tells the user unless the operation was cancelled.
    /// </summary>
    void ShowError(Exception ex, MailConnection? conn = null)
    {
        // Record every error before the friendly version is shown.
        Log.Error(ex);
        if (ex is OperationCanceledException) return;                         // they pressed Stop
        // Sign-in failures on a known account offer to open the account's properties instead of
        // only warning.
        if (ex is (SignInNeededException or AuthenticationException) && conn != null)
        {
            // The properties task continues on the UI context, and any fault it ends with is only
            // logged.
            if (MessageBox.Show(this, Friendly(ex) + "\r\n\r\nOpen the account's properties to type the password now?",
                    "TalkMail", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                AccountPropertiesAsync(conn).ContinueWith(t => { if (t.Exception != null) Log.Error(t.Exception); },
                    TaskScheduler.FromCurrentSynchronizationContext());
            return;
        }
        Sounds.Play(SoundEvent.MailError, _settings);
        MessageBox.Show(this, Friendly(ex), "TalkMail", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Either helper returning true ends closing handling here, without calling the base
        // method.
        if (CloseHidesInTray(e)) return;
        if (SendPendingBeforeClosing(e)) return;

        // Unsaved compose windows owned by this form trigger a question whose default answer is
        // No, and anything but Yes cancels the close.
        if (OwnedForms.OfType<ComposeForm>().Any(f => f.HasChanges) &&
            MessageBox.Show(this, "You're still writing a message. Close TalkMail anyway? The message will be lost.",
                "TalkMail", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            e.Cancel = true;
            return;
        }
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Stops periodic checks before cleanup starts, then removes the tray icon.
        _checkTimer.Stop();
        TearDownTray();
        if (_settings.EmptyDeletedOnExit)
        {
            try
            {
                // Deleted Items in Local Folders is emptied file by file. Server trash is emptied
                // only for IMAP accounts while not working offline, waiting up to 15 seconds per
                // account. An exception stops the rest of the emptying and is logged.
                foreach (var item in LocalStore.List("Deleted Items")) LocalStore.Delete("Deleted Items", item.File);
                foreach (var c in _connections.Where(c => !c.Account.Pop3 && !_settings.WorkOffline))
                    EmptyTrashAsync(c).Wait(TimeSpan.FromSeconds(15));
            }
            catch (Exception ex) { Log.Error(ex); }
        }
        // Iterates over a copy of the keys, so StopWatcher can change _watchers without disturbing
        // the loop.
        foreach (var key in _watchers.Keys.ToList()) StopWatcher(key);
        foreach (var c in _connections) c.Dispose();
        base.OnFormClosed(e);
    }

    // ---- folder tree ------------------------------------------------------

    void BuildTree()
    {
        // _rebuildingFolders stays true while nodes are cleared and re-added, and is reset at the
        // end.
        _rebuildingFolders = true;
        _tree.BeginUpdate();
        _tree.Nodes.Clear();
        // The root label shows the identity in parentheses when one is set.
        _rootNode = _tree.Nodes.Add(Settings.Identity.Length > 0 ? "TalkMail (" + Settings.Identity + ")" : "TalkMail");
        _rootNode.Tag = new RootTag();
        _localNode = _rootNode.Nodes.Add("Local Folders");
        _localNode.Tag = new LocalRootTag();
        FillLocalNode();
        _rootNode.Expand();
        _localNode.Expand();
        _tree.EndUpdate();
        _rebuildingFolders = false;
    }

    /// <summary>
    /// Rebuilds Local Folders in LocalStore's order and refreshes each folder's count. Can then
    /// select the named folder.
    /// </summary>
    void FillLocalNode(string? select = null)
    {
        if (_localNode == null) return;
        // Existing nodes are kept, matched by folder name regardless of case, so the same TreeNode
        // objects stay in the tree across rebuilds.
        var existing = _localNode.Nodes.Cast<TreeNode>()
            .Where(n => n.Tag is FolderTag).ToDictionary(n => ((FolderTag)n.Tag).Local, StringComparer.OrdinalIgnoreCase);
        _localNode.Nodes.Clear();
        foreach (var name in LocalStore.Folders())
        {
            var node = existing.TryGetValue(name, out var old) ? old : new TreeNode { Tag = new FolderTag { Local = name } };
            _localNode.Nodes.Add(node);
            // Outbox shows its total count rather than an unread count, because SetUnread prefers
            // a positive total.
            SetUnread(node, LocalStore.Unread(name), name == "Outbox" ? LocalStore.Count(name) : null);
        }
        // If no folder has the requested name, the current selection is left as it is.
        if (select != null)
            _tree.SelectedNode = _localNode.Nodes.Cast<TreeNode>().FirstOrDefault(n => ((FolderTag)n.Tag).Local.Equals(select, StringComparison.OrdinalIgnoreCase))
                                 ?? _tree.SelectedNode;
    }

    /// <summary>
    /// Refreshes the Outbox label with its message count, and reloads the list when Outbox is the
    /// folder being viewed.
    /// </summary>
    internal void OutboxChanged()
    {
        var node = OutboxNode();
        if (node != null) SetUnread(node, 0, LocalStore.Count("Outbox"));
        if (_current?.Local == "Outbox") LoadFolderAsync(_current);
    }

    /// <summary>One of the local folders has changed - say what it holds and refresh it if you're in it.</summary>
    internal void LocalFolderChanged(string folder)
    {
        // Same refresh for any local folder. The folder being viewed is matched case-insensitively
        // and then reloaded.
        var node = LocalNode(folder);
        if (node != null)
            SetUnread(node, LocalStore.Unread(folder), folder == "Outbox" ? LocalStore.Count(folder) : null);
        if (_current?.Local is { } cur && cur.Equals(folder, StringComparison.OrdinalIgnoreCase))
            LoadFolderAsync(_current);
    }

    TreeNode? LocalNode(string folder) => _localNode?.Nodes.Cast<TreeNode>()
        .FirstOrDefault(n => n.Tag is FolderTag t && t.Local.Equals(folder, StringComparison.OrdinalIgnoreCase));

    TreeNode? OutboxNode() => LocalNode("Outbox");

    /// <summary>
    /// Account nodes are the root's children tagged with a MailConnection. Local Folders is tagged
    /// differently, so it is left out.
    /// </summary>
    IEnumerable<TreeNode> AccountNodes() => _rootNode?.Nodes.Cast<TreeNode>().Where(n => n.Tag is MailConnection) ?? [];
    TreeNode? AccountNode(MailConnection conn) => AccountNodes().FirstOrDefault(n => n.Tag == conn);

    /// <summary>
    /// The label for a folder. Local folders use LocalStore's display name, and account folders use
    /// their mapped standard name when OeNamesOf found one, else their own name.
    /// </summary>
    string FolderName(FolderTag t)
    {
        if (t.IsLocal) return LocalStore.DisplayName(t.Local);
        var folder = t.Folder!;
        if (_oeNames.TryGetValue(t.Conn!, out var map) && map.TryGetValue(folder.FullName, out var oe)) return oe;
        return MessageText.FolderName(folder);
    }

    /// <summary>The folder's identity in Outlook Express's own vocabulary - independent of what the account calls it.</summary>
    string OeName(FolderTag t)
    {
        // A local folder's name is its standard name. An account folder without a mapping gives
        // "", which no IsSentFolder-style test matches.
        if (t.IsLocal) return t.Local!;
        return _oeNames.TryGetValue(t.Conn!, out var map) && map.TryGetValue(t.Folder!.FullName, out var oe) ? oe : "";
    }

    bool IsSentFolder(FolderTag t)
    {
        // Local folders match by their own names, and account folders by the mapping made when the
        // account's folders were listed.
        string oe = OeName(t);
        return oe == "Sent Items" || oe == "Outbox" || oe == "Drafts";    // To, not From, fills this list
    }

    bool IsTrash(FolderTag t) => OeName(t) == "Deleted Items";
    bool IsDrafts(FolderTag t) => OeName(t) == "Drafts";
    /// <summary>
    /// Account folders count as Inbox by the IMAP name INBOX in any case. Local folders need the
    /// exact name "Inbox".
    /// </summary>
    bool IsInbox(FolderTag t) => !t.IsLocal ? t.Folder!.FullName.Equals("INBOX", StringComparison.OrdinalIgnoreCase) : t.Local == "Inbox";

    /// <summary>
    /// Lower ranks sort first; names outside the five standard ones all share 10.
    /// </summary>
    static int OeRank(string oe) => oe switch
    {
        "Inbox" => 0, "Sent Items" => 2, "Deleted Items" => 3, "Drafts" => 4, "Junk E-mail" => 5, _ => 10
    };

    /// <summary>
    /// Finds a folder's node by comparing folder codes. It searches only under Local Folders or
    /// under that account's node.
    /// </summary>
    private TreeNode? NodeFor(FolderTag t) => (t.IsLocal ? _localNode : AccountNode(t.Conn!))?.Nodes.Cast<TreeNode>().FirstOrDefault(n => n.Tag is FolderTag f && FolderCode(f) == FolderCode(t));
    private TreeNode? InboxNode(MailConnection conn) => AccountNode(conn)?.Nodes.Cast<TreeNode>()
        .FirstOrDefault(n => n.Tag is FolderTag t && t.Folder.FullName.Equals("INBOX", StringComparison.OrdinalIgnoreCase));

    private void SetUnread(TreeNode? node, int unread, int? total = null)
    {
        if (node?.Tag is not FolderTag t) return;
        // A positive total wins over the unread count, giving "Outbox (3)" or "Inbox (5 unread)",
        // and a zero count leaves just the name. UnreadIn parses the unread form back out. The
        // text is only assigned when it changes.
        var text = FolderName(t) + (total > 0 ? $" ({total})" : unread > 0 ? $" ({unread} unread)" : "");
        if (node.Text != text) node.Text = text;
    }

    /// <summary>
    /// With the root or Local Folders selected, falls back to the first connection, or null when
    /// there are none.
    /// </summary>
    private MailConnection? SelectedConnection => _tree.SelectedNode?.Tag switch
    {
        MailConnection c => c,
        FolderTag t => t.Conn,
        _ => _connections.FirstOrDefault(),
    };

    // The order folders are listed in: INBOX first, then the special-use folders, then everything else, which falls after them
    // in alphabetical order.
    private static int FolderRank(IMailFolder f)
    {
        // Folders with equal rank, including every ordinary folder at 10, are ordered by name in
        // AddAccountNodeAsync.
        if (f.FullName.Equals("INBOX", StringComparison.OrdinalIgnoreCase)) return 0;
        var a = f.Attributes;
        if (a.HasFlag(FolderAttributes.Flagged)) return 1;                                  // Gmail's "Starred"
        if (a.HasFlag(FolderAttributes.Important)) return 2;                                // Gmail's "Important mail"
        if (a.HasFlag(FolderAttributes.Drafts)) return 3;
        if (a.HasFlag(FolderAttributes.Sent)) return 4;
        if (a.HasFlag(FolderAttributes.All)) return 5;                                      // All Mail
        if (a.HasFlag(FolderAttributes.Archive)) return 6;
        if (a.HasFlag(FolderAttributes.Junk)) return 7;                                     // Spam
        if (a.HasFlag(FolderAttributes.Trash)) return 8;                                    // Bin
        return 10;
    }

    /// <summary>
    /// Lists an account's folders from the server and rebuilds its tree node, reusing the node when
    /// the account already has one. While this runs, the label says "(connecting)".
    /// </summary>
    private async Task AddAccountNodeAsync(MailConnection conn, bool select = false)
    {
        var node = AccountNode(conn) ?? _rootNode!.Nodes.Add(conn.Account.Name);
        node.Tag = conn;
        node.Text = conn.Account.Name + " (connecting)";

        try
        {
            var folders = await conn.RunAsync(async imap =>
            {
                // Only the first personal namespace is listed.
                var list = await imap.GetFoldersAsync(imap.PersonalNamespaces[0]);

                // A server that leaves INBOX out of its listing still gets it, first.
                if (!list.Any(f => f.FullName.Equals("INBOX", StringComparison.OrdinalIgnoreCase)))
                    list = new[] { imap.Inbox }.Concat(list).ToList();

                // Non-existent and non-selectable folders are dropped. The rest are ordered by
                // FolderRank and then by display name, ignoring case.
                return list
                    // Folders that don't exist or can't be selected aren't options.
                    .Where(f => !f.Attributes.HasFlag(FolderAttributes.NonExistent) && !f.Attributes.HasFlag(FolderAttributes.NoSelect))
                    .OrderBy(FolderRank).ThenBy(MessageText.FolderName, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
            });

            node.Text = conn.Account.Name;
            node.Nodes.Clear();
            // The standard-name map must be stored before the nodes are made, because FolderName
            // reads it to label each new node.
            _oeNames[conn] = OeNamesOf(folders);
            foreach (var f in folders) { var t = new FolderTag { Conn = conn, Folder = f }; node.Nodes.Add(new TreeNode(FolderName(t)) { Tag = t }); }
            node.Expand();

            // Selecting lands on the first folder, which FolderRank makes INBOX, or on the account
            // node when it has no folders.
            if (select) _tree.SelectedNode = node.Nodes.Count > 0 ? node.Nodes[0] : node;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "AddAccountNodeAsync");
            // On failure the account node stays, labelled "(needs password)" or "(couldn't
            // connect)". The status bar gets the reason, and a dialog only appears when selecting
            // was asked for.
            node.Text = conn.Account.Name + (ex is SignInNeededException or AuthenticationException ? " (needs password)" : " (couldn't connect)");
            SetStatus($"{conn.Account.Name}: {Friendly(ex)}");
            if (select) { _tree.SelectedNode = node; ShowError(ex, conn); }
        }
    }

    /// <summary>Lists an account's folders again, after one is made, renamed, moved or deleted, and selects the one
    /// named by its full name, or else the one of this account selected before.</summary>
    async Task RefreshFoldersAsync(MailConnection conn, string? select = null)
    {
        // The selected folder's full name is read before the rebuild, because AddAccountNodeAsync
        // clears the account's nodes. If no folder has that name afterwards, the selection is not
        // changed.
        select ??= _tree.SelectedNode?.Tag is FolderTag was && was.Conn == conn ? was.Folder!.FullName : null;
        await AddAccountNodeAsync(conn);
        if (FoldersOf(conn).FirstOrDefault(f => f.Folder!.FullName == select) is { } t) _tree.SelectedNode = NodeFor(t);
    }

    /// <summary>Which of an account's folders are Outlook Express's own (Inbox, Sent Items, Deleted Items, Drafts, Junk
    /// E-mail), by full name: the one the server marks for that use, or else one with a usual name.</summary>
    static Dictionary<string, string> OeNamesOf(List<IMailFolder> folders)
    {
        // A folder carrying the server's special-use flag wins for each standard name. Otherwise
        // the first folder whose full or short name matches a usual name is used, ignoring case.
        // For example, an unflagged "INBOX.Sent" becomes Sent Items. Standard names with no match
        // are left out of the map.
        var map = new Dictionary<string, string>();
        foreach (var (oe, use, names) in new[]
        {
            ("Inbox", FolderAttributes.Inbox, new[] { "INBOX" }),
            ("Sent Items", FolderAttributes.Sent, new[] { "Sent", "Sent Items", "Sent Messages", "INBOX.Sent" }),
            ("Deleted Items", FolderAttributes.Trash, new[] { "Trash", "Deleted Items", "Deleted Messages", "INBOX.Trash" }),
            ("Drafts", FolderAttributes.Drafts, new[] { "Drafts", "Draft", "INBOX.Drafts" }),
            ("Junk E-mail", FolderAttributes.Junk, new[] { "Junk", "Junk E-mail", "Spam", "INBOX.Junk" }),
        })
            if ((folders.FirstOrDefault(f => f.Attributes.HasFlag(use)) ?? folders.FirstOrDefault(f => names.Any(n =>
                    n.Equals(f.FullName, StringComparison.OrdinalIgnoreCase) || n.Equals(f.Name, StringComparison.OrdinalIgnoreCase)))) is { } found)
                map[found.FullName] = oe;
        // If one folder matches two standard names, the later one in the list replaces the
        // earlier.
        return map;
    }

    /// <summary>An account's folders as the folder list shows them (none while it isn't connected).</summary>
    List<FolderTag> FoldersOf(MailConnection conn) => AccountNode(conn)?.Nodes.Cast<TreeNode>().Select(n => n.Tag).OfType<FolderTag>().ToList() ?? [];

    /// <summary>
    /// Reads from the tree, so an empty list means Local Folders hasn't been built.
    /// </summary>
    List<FolderTag> LocalFolderTags() => _localNode?.Nodes.Cast<TreeNode>().Select(n => n.Tag).OfType<FolderTag>().ToList() ?? [];

    /// <summary>Every folder in the folder list, Local Folders first, each with the label lists show it by.</summary>
    List<(FolderTag Folder, string Label)> AllFolders() => LocalFolderTags().Concat(AccountNodes().SelectMany(n => FoldersOf((MailConnection)n.Tag)))
        .Select(t => (t, (t.IsLocal ? "Local Folders" : t.Conn!.Account.Name) + ": " + FolderName(t))).ToList();

    /// <summary>How rules and settings name a folder: "local:" and its name, or "imap:", the account id, ":" and its full name.</summary>
    static string FolderCode(FolderTag t) => t.IsLocal ? "local:" + t.Local : "imap:" + t.AccountId + ":" + t.Folder!.FullName;

    /// <summary>
    /// Looks only at folders now in the tree, so the code of an account that isn't listed gives
    /// null.
    /// </summary>
    FolderTag? FolderByCode(string code) => AllFolders().Select(f => f.Folder).FirstOrDefault(t => FolderCode(t) == code);

    /// <summary>The folders a rule can name, by code and label.</summary>
    List<(string Code, string Label)> FolderChoices() => AllFolders().Select(f => (FolderCode(f.Folder), f.Label)).ToList();

    /// <summary>The unread count SetUnread put in a folder's name.</summary>
    static int UnreadIn(TreeNode node) => int.TryParse(System.Text.RegularExpressions.Regex.Match(node.Text, @"\((\d+) unread\)$").Groups[1].Value, out var n) ? n : 0;

    /// <summary>TalkMail's own folders: Local Folders' built-in ones, and an account's Inbox, Sent Items, Deleted Items,
    /// Drafts and Junk E-mail.</summary>
    bool IsBuiltIn(FolderTag t) => t.IsLocal ? LocalStore.IsBuiltIn(t.Local!) : OeName(t).Length > 0;

    /// <summary>
    /// Null when the root, Local Folders or an account node is selected.
    /// </summary>
    FolderTag? SelectedFolderTag() => _tree.SelectedNode?.Tag as FolderTag;

    /// <summary>Where TalkMail opens: the Inbox when the settings ask for it, otherwise the start page.</summary>
    void SelectStartNode()
    {
        // Opening on the start page selects the root node and leaves focus in the folder tree.
        if (_settings.StartInInbox) { GoToInbox(); return; }
        _tree.SelectedNode = _rootNode;
        ShowStartPage();
        _tree.Focus();
    }
}

/*
 * The main window: it builds the folder tree, the message list and a preview pane, then routes
 * keys and selection changes between them. The preview pane has two controls in one panel, a
 * read-only text box and a hidden web browser, and the PreviewAsWebPage setting decides which one
 * is visible. Choosing a folder or a message restarts a short timer, so work is done only for the
 * item the user stops on. The 80 ms preview timer then fetches the message body through
 * SelectionSettledAsync. OnShown runs the startup order: it applies settings, creates one
 * connection per account, connects the non-POP accounts in parallel, selects the start node, runs
 * rules and, if the setting is on, sends and receives.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using MailKit;
using MailKit.Search;
using MimeKit;

namespace TalkMail;

public partial class MainForm : Form
{
    private readonly System.Windows.Forms.Timer _reminderTimer = new() { Interval = 20000 };
    private Settings _settings = Settings.Load();
    private readonly List<MailConnection> _connections = new();
    private readonly Dictionary<string, uint> _inboxUidNext = new();
    private readonly Dictionary<string, InboxWatcher> _watchers = new();
    private readonly TreeView _tree = new() { HideSelection = false, Dock = DockStyle.Fill, ShowRootLines = true };
    private readonly MessageListView _list = new() { View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = true, Dock = DockStyle.Fill, HeaderStyle = ColumnHeaderStyle.Clickable };
    private readonly TextBox _reader = new() { Multiline = true, ReadOnly = true, WordWrap = true, ScrollBars = ScrollBars.Vertical, HideSelection = false, BackColor = SystemColors.Window, Dock = DockStyle.Fill };
    /// <summary>
    /// This browser shares the preview panel with _reader and starts hidden, and ApplyLayout
    /// switches between the two. Every navigation it attempts, apart from blank pages and in-page
    /// anchors, is cancelled in the constructor and handed to OpenLink instead.
    /// </summary>
    private readonly WebBrowser _web = new()
    {
        Dock = DockStyle.Fill,
        ScriptErrorsSuppressed = true,
        WebBrowserShortcutsEnabled = false,
        AllowWebBrowserDrop = false,
        IsWebBrowserContextMenuEnabled = false,
        AccessibleName = "Preview",
        Visible = false
    };
    /// <summary>
    /// The last HTML handed to the browser by SetWebPage.
    /// </summary>
    private string _webHtml = "";
    private readonly SplitContainer _outer = new() { Orientation = Orientation.Vertical, Dock = DockStyle.Fill, TabStop = false };
    private readonly SplitContainer _right = new() { Orientation = Orientation.Horizontal, Dock = DockStyle.Fill, TabStop = false };
    private readonly FlowLayoutPanel _toolbar = new()
    {
        Dock = DockStyle.Top,
        AutoSize = true,
        WrapContents = true,
        AccessibleName = "Toolbar"
    };
    private readonly StatusStrip _statusStrip = new();
    private readonly ToolStripStatusLabel _status = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    private readonly ToolStripStatusLabel _online = new() { TextAlign = ContentAlignment.MiddleRight };
    /// <summary>
    /// Each AfterSelect restarts this 120 ms timer, so arrowing through the tree opens only the
    /// folder the user stops on.
    /// </summary>
    private readonly System.Windows.Forms.Timer _folderTimer = new() { Interval = 120 };
    /// <summary>
    /// SelectionChanged restarts this 80 ms timer, so a message body is fetched only once the
    /// selection has settled for that long.
    /// </summary>
    private readonly System.Windows.Forms.Timer _previewTimer = new() { Interval = 80 };
    /// <summary>
    /// This timer gets no interval here. When it ticks, it marks the selected row read and
    /// refreshes the cached view of that row.
    /// </summary>
    private readonly System.Windows.Forms.Timer _markReadTimer = new();
    private readonly System.Windows.Forms.Timer _checkTimer = new();
    /// <summary>
    /// Message views keyed by CacheKey(folder, row). SelectionChanged reads it to show a body at
    /// once, and the mark-read tick updates its WasRead flag.
    /// </summary>
    private readonly Dictionary<string, MessageView> _textCache = new();
    private readonly Dictionary<string, MimeKit.MimeMessage> _fullCache = new();
    private readonly Queue<string> _cacheOrder = new();
    private readonly Dictionary<string, string> _lastMoveTarget = new();
    private readonly Dictionary<string, (uint UidNext, int Unread)> _folderState = new();
    private readonly object _filedLock = new();
    private readonly Dictionary<MailConnection, Dictionary<string, string>> _oeNames = new();
    private readonly List<ListViewItem> _hiddenItems = new();
    private readonly System.Windows.Forms.Timer _updateTimer = new() { Interval = 60 * 1000 };
    private string _laterVersion = "";
    private readonly Dictionary<Keys, Func<Task>> _toolbarKeys = new();
    private string _typed = "";
    private DateTime _lastCompose = DateTime.MinValue;
    private string _lastFindText = "";
    /// <summary>
    /// With an initial and maximum count of 1, only one caller holds this semaphore at a time, so
    /// work that waits on it runs one after another.
    /// </summary>
    private readonly SemaphoreSlim _outboxGate = new(1, 1);
    /// <summary>
    /// Keys are compared ignoring case, so names that differ only in case share one entry.
    /// </summary>
    private readonly Dictionary<string, (DateTime When, bool Undo)> _scheduled = new(StringComparer.OrdinalIgnoreCase);
    private readonly System.Windows.Forms.Timer _scheduleTimer = new() { Interval = 2000 };

    public MainForm()
    {
        Text = "TalkMail";
        Size = new Size(1150, 780);
        StartPosition = FormStartPosition.CenterScreen;
        // MessageBoxFont can be null, so the form keeps its current font in that case.
        Font = SystemFonts.MessageBoxFont ?? Font;
        // KeyPreview lets the form see keystrokes before the focused control does, which
        // ProcessCmdKey's global keys depend on.
        KeyPreview = true;

        _tree.AccessibleName = "Folders";
        _list.AccessibleName = "Messages";
        _reader.AccessibleName = "Preview";
        _boldFont = new Font(_list.Font, FontStyle.Bold);
        ApplyTextSize();
        SetUpColumns();
        // The sorter gets the form itself so it can read the form's state when comparing rows.
        _list.ListViewItemSorter = new RowSorter(this);
        _tree.TabIndex = 0;
        _list.TabIndex = 1;
        _reader.TabIndex = 2;
        _right.Panel1.Controls.Add(_list);
        _right.Panel2.Controls.Add(_reader);
        // Both preview controls fill Panel2, and only one is visible at a time.
        _right.Panel2.Controls.Add(_web);
        _web.TabIndex = 2;
        _web.Navigating += (_, e) =>
        {
            if (e.Url == null) return;
            // "about:" is six characters, so what holds the rest of the URL. Blank pages and
            // in-page anchors such as about:#top may load. Anything else is cancelled.
            if (e.Url.Scheme == "about")
            {
                string what = e.Url.OriginalString.Length > 6
                    ? e.Url.OriginalString.Substring(6) : "";
                if (what.Length == 0
                    || what.StartsWith("blank", StringComparison.OrdinalIgnoreCase)
                    || what.StartsWith('#'))
                {
                    return;
                }
                e.Cancel = true;
                if (System.Text.RegularExpressions.Regex.IsMatch(
                    what, @"^[\w-]+(\.[\w-]+)+([/?#].*)?$"))
                {
                    OpenLink("https://" + what);
                }
                return;
            }
            // Every other scheme, http included, is cancelled in the browser and passed to
            // OpenLink.
            e.Cancel = true;
            OpenLink(e.Url.ToString());
        };
        _web.NewWindow += (_, e) =>
        {
            // New windows are always cancelled. The URL comes from the focused link, and if there
            // is none, from status text that starts with "http".
            e.Cancel = true;
            string? url = LinkUnderFocus();
            if (url == null)
            {
                string status = _web.StatusText;
                url = status != null && status.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                    ? status : null;
            }
            if (url != null) OpenLink(url);
        };
        _web.DocumentCompleted += (_, _) =>
        {
            HtmlElement? body = _web.Document?.Body;
            if (body != null)
            {
                // Key handlers on the page body catch Escape and F6 inside the document.
                // BeginInvoke defers the focus change until the browser has finished with the key.
                body.KeyDown += (_, k) =>
                {
                    if (k.KeyPressedCode == (int)Keys.Escape)
                    {
                        k.ReturnValue = false;
                        BeginInvoke(new Action(() => _list.Focus()));
                        return;
                    }
                    if (k.KeyPressedCode == (int)Keys.F6)
                    {
                        k.ReturnValue = false;
                        BeginInvoke(new Action(() =>
                        {
                            // Plain F6 goes to the folder tree when it is shown. Shift+F6, or a
                            // hidden tree, goes to the message list.
                            Control target = !k.ShiftKeyPressed && _settings.ShowFolderList
                                ? _tree : _list;
                            target.Focus();
                        }));
                    }
                };
            }
            // A one-shot request: focus moves into the page only on the first load after the flag
            // was set.
            if (!_focusWebWhenLoaded) return;
            _focusWebWhenLoaded = false;
            _web.Focus();
            _web.Document?.Body?.Focus();
        };
        _web.PreviewKeyDown += (_, e) =>
        {
            // Marking these keys as not input keys sends them to the form's ProcessCmdKey, so the
            // browser does not consume them.
            if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.F6) e.IsInputKey = false;
        };
        _outer.Panel1.Controls.Add(_tree);
        _outer.Panel2.Controls.Add(_right);
        // The splitter is set at Load, when the form has its real size; ApplyLayout then sizes the
        // inner splitter.
        Load += (_, _) => { _outer.SplitterDistance = 260; ApplyLayout(); };
        _statusStrip.Items.Add(_status);
        _statusStrip.Items.Add(_online);
        _status.Text = "Ready";

        MenuStrip menu = BuildMenu();
        BuildToolbar();
        // _outer is added first, so it is first in z-order and docked last. It therefore fills
        // whatever the toolbar, status strip and menu leave.
        Controls.Add(_outer);
        Controls.Add(_toolbar);
        Controls.Add(_statusStrip);
        Controls.Add(menu);
        MainMenuStrip = menu;
        _list.ContextMenuStrip = BuildMessageContextMenu();
        _tree.ContextMenuStrip = BuildFolderContextMenu();

        // Stop and then Start restarts the debounce. Selection changes made while the folders are
        // being rebuilt are ignored.
        _tree.AfterSelect += (_, _) => { if (!_rebuildingFolders) { _folderTimer.Stop(); _folderTimer.Start(); } };
        _tree.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; _list.Focus(); }
        };
        // The timer is stopped before the await so it fires only once per settled selection.
        _folderTimer.Tick += async (_, _) => { _folderTimer.Stop(); await OpenSelectedFolderAsync(); };
        // Only selection changes made while the list has focus count. Programmatic changes
        // elsewhere are handled when the list is entered.
        _list.SelectedIndexChanged += (_, _) => { if (_list.Focused) SelectionChanged(); };
        _list.Enter += (_, _) =>
        {
            Row? r = SelectedRow;
            // On entering the list, the preview is refreshed only if the selected row differs from
            // the one already shown.
            if (r != null && r.Uid != _shownUid) SelectionChanged();
        };
        _list.ColumnClick += (_, e) => SortByColumn(e.Column);
        _list.KeyDown += async (_, e) =>
        {
            // Enter with no modifiers opens the message, Ctrl+A selects every message, and
            // Ctrl+Space toggles the focused one.
            if (e.KeyCode == Keys.Enter && e.Modifiers == 0) { e.SuppressKeyPress = true; await OpenMessageAsync(); }
            else if (e.KeyCode == Keys.A && e.Control) { e.SuppressKeyPress = true; SelectAllMessages(); }
            else if (e.KeyCode == Keys.Space && e.Modifiers == Keys.Control)
            {
                e.SuppressKeyPress = true;
                ToggleMessageSelection();
            }
        };
        _list.KeyPress += (_, e) => { if (TypeToFind(e.KeyChar)) e.Handled = true; };
        _list.DoubleClick += async (_, _) => await OpenInWindowAsync();
        _previewTimer.Tick += async (_, _) => { _previewTimer.Stop(); await SelectionSettledAsync(); };
        _markReadTimer.Tick += (_, _) =>
        {
            _markReadTimer.Stop();
            Row? row = SelectedRow;
            if (row == null) return;
            UniqueId uid = row.Uid;
            // The read text is re-rendered only when the message marked read is still the one in
            // the preview, so a late tick never replaces another message's text.
            MarkRead(uid);
            if (_current != null && _textCache.TryGetValue(CacheKey(_current, row), out MessageView? view))
            {
                view.WasRead = true;
                if (_shownUid == uid)
                {
                    SetReaderText(MessageText.ForReading(
                        view, _settings.ShowRecipients, _settings.HideQuoteMarks));
                }
            }
        };
        // Each periodic check also sends.
        _checkTimer.Tick += async (_, _) => await CheckMailAsync(false, send: true);
        UpdateOnlineLabel();
        StartWebKeyFilter();
    }

    private void ApplyLayout()
    {
        // Settings take effect by collapsing panes rather than removing controls.
        _outer.Panel1Collapsed = !_settings.ShowFolderList;
        _right.Orientation = _settings.PreviewBeside
            ? Orientation.Vertical : Orientation.Horizontal;
        _right.Panel2Collapsed = !_settings.ShowPreviewPane;
        // The splitter gets 45% of the pane with a floor of 200 (beside) or 150 (below). For
        // example, width 900 gives 405 and width 300 gives 200. A value the control rejects
        // throws, and the catch leaves the old distance in place.
        try
        {
            if (_settings.PreviewBeside)
            {
                _right.SplitterDistance = Math.Max(200, _right.Width * 45 / 100);
            }
            else
            {
                _right.SplitterDistance = Math.Max(150, _right.Height * 45 / 100);
            }
        }
        catch (Exception) { }
        _toolbar.Visible = _settings.ShowToolbar;
        _statusStrip.Visible = _settings.ShowStatusBar;

        bool asPage = _settings.PreviewAsWebPage;
        // Work is done only when the style actually changes. When switching to the page, the shown
        // message, or otherwise the current text, is rendered again so the browser does not stay
        // empty.
        if (_web.Visible != asPage)
        {
            _web.Visible = asPage;
            _reader.Visible = !asPage;
            // Switch the message that is showing, not just the one the
            // pane was last told about.
            if (asPage)
            {
                if (_shownView != null) ShowMessage(_shownView);
                else SetReaderText(_reader.Text);
            }
        }
    }

    /// The pane that holds the preview, whichever style it is in.
    private Control PreviewControl => _settings.PreviewAsWebPage ? _web : _reader;

    /// <summary>
    /// ContainsFocus is used for the browser because focus sits in its hosted document, not in the
    /// control itself.
    /// </summary>
    private bool PreviewFocused => _reader.Focused || _web.ContainsFocus;

    /// Load the web-page preview, remembering whether it has been read yet.
    private void SetWebPage(string html)
    {
        _webHtml = html;
        // The page counts as stale unless the browser already has focus when new content arrives.
        _webStale = !_web.ContainsFocus;
        _web.DocumentText = html;
    }

    /// The saved text size shown on the web page.
    private float PreviewFontSize => TextSizes[
        Math.Clamp(_settings.TextSize, 0, TextSizes.Length - 1)] + 2f;

    private void ApplyTextSize()
    {
        // Out-of-range saved sizes are clamped to the table, so any TextSize past the end uses the
        // last entry. The web page uses this size plus 2.
        float size = TextSizes[Math.Clamp(_settings.TextSize, 0,
            TextSizes.Length - 1)];
        _reader.Font = new Font(Font.FontFamily, size);
        _reader.Parent?.PerformLayout();   // Mono leaves a docked text box one line high after a font change
    }

    private void UpdateOnlineLabel()
    {
        _online.Text = _settings.WorkOffline ? "Working Offline" : "Working Online";
    }

    // Keys that work wherever the cursor is, even inside the preview or a
    // text box.
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // F6 and Shift+F6 cycle through the visible panes. With all three shown and focus in the
        // list, F6 gives (1+1+3)%3=2, the preview. Shift+F6 from the tree gives (0-1+3)%3=2 and
        // wraps to the preview. With no pane focused, the first pane is chosen.
        if (keyData == Keys.F6 || keyData == (Keys.F6 | Keys.Shift))
        {
            var order = new List<Control>();
            if (_settings.ShowFolderList) order.Add(_tree);
            order.Add(_list);
            if (_settings.ShowPreviewPane) order.Add(PreviewControl);
            int at = order.FindIndex(p => p.ContainsFocus);
            int step = keyData.HasFlag(Keys.Shift) ? -1 : 1;
            Control next = order[((at < 0 ? 0 : at + step) + order.Count) % order.Count];
            // The preview goes through FocusReader rather than a plain Focus call.
            if (next == PreviewControl) FocusReader();
            else next.Focus();
            return true;
        }
        if (PreviewFocused && keyData == Keys.Escape)
        {
            _list.Focus();
            return true;
        }
        // On a line with a link, Enter goes to it.
        if (_reader.Focused && keyData == Keys.Enter)
        {
            OpenLinkOnLine();
            return true;
        }
        // Escape in the preview returns to the list, while Escape in the list calls Stop.
        if (_list.Focused && keyData == Keys.Escape)
        {
            Stop();
            return true;
        }
        // The order is: extra keys, then toolbar keys, then menu shortcuts. Menu shortcuts are run
        // by hand only from the preview with Ctrl or Alt held. Everywhere else they fall through
        // to base.ProcessCmdKey.
        if (RunExtraKey(keyData)) return true;
        if (RunToolbarKey(keyData)) return true;
        if (PreviewFocused && (keyData & (Keys.Control | Keys.Alt)) != 0
            && RunMenuShortcut(keyData))
            return true;
        if (PreviewFocused && keyData == Keys.Delete) { Run(DeleteAsync); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private bool RunExtraKey(Keys keyData)
    {
        switch (keyData)
        {
            case Keys.Control | Keys.D: Run(DeleteAsync); return true;
            // Ctrl+Enter is left alone while the tree has focus. With or without Shift, Ctrl+comma
            // moves to the previous message and Ctrl+period to the next.
            case Keys.Control | Keys.Enter when !_tree.Focused: Run(() => MarkAsync(true)); return true;
            case Keys.Control | Keys.Oemcomma:
            case Keys.Control | Keys.Shift | Keys.Oemcomma: Run(() => MoveToMessageAsync(-1)); return true;
            case Keys.Control | Keys.OemPeriod:
            case Keys.Control | Keys.Shift | Keys.OemPeriod: Run(() => MoveToMessageAsync(1)); return true;
            default: return false;
        }
    }

    /// Run a shortcut that is also on the menu.
    private bool RunMenuShortcut(Keys keys)
    {
        if (MainMenuStrip == null) return false;
        // The menu items are searched for one whose shortcut equals keys, and that item is clicked
        // so the key behaves like the menu command.
        ToolStripMenuItem? hit = FindShortcut(MainMenuStrip.Items, keys);
        if (hit == null) return false;
        hit.PerformClick();
        return true;
    }

    private bool RunDelete()
    {
        Run(DeleteAsync);
        return true;
    }


    // On the UI thread, so async continuations get back on it, and with
    // somewhere to put an error that escapes from an async void handler.
    private void Run(Func<Task> action) => _ = RunCore(action);

    private async Task RunCore(Func<Task> action)
    {
        try { await action(); }
        catch (Exception ex) { ShowError(ex); }
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Settings are pushed into the static speech, report and announcement helpers before
        // anything is spoken or played.
        ErrorReports.Automatic = _settings.SendErrorReports;
        ScreenReader.BackgroundSpeech = _settings.BackgroundSpeech;
        ScreenReader.VoiceRate = _settings.VoiceRate;
        ScreenReader.VoiceVolume = _settings.VoiceVolume;
        ScreenReader.VoiceName = _settings.VoiceName;
        OnScreen.Enabled = _settings.ShowAnnouncements;
        ApplyHideKey(true);
        ScreenReader.BackgroundNotify = text =>
        {
            // Background announcements are marshalled onto the UI thread with BeginInvoke and
            // dropped if the window has no handle yet.
            if (IsHandleCreated) BeginInvoke(new Action(() => ShowSpeechToast(text)));
        };
        Sounds.Register();
        Sounds.CreateFolder();
        Sounds.PlayWelcome(_settings);
        LocalStore.EnsureBuiltIn();
        SetUpTrayAndCalendar();
        StartScheduleTimer();
        string? kept = Program.RestoredFrom;
        if (kept != null)
        {
            // Posted with BeginInvoke, so the restore notice appears after startup continues
            // rather than blocking it.
            BeginInvoke(new Action(() => MessageBox.Show(this,
                "Your TalkMail backup has been restored.\r\n\r\n" +
                "What TalkMail had before is kept in this folder, in case you need it:\r\n" + kept +
                "\r\n\r\nOn a new computer, TalkMail asks for each account's password the first time it connects.",
                "Restore - TalkMail", MessageBoxButtons.OK, MessageBoxIcon.Information)));
        }
        ClearReader("No message selected.");

        // Each account gets one connection, in the order the accounts are saved.
        foreach (Account account in _settings.Accounts)
            _connections.Add(new MailConnection(account, _settings));

        Text = Settings.Identity.Length > 0 ? "TalkMail - " + Settings.Identity : "TalkMail";
        ApplyCheckTimer();
        Updater.CleanUp();
        // The update question is asked once. The answer and the fact that it was asked are saved
        // together.
        if (!_settings.AskedAboutUpdates)
        {
            _settings.CheckForUpdates = MessageBox.Show(this,
                "Should TalkMail check for new versions? It looks when " +
                "it starts and every 6 hours, and tells you with a Windows " +
                "notification.\r\n\r\n" +
                "If you choose Yes, TalkMail asks updates.example whether " +
                "there is a new version. Only TalkMail's version number is " +
                "sent; nothing about you or your mail. TalkMail always asks " +
                "before installing anything.\r\n\r\n" +
                "You can change this any time in Tools, Options, General, " +
                "and check yourself with Help, Check for updates.",
                "Updates - TalkMail", MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                == DialogResult.Yes;
            _settings.AskedAboutUpdates = true;
            _settings.Save();
        }
        // Update checks are started without waiting for them.
        if (_settings.CheckForUpdates) _ = ScheduleUpdateChecksAsync();
        StartWithWindows.KeepPathCurrent();
        BuildTree();

        // With no accounts there is nothing to connect or watch, so the welcome runs and startup
        // ends here.
        if (_connections.Count == 0)
        {
            SelectStartNode();
            await WelcomeAsync();
            return;
        }

        ApplyWatchers();

        // Connect all accounts in parallel, not one after the other.
        await Task.WhenAll(_connections.Where(c => !c.Account.Pop3)
            .Select(c => AddAccountNodeAsync(c)).ToList());
        SelectStartNode();
        BeginInvoke(new Action(async () =>
        {
            // Rules run after the handler has returned. Their errors are logged instead of shown.
            try { await CheckRules(true); } catch (Exception ex) { Log.Error(ex, "OnShown"); }
        }));
        if (_settings.SendReceiveAtStartup)
            await CheckMailAsync(false, send: true);
    }

    private void SetReaderText(string text)
    {
        _reader.Text = text;
        // The caret goes back to the start and the view scrolls there, so each new text is read
        // from its first line.
        _reader.Select(0, 0);
        _reader.ScrollToCaret();
        // In web-page mode the same text is also wrapped as a page, so both controls stay in step.
        if (_settings.PreviewAsWebPage) SetWebPage(MessageText.TextAsWebPage(text, PreviewFontSize));
    }

    /// Show a message the way the Preview setting says: the real words
    /// inline, or a web page to read in your screen reader's browse mode.
    private void ShowMessage(MessageView v)
    {
        // The view is remembered so ApplyLayout can render it again when the preview style
        // changes.
        _shownView = v;
        _readerHasMessage = true;
        _reader.Text = MessageText.ForReading(v, _settings.ShowRecipients, _settings.HideQuoteMarks);
        _reader.Select(0, 0);
        _reader.ScrollToCaret();
        if (_settings.PreviewAsWebPage)
        {
            SetWebPage(MessageText.ForWebPage(
                v, _settings.ShowRecipients, _settings.ShowInternetPictures,
                PreviewFontSize, _settings.SendMailLinks));
        }
    }

    // Preview pane: plain text, or a web page to read in browse mode.
    private void TogglePreviewAsWebPage()
    {
        _settings.PreviewAsWebPage = !_settings.PreviewAsWebPage;
        _settings.Save();
        ApplyLayout();
        ScreenReader.Speak(this, _settings.PreviewAsWebPage
            ? "Preview pane: web page. Read messages in your screen reader's browse mode."
            : "Preview pane: plain text.", true);
    }

    private void ClearReader(string text)
    {
        // Clearing resets every marker of a shown message and stops any pending mark-read, so a
        // cleared pane never marks a message read.
        _shownView = null;
        _readerHasMessage = false;
        _shownUid = null;
        _markReadTimer.Stop();
        SetReaderText(text);
    }

    private void ShowStartPage()
    {
        _current = null;
        _list.Items.Clear();
        _hiddenItems.Clear();
        var lines = new List<string>
        {
            "TalkMail " + Updater.CurrentDisplay + (Settings.Identity.Length > 0 ? " for " + Settings.Identity : ""), ""
        };
        foreach (var node in AccountNodes())
            if (node.Tag is MailConnection con && InboxNode(con) is { } inbox)
                lines.Add(con.Account.Name + ": " + inbox.Text + ".");
        int local = LocalStore.Unread("Inbox");
        if (local > 0) lines.Add($"Local Folders: Inbox ({local} unread).");
        int queued = LocalStore.Count("Outbox");
        if (queued > 0)
            lines.Add("There " + (queued == 1 ? "is 1 message" : $"are {queued} messages") + " in your Outbox.");
        lines.AddRange(new[]
        {
            "",
            "E-mail:",
            "Create a new mail message: Ctrl+N.",
            "Read mail: Ctrl+I goes to your Inbox.",
            "Send and receive: Ctrl+M.",
            "",
            "Contacts:",
            "Open the Address Book: Ctrl+Shift+B.",
            "Find people: Ctrl+E.",
            "",
            "Find a message: Ctrl+Shift+F. Go to a folder: Ctrl+Y.",
            "Help: F1."
        });
        ClearReader(string.Join("\r\n", lines));
        Text = "TalkMail";
        SetStatus("TalkMail");
    }

    private void SelectionChanged()
    {
        // Re-selecting the message already shown does nothing, so its text and mark-read timer are
        // not reset.
        if (SelectedRow is { } sel && sel.Uid == _shownUid && _readerHasMessage) return;
        _markReadTimer.Stop();
        if (SelectedRow is { } row)
        {
            // If the message's body is already in memory, show it straight
            // away; the short timer existed only to avoid fetching a body
            // for every message you pass through.
            if (_settings.PreviewWholeMessage && _current != null
                && _textCache.TryGetValue(CacheKey(_current, row), out MessageView? cached))
            {
                ShowMessage(cached);
                _shownUid = row.Uid;
                StartMarkReadTimer();
            }
            else
            {
                MimeKit.MailboxAddress? from = row.Summary.Envelope?.From.Mailboxes.FirstOrDefault();
                ClearReader(MessageText.FromLine(from?.Name ?? "", from?.Address ?? ""));
            }
        }
        else
        {
            ClearReader(_list.Items.Count > 0 ? "No message selected." : "There are no items in this view.");
        }
        // The preview timer is restarted on every change, whatever branch ran above.
        _previewTimer.Stop();
        _previewTimer.Start();
    }

    private async Task SelectionSettledAsync()
    {
        FolderTag? tag = _current;
        // Both the folder and the selection may have changed during the 80 ms wait, so both are
        // read again here.
        if (tag == null || _list.SelectedItems.Count == 0) return;
        var item = _list.SelectedItems[0];
        var row = (Row)item.Tag!;
        // A zero-second delay in "when selected" mode marks the message read right here instead of
        // through the timer.
        if (_settings.MarkRead == MarkReadMode.WhenSelected && _settings.MarkReadSeconds == 0)
            MarkRead(row.Uid);
        // The body is fetched only when the row isn't already shown, and the mark-read timer
        // starts only if ShowRowAsync reports success.
        if (_settings.PreviewWholeMessage && (row.Uid != _shownUid || !_readerHasMessage))
        {
            if (await ShowRowAsync(tag, row))
                StartMarkReadTimer();
        }
        // Prefetching is started from the selected item's index and is not awaited.
        PrefetchAroundAsync(tag, _list.Items.IndexOf(item));
    }
}

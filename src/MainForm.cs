/*
 * Keeps TalkMail running from the system tray, toggles it with a global hide-and-show key, and
 * handles calendar reminders and meeting invitations that arrive by mail. SetUpTrayAndCalendar
 * builds the tray menu and icon, hooks minimizing, and starts the reminder timer, which sends
 * scheduled mail and then shows due reminders on each tick. It also starts a background thread
 * that brings the window forward when a second launch signals. The _exiting and _hiddenToTray
 * flags are shared by HideToTray, ShowFromTray, ExitTalkMail and CloseHidesInTray, so a real exit
 * is not turned into a hide. The meeting commands read the invitation in the message on screen,
 * send any reply through SendCalendarMailAsync (or the Outbox), and then update the Calendar
 * store.
 */
using System.Text;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using MimeKit;

namespace TalkMail;

public partial class MainForm : Form
{
    /// <summary>
    /// 150 * 1024 evaluates to 153,600; the constant is a uint, not an int.
    /// </summary>
    private const uint WholeMessageLimit = 150 * 1024;
    private const int FirstBatch = 40;     // enough to start working right away
    private const int LaterBatch = 150;     // then the rest, 150 at a time

    /// <summary>
    /// Used through ListRequest, so only these headers come back with each list summary, and any
    /// header not named here is missing at list time. The set mixes HeaderId members with plain
    /// header names.
    /// </summary>
    private static readonly HeaderSet ListHeaders = new()
    {
        HeaderId.Subject, HeaderId.From, HeaderId.To, HeaderId.Cc, HeaderId.Date,
        HeaderId.ReplyTo, HeaderId.Sender, HeaderId.MessageId, HeaderId.References, HeaderId.InReplyTo,
        HeaderId.ListUnsubscribe,
        "Return-Path", "X-Original-To", "Delivered-To", "Disposition-Notification-To",
        "Importance", "Priority", "X-Priority",
        "Authentication-Results", "Received-SPF", "ARC-Authentication-Results", "X-MS-Exchange-Organization-AuthAs",
        "Content-Type", "Content-Transfer-Encoding", "Content-ID", "Received"
    };
    /// <summary>
    /// The envelope, body structure, flags, date, size and labels for the list come back with each summary, with no message body.
    /// </summary>
    private static readonly MessageSummaryItems ListItems = MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope | MessageSummaryItems.BodyStructure | MessageSummaryItems.Flags |
                                                            MessageSummaryItems.InternalDate | MessageSummaryItems.Size |
                                                            MessageSummaryItems.GMailLabels;
    private bool _webStale;
    private bool _focusWebWhenLoaded;
    private bool _readerHasMessage;
    private MessageView _shownView = MessageView.Empty;
    private FolderTag? _current;
    private bool _rebuildingFolders;
    private CancellationTokenSource? _folderCancel;   // stops the folder in view when you move on
    private CancellationTokenSource? _previewCancel;  // stops an unfinished preview/read
    private CancellationTokenSource? _prefetchCancel; // stops downloading surrounding messages
    private UniqueId? _shownUid;
    private bool _checking;                           // a check is running
    private bool _checkAgain;                         // ...and you asked for another afterwards
    private bool _checkAgainSend;                     // ...and it should send first too
    private NotifyIcon? _tray;
    private CalendarForm? _calendar;
    private ReminderForm? _reminders;
    /// <summary>
    /// Set only by ExitTalkMail, so that CloseHidesInTray lets that close go through even when
    /// closing would normally hide to the tray.
    /// </summary>
    private bool _exiting;
    /// <summary>
    /// Set by HideToTray and cleared by ShowFromTray.
    /// </summary>
    private bool _hiddenToTray;
    /// <summary>
    /// The null! only quiets the nullable warning, so this must be assigned before anything reads
    /// it.
    /// </summary>
    private Font _boldFont = null!;
    private string? _findDescription;
    private Encoding? _encoding;
    /// <summary>
    /// Five sizes, in ascending order.
    /// </summary>
    private static readonly float[] TextSizes = { 8f, 9f, 10f, 12f, 14f };
    public static readonly string[] AllColumns = { "From", "To", "Subject", "Received", "Sent", "Size", "Account" };
    private TreeNode? _rootNode;
    private TreeNode? _localNode;
    /// <summary>
    /// Every entry is lower case, so a comparison against a folder name must lower-case the name or
    /// ignore case to match.
    /// </summary>
    private static readonly string[] NotWatchedNames = { "sent", "sent items", "sent messages", "sent mail", "drafts", "trash", "deleted items", "deleted messages", "bin", "junk", "junk e-mail", "spam", "outbox", "archive", "all mail" };
    private Dictionary<string, int> _filedNew;
    private bool _checkingForUpdates;
    private UpdateInfo? _pendingUpdate;
    private UpdateInfo? _toastInfo;
    private bool _toastHooked;

    /// <summary>
    /// One string whose sections are separated by blank lines (\r\n\r\n) and headed by capitalised
    /// titles.
    /// </summary>
    private const string HelpText =
        "TalkMail looks and works like Outlook Express 6.\r\n\r\n" +
        "THE MAIN WINDOW\r\n" +
        "Folder list on the left: TalkMail (the start page), Local Folders (Inbox, Outbox, Sent Items, Deleted Items, Drafts and your own folders, kept on this computer), then each IMAP account with its Inbox, Sent Items, Deleted Items, Drafts, Junk E-mail and other folders.\r\n" +
        "Message list at the top right, with columns Status, From, Subject, Received and Size. Change them with View, Columns. Click a column heading, or use View, Sort By, to sort.\r\n" +
        "Preview pane underneath: shows the whole message as you arrow through the list.\r\n" +
        "F6 and Shift+F6, or Tab and Shift+Tab: move between the folder list, message list and preview pane.\r\n" +
        "Enter on a folder: go to its messages. Enter on a message: move into it. Escape in the message: back to the list.\r\n" +
        "Enter on a line with a web link in the message: open the link. Applications key: more choices.\r\n\r\n" +
        "TOOLBAR KEYS (they work even when View, Toolbar is off)\r\n" +
        "Alt+C Create Mail. Alt+R Reply. Alt+L Reply All. Alt+W Forward. Alt+P Print. Alt+D Delete. Alt+S Send/Recv. Alt+A Addresses. Alt+I Find.\r\n\r\n" +
        "FILE MENU\r\n" +
        "Ctrl+N new message. Ctrl+Shift+E new folder. Ctrl+O open the message in its own window. Ctrl+S save the message. Ctrl+Shift+S save attachments.\r\n" +
        "Ctrl+P print. Alt+Enter properties. F2 rename a folder. Import and Export: Address Book and Messages. Identities: separate mail for each person. Work Offline.\r\n" +
        "Back Up TalkMail: your accounts (without passwords), rules, Local Folders, address book, calendar, quick replies and settings in one file. Restore TalkMail from a Backup puts them back.\r\n\r\n" +
        "EDIT MENU\r\n" +
        "Ctrl+Z Undo Send: for a few seconds after sending (10 at first; Tools, Options, Send), brings the message back to change it.\r\n" +
        "Ctrl+Shift+F find messages (the first Look in choice searches every folder in every account). F3 find text in this message (F3 again finds the next one). Ctrl+E find people.\r\n" +
        "Ctrl+Shift+V move to a folder. Copy to Folder. Delete or Ctrl+D delete. Empty Deleted Items. Purge Deleted Messages.\r\n" +
        "Ctrl+Q or Ctrl+Enter mark as read. Ctrl+Shift+Q mark as unread. Ctrl+T mark conversation as read. Ctrl+Shift+A mark all read.\r\n\r\n" +
        "VIEW MENU\r\n" +
        "Current View: show all, hide read, hide read or ignored, group by conversation. Sort By (Ctrl+Shift+1 Received, Ctrl+Shift+2 From, Ctrl+Shift+3 Subject, Ctrl+Shift+4 unread first, Ctrl+Shift+5 Size). Ctrl+Shift+C columns on or off. Columns. Layout. Toolbar. Status Bar. Text Size. Encoding.\r\n" +
        "Ctrl+< previous message. Ctrl+> next message. Ctrl+U next unread message. Ctrl+Shift+U next unread conversation. Ctrl+J next unread folder.\r\n" +
        "Ctrl+Y go to folder. Ctrl+I go to the Inbox. Ctrl+Shift+I All Inboxes: the newest mail of every account in one list. Message Reminders.Ctrl+1 mail (Inbox), Ctrl+2 calendar, Ctrl+3 contacts. Esc stop. F5 refresh (send and receive, and reload the folder). Ctrl+F5 reload the folder.\r\n\r\n" +
        "TOOLS MENU\r\n" +
        "Ctrl+M send and receive all. Receive All, Send All, or one account. Check Mail Sounds turns the checking sounds on or off (off: only the send and receive sounds play). Synchronize All. Ctrl+Shift+B Address Book. Add Sender to Address Book.\r\n" +
        "Message Rules, Mail: move, copy, delete, forward, flag or mark mail as it arrives. Blocked Senders List. Accounts. Options.\r\n\r\n" +
        "MESSAGE MENU\r\n" +
        "Ctrl+R reply to sender. Ctrl+Shift+R reply to all. Ctrl+F forward. Forward As Attachment. Create Rule From Message. Ctrl+Shift+K block the sender. Ctrl+Shift+L unsubscribe from a mailing list. Ctrl+Shift+M remind me later about this message. Flag Message. Watch Conversation. Ignore Conversation.\r\n" +
        "Meeting Request: Ctrl+Shift+Y accept, Ctrl+Shift+T tentative, Ctrl+Shift+D decline, Remove from Calendar. New Meeting Request.\r\n\r\n" +
        "CALENDAR (Ctrl+2)\r\n" +
        "Ctrl+N new appointment. Ctrl+Shift+Q new meeting request. Enter opens, Delete deletes. Alt+Right and Alt+Left next and previous day, week or month. Ctrl+T today. Ctrl+G go to a date.\r\n" +
        "Ctrl+Alt+1 day, Ctrl+Alt+2 week, Ctrl+Alt+3 month, Ctrl+Alt+4 the next 60 days. Reminders play a sound and open a Reminders window: Dismiss, Snooze or Open Item.\r\n\r\n" +
        "TRAY\r\n" +
        "File, Hide to Tray (Ctrl+Shift+H) hides TalkMail; it keeps getting mail. Start TalkMail again, or press Windows+B and choose TalkMail, to bring it back. Tools, Options, General can make minimizing or closing hide it too.\r\n\r\n" +
        "WRITING A MESSAGE\r\n" +
        "Alt+S or Ctrl+Enter send. Ctrl+Shift+Enter Send At a time you choose. Ctrl+S save to Drafts. File, Send Later puts it in the Outbox. Ctrl+Shift+Q insert a quick reply; Insert, Save as Quick Reply. Tools, Quick Replies in the main window manages them.Ctrl+K check names against the Address Book. F7 spelling. Ctrl+Shift+B Address Book.\r\n" +
        "Toolbar keys: Alt+S Send, Alt+A Attach, Alt+G Voice Message, Alt+K Check names, Alt+L Spelling, Alt+N Recipients, Alt+P Priority. Alt+D goes to the attachments list.\r\n" +
        "View, All Headers shows Bcc. Insert: File Attachment, Text from File, Signature, Voice Message (Ctrl+Shift+V). Message, Set Priority. Tools, Request Read Receipt. Escape closes.\r\n" +
        "In the voice recorder: Alt+R records and stops, Alt+P plays it back, Alt+A attaches it.\r\n\r\n" +
        "OPTIONS (Tools, Options)\r\n" +
        "General, Read, Receipts, Send, Compose, Signatures, Spelling, Maintenance, Sounds and Updates. Sounds can be TalkMail's own sounds or Windows' notify sounds from any Windows version, and the two checking sounds can be turned off.";

    private long _typedAt;
    private const string EverywhereChoice = "Every folder in every account (and Local Folders)";
    /// <summary>
    /// A custom X- header name, internal so other classes can read or write the same header.
    /// </summary>
    internal const string SendAtHeader = "X-TalkMail-Send-At";
    internal const string UndoHeader = "X-TalkMail-Undo";
    private bool _scheduleBusy;
    private bool _sendingBeforeExit;
    private string? _undoFile;
    /// <summary>
    /// One static client, shared by every unsubscribe request rather than created per call.
    /// </summary>
    private static readonly HttpClient UnsubscribeHttp = new();
    /// <summary>
    /// 0x0100 and 0x0104 are the standard Win32 key-down messages; the SYS form arrives for keys
    /// pressed with Alt.
    /// </summary>
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_SYSKEYDOWN = 0x0104;
    private WebKeyFilter? _webKeyFilter;

    /// <summary>
    /// Each read builds a new FetchRequest that pairs ListItems with ListHeaders, so no caller ever
    /// changes a shared request object.
    /// </summary>
    private static FetchRequest ListRequest => new(ListItems) { Headers = ListHeaders };

    /// <summary>
    /// Called once during setup. Its order matters: the tray exists before the timer or the
    /// show-signal thread can call ShowFromTray.
    /// </summary>
    private void SetUpTrayAndCalendar()
    {
        var menu = new ContextMenuStrip();
        // Each menu item runs its action on click; the & in the text marks the item's access key.
        void add(string text, Action a)
        {
            var item = new ToolStripMenuItem(text);
            item.Click += (_, _) => a();
            menu.Items.Add(item);
        }
        add("&Show TalkMail", ShowFromTray);
        // Each tray command first shows the window so that the command's own dialogs have a
        // visible owner.
        add("&Check Mail", () => { ShowFromTray(); CheckMail(); });
        add("&New Message", () => { ShowFromTray(); NewMessage(); });
        add("C&alendar", () => { ShowFromTray(); ShowCalendar(); });
        menu.Items.Add(new ToolStripSeparator());
        add("E&xit", ExitTalkMail);

        // Uses the form's own icon. The icon stays visible the whole time, not just while the
        // window is hidden.
        _tray = new NotifyIcon
        {
            Icon = Icon,
            Text = "TalkMail",
            Visible = true,
            ContextMenuStrip = menu
        };
        // Only the left button shows the window; a right click falls through to the context menu.
        _tray.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) ShowFromTray(); };
        _tray.DoubleClick += (_, _) => ShowFromTray();

        Resize += (_, _) =>
        {
            // A minimize becomes a hide only when MinimizeToTray is on; otherwise it is left as an
            // ordinary minimize.
            if (WindowState == FormWindowState.Minimized && _settings.MinimizeToTray)
                HideToTray();
        };

        // Scheduled sends: when the time comes, send without anyone asking.
        _reminderTimer.Tick += (_, _) =>
        {
            // Each tick runs scheduled sends first, then reminders.
            SendScheduledDue();
            CheckReminders();
        };
        _reminderTimer.Start();
        // Queued rather than called, so this first check runs on the UI thread once setup has
        // returned.
        BeginInvoke(new Action(CheckReminders));     // the ones that came due while TalkMail was closed

        // A second launch of TalkMail (a desktop shortcut, or starting TalkMail on purpose while
        // it's already running in the tray) doesn't start a second copy: it brings this one here.
        var signal = Program.ShowSignal;
        // With no signal object, no watcher thread is started.
        if (signal != null)
            new Thread(() =>
            {
                // WaitOne blocks this background thread until another launch sets the signal. Each
                // wake marshals one ShowFromTray onto the UI thread, and an
                // InvalidOperationException from BeginInvoke ends the loop. IsBackground keeps the
                // thread from holding the process open.
                while (signal.WaitOne())
                {
                    try { BeginInvoke(new Action(ShowFromTray)); }
                    catch (InvalidOperationException) { return; }
                }
            }) { IsBackground = true, Name = "TalkMail show signal" }.Start();

        // Deferred so that the hide happens after the form has shown; false keeps it silent at
        // startup.
        if (_settings.StartInTray)
            BeginInvoke(new Action(() => HideToTray(false)));
    }

    // The tray menu's commands, and the scheduled sends its timer makes.
    private void CheckMail() => Run(() => CheckMailAsync(true, true, true));
    private void NewMessage() => Compose();
    /// <summary>
    /// The returned task is discarded, so nothing here waits for it or sees its exceptions.
    /// </summary>
    private void SendScheduledDue() => _ = ScheduleTickAsync();

    // ---- hiding TalkMail in the system tray ---------------------------------

    private void HideToTray(bool speak = true)
    {
        // The flag is set before Hide, so code reacting to the hide already sees TalkMail as in
        // the tray.
        _hiddenToTray = true;
        Hide();                                      // leave the taskbar, keep getting mail
        // The spoken hint names the key when one is set, and otherwise describes the other two
        // ways back.
        if (speak)
            ScreenReader.Speak(this, _settings.HideKey != Keys.None
                ? "TalkMail is in the tray. Press " + HideKey.Name(_settings.HideKey) + " to bring it back."
                : "TalkMail is in the tray. To bring it back, start TalkMail again, or press Windows+B and choose TalkMail.", true);
    }

    /// <summary>Registers the hide-and-show key (or tells you that another program owns it, and offers to choose another).</summary>
    internal void ApplyHideKey(bool atStart)
    {
        Keys keys = _settings.HideKey;
        // On success nothing more happens. On failure the user may pick a new key, which is saved
        // and retried through a recursive call. That loop repeats until registration succeeds or
        // the user answers No or cancels the dialog.
        if (HideKey.Register(Handle, keys))
        {
            Log.Info("Hide and show key: " + HideKey.Name(keys));
            return;
        }
        Log.Info("Hide and show key " + HideKey.Name(keys) + " is used by another program");
        if (MessageBox.Show(this, HideKey.Name(keys) + " is already used by another program, so TalkMail can't use it to hide and show itself.\r\n\r\n" +
            "Do you want to choose another key now? (You can also do it later in Tools, Options, General.)",
            "Hide and show key - TalkMail", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;
        using var dialog = new HideKeyDialog(keys);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        _settings.HideKey = dialog.Keys;
        _settings.Save();
        ApplyHideKey(atStart);
    }

    /// <summary>The hide-and-show key, from anywhere: hide to the tray, or bring TalkMail back.</summary>
    protected override void WndProc(ref Message m)
    {
        // The hotkey toggles: it hides only when the window is visible, not minimized, and in
        // front. In every other case it shows the window, so pressing the key while TalkMail sits
        // behind another program brings it forward instead of hiding it. Returning early keeps the
        // message from reaching base.WndProc.
        if (m.Msg == HideKey.WM_HOTKEY && (int)m.WParam == HideKey.Id)
        {
            Log.Info("Hide and show key pressed (visible " + Visible + ", in front " + ScreenReader.AppInFront() + ")");
            if (Visible && WindowState != FormWindowState.Minimized && ScreenReader.AppInFront())
                HideToTray();
            else
                ShowFromTray();
            return;
        }
        base.WndProc(ref m);
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        // Unregistered while Handle is still valid, before the base class destroys it.
        HideKey.Unregister(Handle);
        base.OnHandleDestroyed(e);
    }

    internal void ShowFromTray()
    {
        _hiddenToTray = false;
        // Steps in order: show if hidden, restore if minimized, then activate. Focus goes to the
        // message list only when focus isn't already inside the form, so a focused control is not
        // disturbed.
        if (!Visible) Show();
        if (WindowState == FormWindowState.Minimized)
            WindowState = FormWindowState.Normal;
        Activate();
        BringToFront();
        if (!ContainsFocus) _list.Focus();
        // Activate alone may not take the front from another program, which is why this follows.
        ForceForeground();
    }

    // Windows only lets a program take the front from another program when that program has just had input.
    // A second launch of the same program doesn't count, so attach its thread to the one that does, first.
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr processId);
    [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool AttachThreadInput(uint attach, uint attachTo, bool on);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool BringWindowToTop(IntPtr hWnd);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool IsChild(IntPtr parent, IntPtr child);

    private void ForceForeground()
    {
        try
        {
            IntPtr fore = GetForegroundWindow();
            // If the window is already in front, nothing is attached or changed.
            if (fore == Handle) return;
            uint foreThread = GetWindowThreadProcessId(fore, IntPtr.Zero);
            uint mine = GetCurrentThreadId();
            // Attaches only when the foreground window is on a different thread and the attach
            // succeeds. The attached flag means the detach below undoes only an attach that really
            // happened.
            bool attached = foreThread != mine && AttachThreadInput(mine, foreThread, true);
            BringWindowToTop(Handle);
            SetForegroundWindow(Handle);
            if (attached) AttachThreadInput(mine, foreThread, false);
            // Any exception is swallowed, so the worst outcome is that the window stays behind.
            if (!ContainsFocus) _list.Focus();
        }
        catch (Exception)
        {
        }
    }

    private void ExitTalkMail()
    {
        // Set before Close so CloseHidesInTray does not cancel this close and hide the window
        // instead.
        _exiting = true;
        if (!Visible) Show();
        Close();
        // If something cancelled the close, the form is still alive, so the flag is reset and
        // later closes by hand can hide to the tray again.
        if (!IsDisposed) _exiting = false;
    }

    // Closing the window by hand hides TalkMail in the tray instead, when the settings ask for that.
    private bool CloseHidesInTray(FormClosingEventArgs e)
    {
        // Returns false, letting the close proceed, for a real exit, when CloseToTray is off, or
        // when the close did not come from the user (for example a Windows shutdown). Returning
        // true means the close was cancelled and the window hidden.
        if (_exiting || !_settings.CloseToTray || e.CloseReason != CloseReason.UserClosing) return false;
        e.Cancel = true;
        HideToTray();
        return true;
    }

    // The tray icon has to go before TalkMail closes, or it sits on in the tray with nothing behind it.
    private void TearDownTray()
    {
        // The timer stops first so no scheduled send or reminder tick fires while the window is
        // going away. Visible is set to false before Dispose.
        _reminderTimer.Stop();
        if (_tray != null)
        {
            _tray.Visible = false;
            _tray.Dispose();
            _tray = null;
        }
    }

    /// <summary>Brings TalkMail out of the tray and to the Inbox.</summary>
    internal void ShowMail()
    {
        ShowFromTray();
        GoToInbox();
    }

    /// <summary>Brings the calendar to the front, starting on the day given or on today.</summary>
    internal void ShowCalendar(DateTime? day = null)
    {
        // Created on first use and again after the old form is disposed, so a closed calendar
        // reopens fresh.
        if (_calendar == null || _calendar.IsDisposed)
            _calendar = new CalendarForm(this, _settings);
        // With no day given, an existing calendar keeps the day it was showing.
        if (day != null)
            _calendar.GoToDay(day.Value);
        if (!_calendar.Visible) _calendar.Show();
        if (_calendar.WindowState == FormWindowState.Minimized) _calendar.WindowState = FormWindowState.Normal;
        _calendar.Activate();
        _calendar.FocusList();
    }

    /// <summary>The send-and-receive pair to use for mail you create from the calendar.</summary>
    internal Account? DefaultAccount()
    {
        // Returns null when there is no default sending account.
        return DefaultSendingAccount()?.Account;
    }

    /// <summary>A new appointment on today, ready to type.</summary>
    private void NewAppointmentFromMail(bool meeting)
    {
        using var f = new AppointmentForm(this, _settings, null, meeting, DateTime.Today);
        if (f.ShowDialog(this) != DialogResult.OK || f.Result == null) return;
        // The save is fire-and-forget; this method returns as soon as the dialog closes.
        _ = SaveAppointmentAsync(f.Result, null, this);
    }

    // ---- reminders ----------------------------------------------------------

    /// <summary>Shows the reminders that have come due, with a sound, in the Reminders window.</summary>
    private void CheckReminders()
    {
        List<Occurrence> due;
        try
        {
            // A failure is logged and this check is skipped; the next timer tick tries again.
            due = Calendar.DueReminders(DateTime.Now);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "CheckReminders");
            return;
        }
        if (due.Count == 0) return;
        if (_reminders == null || _reminders.IsDisposed)
            _reminders = new ReminderForm(this);
        // Only the occurrences that Add returns count. When it returns none, no sound plays and
        // the window is not brought forward. Example: with three newly added, the speech is
        // "Reminder: <first line>. And 2 more."
        List<Occurrence> added = _reminders.Add(due);
        if (added.Count == 0) return;
        Sounds.Play(SoundEvent.Reminder, _settings);
        if (!_reminders.Visible) _reminders.Show();
        _reminders.Activate();
        ScreenReader.Speak(_reminders, "Reminder: " + ReminderForm.Line(added[0]) +
            (added.Count > 1 ? ". And " + (added.Count - 1) + " more." : "."), true);
    }

    /// <summary>Are the same people invited in both lists, whatever the order?</summary>
    private static bool SamePeople(List<Attendee> a, List<Attendee> b)
    {
        // Addresses are lower-cased and sorted before comparing, so order and case don't matter
        // but counts do: [a, a, b] and [a, b, b] are not the same people.
        var x = a.Select(p => p.Email.ToLowerInvariant()).OrderBy(x => x);
        var y = b.Select(p => p.Email.ToLowerInvariant()).OrderBy(x => x);
        return x.SequenceEqual(y);
    }

    // ---- scheduling a meeting -----------------------------------------------

    /// <summary>The send-and-receive pair a given account mails from.</summary>
    private MailConnection? ConnectionFor(string accountId)
    {
        // If the account id matches no connection, the default sending account is used; the result
        // is null only when neither exists.
        return _connections.FirstOrDefault(c => c.Account.Id == accountId) ?? DefaultSendingAccount();
    }

    /// <summary>Removes an appointment. If it came from a meeting you organized, its people are told.
    /// If it came from someone else's invitation, the organizer is told you aren't coming.</summary>
    internal async Task DeleteAppointmentAsync(Appointment a, IWin32Window owner)
    {
        // Cancellations are offered only to an organizer with attendees, and only when the meeting
        // ended less than a day ago or hasn't ended. Example: one that ended 20 hours ago is
        // offered; one that ended 2 days ago is not.
        if (a.IAmOrganizer && a.Attendees.Count > 0 && a.End > DateTime.Now.AddDays(-1))
        {
            if (MessageBox.Show(owner, "Send a cancellation to the " + a.Attendees.Count +
                (a.Attendees.Count == 1 ? " person" : " people") + " you invited?", "TalkMail",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                var conn = ConnectionFor(a.AccountId);
                if (conn != null)
                {
                    // Sequence is raised before the CANCEL is built, so the cancellation carries a
                    // higher sequence number than the invitation it replaces.
                    a.Sequence++;
                    await SendCalendarMailAsync(conn, Calendar.BuildRequest(a, conn.Account, "CANCEL", null), owner);
                }
            }
        }
        else if (!a.IAmOrganizer && a.OrganizerEmail.Length > 0 && a.MyResponse != "DECLINED" && a.End > DateTime.Now)
        {
            if (MessageBox.Show(owner, "Tell " + (a.OrganizerName.Length > 0 ? a.OrganizerName : a.OrganizerEmail) +
                " you won't be coming (send a decline)?", "TalkMail",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                var conn = ConnectionFor(a.AccountId);
                if (conn != null)
                {
                    // Replies from the first invited address that belongs to any configured
                    // account, falling back to the connection's own address.
                    string myEmail = a.Attendees.FirstOrDefault(p =>
                        _settings.Accounts.Any(acc => acc.Email.Equals(p.Email, StringComparison.OrdinalIgnoreCase)))?.Email
                        ?? conn.Account.Email;
                    await SendCalendarMailAsync(conn, Calendar.BuildReply(Calendar.InviteFor(a),
                        conn.Account, myEmail, "DECLINED", ""), owner);
                }
            }
        }
        // The appointment is removed in every case, whether the user answered No, nothing was
        // sent, or the send failed.
        Calendar.Remove(a.Uid);
        ScreenReader.Speak(this, "Deleted.", true);
    }

    /// <summary>Sends an invitation/cancellation/reply, or puts it in the Outbox to be sent later.</summary>
    private async Task<bool> SendCalendarMailAsync(MailConnection conn, MimeKit.MimeMessage m, IWin32Window owner)
    {
        // Offline, or with SendImmediately off, the message goes straight to the Outbox and this
        // counts as success.
        if (_settings.WorkOffline || !_settings.SendImmediately)
        {
            PutInOutbox(conn, m);
            ScreenReader.Speak(this, "Placed in the Outbox.", true);
            return true;
        }
        try
        {
            SetStatus("Sending...");
            await conn.SendAsync(m, default, true);
            Sounds.Play(SoundEvent.MessageSent, _settings);
            SetStatus("Ready");
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SendCalendarMailAsync");
            Sounds.Play(SoundEvent.MailError, _settings);
            SetStatus("Ready");
            // A failed send returns false even when the user chooses to put the message in the
            // Outbox.
            if (MessageBox.Show(owner, "It wasn't sent.\r\n\r\n" + Friendly(ex) +
                "\r\n\r\nPut it in the Outbox, to be sent the next time you Send and Receive?", "TalkMail",
                MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
                PutInOutbox(conn, m);
            return false;
        }
    }

    /// <summary>Accept / Tentative / Decline / Remove from calendar, for the message on screen.</summary>
    private async Task AnswerMeetingAsync(string partstat)
    {
        var msg = await GetFullAsync(null);
        if (msg == null) return;
        var inv = Calendar.ReadInvite(msg);
        // Only REQUEST, PUBLISH and ADD can be answered; any other method, such as CANCEL or
        // REPLY, is refused here.
        if (inv == null || inv.Method is not ("REQUEST" or "PUBLISH" or "ADD"))
        {
            ScreenReader.Speak(this, "This message isn't a meeting request.", true);
            return;
        }
        var item = inv.Item;

        // Answer with the account that was invited, so the organizer sees the right address.
        var me = item.Attendees.FirstOrDefault(p =>
            _settings.Accounts.Any(acc => acc.Email.Equals(p.Email, StringComparison.OrdinalIgnoreCase)));
        // Picks the connection in this order: one whose address matches the invited attendee, then
        // the current folder's connection, then the default sending account.
        var conn = (me != null
            ? _connections.FirstOrDefault(c => c.Account.Email.Equals(me.Email, StringComparison.OrdinalIgnoreCase))
            : null) ?? _current?.Conn ?? DefaultSendingAccount();
        if (conn == null)
        {
            MessageBox.Show(this, "Add an email account first (Tools, Accounts): answers are sent by email.", "TalkMail");
            return;
        }
        string myEmail = me?.Email ?? conn.Account.Email;

        // Starts true so that cases with no reply to send (PUBLISH, ADD, or you as organizer)
        // still report normally.
        bool sent = true;
        // A reply goes out only for a REQUEST whose organizer is someone other than you.
        if (inv.Method == "REQUEST" && item.OrganizerEmail.Length > 0 &&
            !item.OrganizerEmail.Equals(myEmail, StringComparison.OrdinalIgnoreCase))
        {
            sent = await SendCalendarMailAsync(conn, Calendar.BuildReply(inv, conn.Account, myEmail, partstat, ""), this);
        }

        var existing = Calendar.Find(item.Uid);
        // A decline removes any stored copy. Every other answer saves the item with your response
        // and the answering account.
        if (partstat == "DECLINED")
        {
            if (existing != null) Calendar.Remove(item.Uid);
        }
        else
        {
            item.MyResponse = partstat;
            item.IAmOrganizer = false;
            item.AccountId = conn.Account.Id;
            // Keeps the reminder time already chosen for this meeting, or uses the default for a
            // new one.
            item.ReminderMinutes = existing?.ReminderMinutes ?? _settings.DefaultReminderMinutes;
            // Dismissed carries over only when the start time is unchanged, so a rescheduled
            // meeting reminds again.
            if (existing != null && existing.Start == item.Start)
                item.Dismissed = existing.Dismissed;
            var mine = item.Attendees.FirstOrDefault(p => p.Email.Equals(myEmail, StringComparison.OrdinalIgnoreCase));
            if (mine != null) mine.Status = partstat;
            Calendar.Save(item);
        }

        string who = item.OrganizerName.Length > 0 ? item.OrganizerName : item.OrganizerEmail;
        // Any partstat other than ACCEPTED or TENTATIVE is reported as a decline.
        string what = partstat switch
        {
            "ACCEPTED" => "Accepted. It's on your calendar",
            "TENTATIVE" => "Tentatively accepted. It's on your calendar",
            _ => "Declined" + (existing == null ? "" : " and taken off your calendar")
        };
        // ", and <who> was told" is added only for a REQUEST with a known organizer when sent is
        // true. Sent is also true when the reply was only put in the Outbox.
        ScreenReader.Speak(this, what + (inv.Method == "REQUEST" && sent && who.Length > 0 ? ", and " + who + " was told." : "."), true);
    }

    /// <summary>Removes the meeting this message is about from your calendar, without saying "declined".</summary>
    private async Task RemoveMeetingFromCalendarAsync()
    {
        // Accepts an invitation with any method and sends no mail; it only removes the stored
        // appointment.
        var msg = await GetFullAsync(null);
        if (msg == null) return;
        var inv = Calendar.ReadInvite(msg);
        if (inv == null) { ScreenReader.Speak(this, "This message isn't about a meeting.", true); return; }
        if (Calendar.Find(inv.Item.Uid) == null)
        {
            ScreenReader.Speak(this, "It isn't on your calendar.", true);
            return;
        }
        Calendar.Remove(inv.Item.Uid);
        ScreenReader.Speak(this, "Taken off your calendar.", true);
    }
}

/*
 * Builds the main form's menu bar and two context menus, one for messages and one for the folder
 * list, wiring each entry to a command method of the form. Menu items keep no state of their own:
 * check marks are set in DropDownOpening handlers from _settings, the current encoding or the
 * selected row each time a menu opens, so changes made elsewhere show up. The Send and Receive
 * submenu is rebuilt on each opening from the live account connections. The message context menu
 * uses its own local helper that catches errors from its commands and reports them through
 * ShowError.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using MimeKit;
using MimeKit.Text;

namespace TalkMail;

public partial class MainForm : Form
{
    /// <summary>
    /// Creates the whole menu bar in one pass. Items whose check state must be refreshed are first
    /// held in locals so the DropDownOpening handlers below can reach them. Item is used with
    /// Task-returning commands and Sync with void ones; where Keys.None comes with a trailing
    /// string, the named key is not registered by that entry and the string only names it.
    /// </summary>
    private MenuStrip BuildMenu()
    {
        // The menu is filled only at the end, in the order File, Edit, View, Tools, Message, Help.
        var menu = new MenuStrip();
        // Kept in a variable so the File menu's opening handler can set its check from
        // _settings.WorkOffline.
        var workOffline = Item("&Work Offline", Keys.None, () => ToggleOfflineAsync());
        // ── File ──
        var file = Sub("&File",
            Sub("&New",
                Sync("&Mail Message", Keys.Control | Keys.N, () => Compose()),
                Sync("&Contact...", Keys.None, () => NewContact()),
                Item("&Folder...", Keys.Control | Keys.Shift | Keys.E, async () => await NewFolderAsync(this)),
                Sync("&Appointment...", Keys.None, () => NewAppointmentFromMail(false)),
                Sync("Meeting &Request...", Keys.None, () => NewAppointmentFromMail(true))),
            Item("&Open", Keys.Control | Keys.O, OpenInWindowAsync),
            Item("Save &As...", Keys.Control | Keys.S, SaveAsAsync),
            Item("Save Attac&hments...", Keys.Control | Keys.Shift | Keys.S, ShowAttachmentsAsync),
            Sep(),
            Sub("Fol&der",
                Item("&New...", Keys.None, async () => await NewFolderAsync(this), "Ctrl+Shift+E"),
                Item("&Move...", Keys.None, () => MoveOrCopyFolderAsync(false)),
                Item("&Copy...", Keys.None, () => MoveOrCopyFolderAsync(true)),
                Item("&Rename...", Keys.F2, RenameFolderAsync),
                Item("&Delete", Keys.None, DeleteFolderAsync, "Delete in the folder list"),
                Sep(),
                Item("Com&pact", Keys.None, () => CompactAsync(false)),
                Item("Compact &All Folders", Keys.None, () => CompactAsync(true))),
            Sep(),
            Sub("&Import", Sync("&Address Book...", Keys.None, ImportAddressBook),
                Item("&Messages...", Keys.None, ImportMessagesAsync)),
            Sub("&Export", Sync("&Address Book...", Keys.None, ExportAddressBook),
                Item("&Messages...", Keys.None, ExportMessagesAsync)),
            Sep(),
            Item("&Print...", Keys.Control | Keys.P, PrintAsync),
            Sep(),
            Item("&Back Up TalkMail...", Keys.None, BackUpAsync),
            Item("Restore TalkMail from a Bac&kup...", Keys.None, RestoreAsync),
            Sep(),
            Sync("Switch Ide&ntity...", Keys.None, SwitchIdentity),
            Sub("Iden&tities", Sync("&Add New Identity...", Keys.None, AddIdentity),
                Sync("&Manage Identities...", Keys.None, ManageIdentities)),
            Sep(),
            Item("P&roperties", Keys.Alt | Keys.Enter, PropertiesAsync),
            Sep(),
            workOffline,
            Sync("&Hide to Tray", Keys.Control | Keys.Shift | Keys.H, () => HideToTray(true)),
            Sync("Exit and &Log Off Identity", Keys.None, ExitAndLogOff),
            Sync("E&xit", Keys.None, ExitTalkMail));
        // Re-reads the offline setting on every opening, because ToggleOfflineAsync or other code
        // may have changed it since the menu was last shown.
        file.DropDownOpening += (_, _) => workOffline.Checked = _settings.WorkOffline;

        // ── Edit ──
        var edit = Sub("&Edit",
            Item("&Undo Send", Keys.Control | Keys.Z, UndoSendAsync),
            Sep(),
            Sync("&Copy", Keys.None, CopyText, "Ctrl+C"),
            Sync("Select &All", Keys.None, SelectAllHere, "Ctrl+A"),
            Sync("Toggle Message Se&lection", Keys.None, ToggleMessageSelection, "Ctrl+Space"),
            Sep(),
            Sub("&Find",
                Item("&Message...", Keys.Control | Keys.Shift | Keys.F, FindMessageAsync),
                Sync("&Text in this Message...", Keys.F3, () => FindText(_lastFindText.Length > 0 && _reader.Focused)),
                Sync("&People...", Keys.Control | Keys.E, () => OpenContacts(true))),
            Sep(),
            Item("Mo&ve to Folder...", Keys.Control | Keys.Shift | Keys.V, () => MoveOrCopyToFolderAsync(false)),
            Item("Cop&y to Folder...", Keys.None, () => MoveOrCopyToFolderAsync(true)),
            Item("&Delete", Keys.Delete, DeleteAsync, "Ctrl+D"),
            Item("Empty 'Deleted &Items' Folder", Keys.None, EmptyDeletedItemsAsync),
            Item("&Purge Deleted Messages", Keys.None, () => _current == null ? Task.CompletedTask : PurgeAsync(_current, false)),
            Sep(),
            Item("Mark as &Read", Keys.Control | Keys.Q, () => MarkAsync(true), "Ctrl+Q or Ctrl+Enter"),
            Item("Mark as U&nread", Keys.Control | Keys.Shift | Keys.Q, () => MarkAsync(false)),
            Item("Mark C&onversation as Read", Keys.Control | Keys.T, MarkConversationReadAsync),
            Item("Mark A&ll Read", Keys.Control | Keys.Shift | Keys.A, MarkAllReadAsync));

        // ── View ──
        var showAll = Sync("Show &All Messages", Keys.None, () => SetView(false, false));
        // SetView takes two flags, whether read messages are hidden and whether ignored ones are
        // hidden; these three entries cover the combinations false/false, true/false and
        // true/true.
        var hideRead = Sync("Hide &Read Messages", Keys.None, () => SetView(true, false));
        var hideReadIgnored = Sync("Hide Read or &Ignored Messages", Keys.None, () => SetView(true, true));
        var group = Sync("&Group Messages by Conversation", Keys.None, ToggleGroup);
        // The separator keeps the grouping toggle apart from the three view choices, which behave
        // as one choice.
        var currentView = Sub("&Current View", showAll, hideRead, hideReadIgnored, Sep(), group);
        // At most one of the three view items is checked. For example, HideRead true with
        // HideIgnored false checks only hideRead; HideIgnored true with HideRead false matches
        // none of them, so none is checked.
        currentView.DropDownOpening += (_, _) =>
        {
            showAll.Checked = !_settings.HideRead && !_settings.HideIgnored;
            hideRead.Checked = _settings.HideRead && !_settings.HideIgnored;
            hideReadIgnored.Checked = _settings.HideRead && _settings.HideIgnored;
            // Grouping is independent of the read/ignored filter, so it has its own check.
            group.Checked = _settings.GroupByConversation;
        };

        // Pairs each SortBy value with its menu item so the opening handler can check the one
        // matching _settings.SortBy. The shortcuts run Ctrl+Shift+1 to Ctrl+Shift+5 in list order.
        var sortItems = new List<(SortBy By, ToolStripMenuItem Item)>(new (string Text, SortBy By, Keys Shortcut)[]
        {
            ("&Received", SortBy.Date, Keys.Control | Keys.Shift | Keys.D1),
            ("&From", SortBy.Sender, Keys.Control | Keys.Shift | Keys.D2),
            ("&Subject", SortBy.Subject, Keys.Control | Keys.Shift | Keys.D3),
            ("&Unread first (Status)", SortBy.Unread, Keys.Control | Keys.Shift | Keys.D4),
            ("Si&ze", SortBy.Size, Keys.Control | Keys.Shift | Keys.D5),
        }.Select(s => (s.By, Sync(s.Text, s.Shortcut, () => SortMessages(s.By)))));
        // Both direction entries re-sort on the current sort key, passing false for ascending and
        // true for descending.
        var ascending = Sync("Sort &Ascending", Keys.None, () => SortMessages(_settings.SortBy, false));
        var descending = Sync("Sort &Descending", Keys.None, () => SortMessages(_settings.SortBy, true), "Ctrl+0 reverses");
        // The five sort-key items come first, then a separator and the two direction items, all
        // flattened into one ToolStripItem array.
        var sortBy = Sub("&Sort By", sortItems.Select(s => s.Item).Cast<ToolStripItem>().Concat(new ToolStripItem[]
        {
            Sep(), ascending, descending,
        }).ToArray());
        // Exactly one sort-key item is checked when _settings.SortBy equals one of the five listed
        // values, and exactly one direction item is checked.
        sortBy.DropDownOpening += (_, _) =>
        {
            foreach (var (by, mi) in sortItems) mi.Checked = by == _settings.SortBy;
            descending.Checked = _settings.SortDescending;
            ascending.Checked = !_settings.SortDescending;
        };

        // The index from Select becomes the text size level, 0 for Smallest up to 4 for Largest.
        // Each lambda captures its own i, so Larger passes 3.
        var textSizes = new[] { "&Smallest", "Sma&ller", "&Medium", "La&rger", "&Largest" }
            .Select((name, i) => Sync(name, Keys.None, () => SetTextSize(i))).ToList();
        var textSize = Sub("&Text Size", textSizes.Cast<ToolStripItem>().ToArray());
        // Checks the item whose index equals _settings.TextSize; a stored value outside 0 to 4
        // leaves all of them unchecked.
        textSize.DropDownOpening += (_, _) =>
        {
            for (var i = 0; i < textSizes.Count; i++) textSizes[i].Checked = i == _settings.TextSize;
        };

        // A null charset means Auto-Select. GetEncoding runs inside the click lambda, so the
        // charset name is looked up only when the item is chosen, not while the menu is built.
        var encodings = new (string Text, string? Charset)[]
        {
            ("&Auto-Select", null), ("&Unicode (UTF-8)", "utf-8"),
            ("&Western European (Windows)", "windows-1252"), ("Western European (&ISO)", "iso-8859-1"),
            ("&Central European (Windows)", "windows-1250"), ("C&yrillic (Windows)", "windows-1251"),
            ("&Greek (Windows)", "windows-1253"), ("&Turkish (Windows)", "windows-1254"),
            ("&Hebrew (Windows)", "windows-1255"), ("A&rabic (Windows)", "windows-1256"),
            ("&Japanese (Shift-JIS)", "shift_jis"), ("Chinese Simplified (&GB2312)", "gb2312"),
            ("&Korean", "ks_c_5601-1987"),
        }.Select(e => (e.Charset, Item: Item(e.Text, Keys.None, () => SetEncodingAsync(
            GetEncoding(e.Charset)))))
            .ToList();
        // The charset strings are kept next to the items so the opening handler can compare them
        // with the encoding in use.
        var encoding = Sub("Enc&oding", encodings.Select(e => e.Item).Cast<ToolStripItem>().ToArray());
        // Auto-Select is checked only when _encoding is null. Other items are matched by code
        // page, not by name, so a charset whose GetEncoding result has the same CodePage as
        // _encoding is checked. If GetEncoding returns null, the comparison is false and the item
        // stays unchecked.
        encoding.DropDownOpening += (_, _) =>
        {
            foreach (var (charset, item) in encodings)
                item.Checked = charset == null && _encoding == null
                    || _encoding != null && charset != null
                    && GetEncoding(charset)?.CodePage == _encoding.CodePage;
        };
        // Flips the setting, saves it at once and calls ApplyLayout so the status bar is shown or
        // hidden without a restart.
        var statusBar = Sync("Stat&us Bar", Keys.None, () =>
        {
            _settings.ShowStatusBar = !_settings.ShowStatusBar;
            _settings.Save();
            ApplyLayout();
        });
        // Same toggle, save and ApplyLayout order as the status bar entry, here for the toolbar.
        var toolbar = Sync("Tool&bar", Keys.None, () =>
        {
            _settings.ShowToolbar = !_settings.ShowToolbar;
            _settings.Save();
            ApplyLayout();
        });
        var webPreview = Sync("Preview as &Web Page (screen reader browse mode)", Keys.None, TogglePreviewAsWebPage);
        var showColumns = Sync("Show Columns &in the List", Keys.Control | Keys.Shift | Keys.C, ToggleColumns);
        var view = Sub("&View", currentView, sortBy, showColumns,
            Sync("Colu&mns...", Keys.None, ChooseColumns),
            Sync("La&yout...", Keys.None, ChooseLayout),
            Sync("Speech &History...", Keys.None, () =>
            {
                // The using declaration disposes the dialog after the modal ShowDialog returns.
                using var dlg = new AnnouncementsDialog();
                dlg.ShowDialog(this);
            }),
            toolbar, statusBar, webPreview, Sep(), textSize, encoding,
            Sep(),
            Item("&Previous Message", Keys.None, () => MoveToMessageAsync(-1), "Ctrl+<"),
            Sub("&Next",
                Item("Next &Message", Keys.None, () => MoveToMessageAsync(1), "Ctrl+>"),
                Item("Next &Unread Message", Keys.Control | Keys.U, () => NextUnreadAsync(true)),
                Item("Next Unread &Conversation", Keys.Control | Keys.Shift | Keys.U, () => NextUnreadAsync(false)),
                Sync("Next Unread &Folder", Keys.Control | Keys.J, NextUnreadFolder)),
            Sync("&Go to Folder...", Keys.Control | Keys.Y, GoToFolder),
            Sync("Go to &Inbox", Keys.Control | Keys.I, GoToInbox),
            Item("&Every Account's Inbox (All Inboxes)...", Keys.Control | Keys.Shift | Keys.I, AllInboxesAsync),
            Sync("Message Remin&ders...", Keys.None, ShowMessageReminders),
            Sep(),
            Sync("&Mail (Inbox)", Keys.Control | Keys.D1, ShowMail),
            Sync("C&alendar", Keys.Control | Keys.D2, () => ShowCalendar()),
            Sync("Con&tacts", Keys.Control | Keys.D3, () => OpenContacts()),
            Sep(),
            Sync("E&xpand", Keys.None, () => _tree.SelectedNode?.Expand(), "Right arrow in the folder list"),
            Sync("Co&llapse", Keys.None, () => _tree.SelectedNode?.Collapse(), "Left arrow in the folder list"),
            Sep(),
            Sync("S&top", Keys.None, Stop, "Esc"),
            Item("&Refresh", Keys.F5, RefreshAsync),
            Item("Reload This &Folder", Keys.Control | Keys.F5, () => _current == null ? Task.CompletedTask : LoadFolderAsync(_current)));
        // Syncs the four View toggles with _settings on every opening.
        view.DropDownOpening += (_, _) =>
        {
            statusBar.Checked = _settings.ShowStatusBar;
            toolbar.Checked = _settings.ShowToolbar;
            webPreview.Checked = _settings.PreviewAsWebPage;
            showColumns.Checked = _settings.ShowColumnNames;
        };

        // ── Tools ──
        var sendReceive = Sub("Send and Recei&ve",
            Item("Send and Receive &All", Keys.Control | Keys.M, () => CheckMailAsync(true, true, true)),
            Item("&Receive All", Keys.None, () => CheckMailAsync(true, false, true)),
            Item("&Send All", Keys.None, () => CheckMailAsync(true, true, false)));
        // Each account connection gets an item of its own.
        sendReceive.DropDownOpening += (_, _) =>
        {
            while (sendReceive.DropDownItems.Count > 3) sendReceive.DropDownItems.RemoveAt(3);
            // The while loop above keeps only the first three fixed items, so entries added on an
            // earlier opening are removed before new ones are added. The separator is added only
            // when at least one connection exists.
            if (_connections.Count > 0) sendReceive.DropDownItems.Add(Sep());
            // Iterates over a ToList snapshot of _connections. Each lambda captures its own loop
            // variable, so an account's item checks only that connection, sending and receiving
            // both.
            foreach (var connection in _connections.ToList())
                sendReceive.DropDownItems.Add(Item(connection.Account.Name + " (" + connection.Account.Email + ")",
                    Keys.None, () => CheckMailAsync(true, true, true, connection)));
        };
        // Toggles and saves the sound setting, then announces the new state through the screen
        // reader instead of relying only on the check mark.
        var checkSounds = Sync("Chec&k Mail Sounds", Keys.None, () =>
        {
            _settings.PlayCheckSounds = !_settings.PlayCheckSounds;
            _settings.Save();
            ScreenReader.Speak(this, _settings.PlayCheckSounds
                ? "Check mail sounds on." : "Check mail sounds off. Only the send and receive sounds will play.", true);
        });
        var tools = Sub("&Tools",
            sendReceive, checkSounds,
            Item("S&ynchronize All", Keys.None, SynchronizeAllAsync),
            Sep(),
            Sync("Address &Book...", Keys.Control | Keys.Shift | Keys.B, () => OpenContacts()),
            Sync("Add &Sender to Address Book", Keys.None, AddSenderToContacts),
            Sep(),
            Sub("Message &Rules",
                Item("&Mail...", Keys.None, () => MessageRulesAsync()),
                Sync("&Blocked Senders List...", Keys.None, BlockedSenders),
                Item("&Check My Rules for Problems...", Keys.None, () => CheckRules(false))),
            Sync("&Quick Replies...", Keys.None, () =>
            {
                using var dlg = new QuickRepliesDialog(_settings);
                dlg.ShowDialog(this);
            }),
            Sep(),
            Item("&Accounts...", Keys.None, AccountsAsync),
            Sync("&Options...", Keys.None, OpenOptions));
        // The Tools menu has only one checkable item, and it is refreshed from
        // _settings.PlayCheckSounds.
        tools.DropDownOpening += (_, _) => checkSounds.Checked = _settings.PlayCheckSounds;

        // ── Message ──
        var flag = Item("Fla&g Message", Keys.None, FlagAsync);
        // Both entries call WatchOrIgnore, with true for watch and false for ignore, and are held
        // in locals so their checks can be updated.
        var watchItem = Sync("&Watch Conversation", Keys.None, () => WatchOrIgnore(true));
        var ignoreItem = Sync("&Ignore Conversation", Keys.None, () => WatchOrIgnore(false));
        // ReplyAsync picks its mode from the string it is given: "reply", "replyall", "forward" or
        // "forwardattach". The meeting answers pass their status words the same way.
        var message = Sub("&Message",
            Sync("&New Message", Keys.None, () => Compose(), "Ctrl+N"),
            Sep(),
            Item("&Reply to Sender", Keys.Control | Keys.R, () => ReplyAsync("reply")),
            Item("Reply to &All", Keys.Control | Keys.Shift | Keys.R, () => ReplyAsync("replyall")),
            Item("&Forward", Keys.Control | Keys.F, () => ReplyAsync("forward")),
            Item("Forward As A&ttachment", Keys.None, () => ReplyAsync("forwardattach")),
            Sep(),
            Sub("Meeting Re&quest",
                Item("&Accept", Keys.Control | Keys.Shift | Keys.Y, () => AnswerMeetingAsync("ACCEPTED")),
                Item("&Tentative", Keys.Control | Keys.Shift | Keys.T, () => AnswerMeetingAsync("TENTATIVE")),
                Item("&Decline", Keys.Control | Keys.Shift | Keys.D, () => AnswerMeetingAsync("DECLINED")),
                Sep(),
                Item("&Remove from Calendar", Keys.None, RemoveMeetingFromCalendarAsync)),
            Sync("New M&eeting Request...", Keys.None, () => NewAppointmentFromMail(true)),
            Sep(),
            Item("&Automatically File Messages Like This...", Keys.None, FileSimilarMessagesAsync),
            Item("Create Rule From &Message...", Keys.None, CreateRuleFromMessageAsync),
            Item("&Block Sender...", Keys.Control | Keys.Shift | Keys.K, BlockSenderAsync),
            Item("&Unsubscribe...", Keys.Control | Keys.Shift | Keys.L, UnsubscribeAsync),
            Sep(),
            Item("Remind Me &Later About This Message...", Keys.Control | Keys.Shift | Keys.M, RemindMeAsync),
            flag, watchItem, ignoreItem);
        // With no selected row, all three items are unchecked. Otherwise the flag, watch and
        // ignore states are read from that row.
        message.DropDownOpening += (_, _) =>
        {
            var selected = SelectedRow;
            flag.Checked = selected?.Flagged ?? false;
            watchItem.Checked = selected != null && IsWatched(selected);
            ignoreItem.Checked = selected != null && IsIgnored(selected);
        };

        // ── Help ──
        var help = Sub("&Help",
            Sync("&Contents and Index", Keys.F1, ShowHelp),
            Sync("&Read Me", Keys.None, OpenReadMe),
            Sep(),
            Item("Check for &Updates...", Keys.None, CheckForUpdatesAsync),
            Sep(),
            Sync("Report a &Problem...", Keys.None, () =>
            {
                // The same dialog type serves both entries: false here for a problem report, true
                // below for a feature suggestion.
                using var dlg = new ReportDialog(false);
                dlg.ShowDialog(this);
            }),
            Sync("Suggest a &Feature...", Keys.None, () =>
            {
                using var dlg = new ReportDialog(true);
                dlg.ShowDialog(this);
            }),
            Sync("Open TalkMail's &Log Folder", Keys.None, () =>
            {
                // Creates the log folder first, which does nothing if it already exists, so
                // Explorer always has a folder to open.
                Directory.CreateDirectory(Log.Dir);
                Process.Start("explorer.exe", Log.Dir);
            }),
            Sep(),
            Sync("&About TalkMail", Keys.None, () => MessageBox.Show(this,
                "TalkMail " + Updater.CurrentDisplay + "\r\n"
                + "An email program for screen reader users, in the style of Outlook Express.\r\n"
                + "Copyright 2026 Sam Writer.\r\n"
                + "https://talkmail.example/", "About TalkMail")));

        // The top-level order here is the order shown in the menu bar.
        menu.Items.AddRange(new ToolStripItem[] { file, edit, view, tools, message, help });
        return menu;
    }

    /// <summary>
    /// Builds the context menu for a message: reply, forward, attachments, add sender, read state
    /// and delete.
    /// </summary>
    private ContextMenuStrip BuildMessageContextMenu()
    {
        var menu = new ContextMenuStrip();
        // This local Item hides the form's Item helper inside this method. It adds the entry to
        // the menu itself and sets only ShortcutKeyDisplayString, so the key text is shown but no
        // shortcut is registered here.
        void Item(string text, string keys, Func<Task> action)
        {
            var item = new ToolStripMenuItem(text) { ShortcutKeyDisplayString = keys };
            // The click handler is async void, so an exception from the command would escape to
            // the UI thread. Catching it here and passing it to ShowError keeps a failed command
            // from ending the event.
            item.Click += async (_, _) => { try { await action(); } catch (Exception ex) { ShowError(ex); } };
            menu.Items.Add(item);
        }

        Item("&Reply", "Ctrl+R", () => ReplyAsync("reply"));
        Item("Reply &all", "Ctrl+Shift+R", () => ReplyAsync("replyall"));
        Item("&Forward", "Ctrl+F", () => ReplyAsync("forward"));
        Item("A&ttachments...", "Ctrl+Shift+S", ShowAttachmentsAsync);
        // AddSenderToContacts runs synchronously, so it is wrapped in a lambda that returns a
        // completed Task to fit the local helper's Func<Task>.
        Item("Add the sender to &contacts", "", () => { AddSenderToContacts(); return Task.CompletedTask; });
        Item("Mark as r&ead", "Ctrl+Q", () => MarkAsync(true));
        Item("Mark as &unread", "Ctrl+Shift+Q", () => MarkAsync(false));
        Item("&Delete", "Delete", DeleteAsync);
        return menu;
    }

    /// <summary>The folder list's own menu (the Applications key): File, Folder's commands, for the folder selected.</summary>
    private ContextMenuStrip BuildFolderContextMenu()
    {
        // Uses the form's Item and Sync helpers with Keys.None throughout, so F2, Delete and the
        // other named keys stay registered only in the main menu and are shown here as text.
        var menu = new ContextMenuStrip();
        // Open does not load anything itself; it moves focus to the message list, which shows the
        // selected folder.
        menu.Items.AddRange(new ToolStripItem[]
        {
            Sync("&Open", Keys.None, () => _list.Focus(), "Enter"),
            Item("&New Folder...", Keys.None, () => NewFolderAsync(this), "Ctrl+Shift+E"),
            Item("&Move...", Keys.None, () => MoveOrCopyFolderAsync(false)),
            Item("&Copy...", Keys.None, () => MoveOrCopyFolderAsync(true)),
            Item("&Rename...", Keys.None, RenameFolderAsync, "F2"),
            Item("&Delete", Keys.None, DeleteFolderAsync, "Delete"),
            Sep(),
            Item("Com&pact", Keys.None, () => CompactAsync(false)),
            Item("P&roperties", Keys.None, PropertiesAsync, "Alt+Enter"),
        });
        // Compact here passes false, so it compacts only the folder selected, unlike the main
        // menu's Compact All Folders.
        return menu;
    }
}

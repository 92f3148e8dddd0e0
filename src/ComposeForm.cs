/*
 * A message composition window that turns header fields, a plain-text body and a list of
 * attachments into a MimeKit message only when it is sent, queued, saved or exported. Prepare,
 * LoadDraft or SetTo fill the fields before the form is shown. Attachments are kept as name and
 * factory pairs, so their content is built afresh each time BuildMessage runs. Every route out of
 * the form (sending, queuing, drafts, Save As) goes through BuildMessage, which returns null after
 * telling the user what failed. The _changed, _draft and _sending fields are shared by sending,
 * saving and closing to decide whether to prompt, which draft to delete and whether closing is
 * allowed.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using MimeKit;
using MimeKit.Utils;

namespace TalkMail;

public class ComposeForm : Form
{
    /// <summary>
    /// Receives the finished message: PutInOutbox, QueueSend, SaveDraftAsync and
    /// DeleteDraftSourceAsync are all called on it, and spoken results after the form closes go
    /// through it.
    /// </summary>
    private readonly MainForm _main;
    private readonly Settings _settings;
    /// <summary>
    /// Kept in the same order as the items added to _from, so the combo box's selected index picks
    /// the connection (see Conn).
    /// </summary>
    private readonly List<MailConnection> _connections;
    private readonly ComboBox _from = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _to = new(), _cc = new(), _bcc = new(), _subject = new();
    private readonly ListBox _attachments = new() { Height = 50 };
    private readonly TextBox _body = new() { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, WordWrap = true };
    private readonly TableLayoutPanel _grid = new() { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(8) };
    private readonly FlowLayoutPanel _toolbar = new() { Dock = DockStyle.Top, AutoSize = true, AccessibleName = "Toolbar" };
    private readonly StatusStrip _statusStrip = new();
    private readonly ToolStripStatusLabel _status = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    /// <summary>
    /// Each entry pairs a display name with a factory that builds the MIME part. It is kept index
    /// for index with the items of _attachments, which RemoveAttachment relies on.
    /// </summary>
    private readonly List<(string name, Func<MimeEntity> make)> _files = [];
    /// <summary>
    /// Row puts exactly two controls into each of these lists, label first, so index 1 is the field
    /// itself.
    /// </summary>
    private readonly List<Control> _bccRow = [], _fromRow = [], _attachRow = [];
    private readonly ToolStripMenuItem _allHeaders = new("&All Headers"), _receipt = new("&Request Read Receipt");
    /// <summary>
    /// Index 0 is High, 1 Normal and 2 Low, the same scale as _priorityIndex and the name arrays in
    /// SetPriority and ShowProperties.
    /// </summary>
    private readonly ToolStripMenuItem[] _priority = [new("&High"), new("&Normal"), new("&Low")];
    private MimeMessage? _replyTo;
    /// <summary>
    /// Where this message currently sits in Drafts, if anywhere. A new save replaces it after
    /// deleting the old copy, and Finished deletes it once the message is sent or queued.
    /// </summary>
    private DraftSource? _draft;
    private string _lastFind = "";
    /// <summary>
    /// _changed is set by typing, attachments and priority, and cleared after the fields are filled
    /// or saved. _sending is true only while a direct send waits on the server; it blocks a second
    /// send and any close.
    /// </summary>
    private bool _changed, _sending;
    /// <summary>
    /// Starts at 1, Normal, which adds no priority headers in BuildMessage.
    /// </summary>
    private int _priorityIndex = 1;
    public bool HasChanges => _changed;
    /// <summary>
    /// Awaited by Finished only when the message counts as sent; an exception it throws is logged
    /// and does not stop the form closing.
    /// </summary>
    public Func<Task>? AfterSend;

    public ComposeForm(MainForm main, Settings settings, List<MailConnection> connections, MailConnection? from)
    {
        Load += (_, _) => A11y.Watch(this);
        _main = main;
        _settings = settings;
        _connections = connections;
        Text = "New Message";
        Font = SystemFonts.MessageBoxFont ?? Font;
        Size = new Size(860, 660);
        StartPosition = FormStartPosition.CenterParent;
        KeyPreview = true;
        // The combo box shows one "email (name)" item per connection, in list order.
        foreach (var c in connections) _from.Items.Add(c.Account.Email + " (" + c.Account.Name + ")");
        // A null account, or one that is not in the list (IndexOf gives -1), falls back to the
        // first entry through Math.Max.
        _from.SelectedIndex = Math.Max(0, from is null ? 0 : connections.IndexOf(from));
        _grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Shared with the local Row function, which gives each label and field the next two tab
        // indexes, so tab order follows row order.
        var tab = 0;
        Row("F&rom:", _from, _fromRow); Row("To:", _to); Row("&Cc:", _cc); Row("&Bcc:", _bcc, _bccRow);
        Row("S&ubject:", _subject); Row("Attache&d:", _attachments, _attachRow, name: "Attach"); Row("Message:", _body, fill: true);
        _cc.AccessibleDescription = _bcc.AccessibleDescription = _to.AccessibleDescription = "Separate addresses with semicolons. Ctrl+K checks names against the Address Book.";
        _attachments.AccessibleDescription = "Delete removes the attachment.";
        // Adds a toolbar button and registers Alt plus its letter in _toolbarKeys, so
        // ProcessCmdKey runs the same action from any field. _toolbarKeys is declared further down
        // but already exists, because field initializers run before the constructor body.
        void Tool(string text, Keys letter, string description, Action action)
        {
            var b = new Button { Text = text, AutoSize = true, AccessibleName = text.Replace("&", ""),
                                 AccessibleDescription = $"Alt+{letter}. {description}" };
            b.Click += (_, _) => action();
            _toolbar.Controls.Add(b);
            _toolbarKeys[Keys.Alt | letter] = action;
        }
        // The task is discarded; SendAsync shows its own send failures.
        Tool("&Send", Keys.S, "Or Ctrl+Enter", () => _ = SendAsync());
        Tool("&Attach", Keys.A, "Insert, File Attachment", AttachFiles);
        Tool("Voice Messa&ge", Keys.G, "Insert, Voice Message, Ctrl+Shift+V", RecordVoice);
        Tool("Chec&k", Keys.K, "Check names, Ctrl+K", () => CheckNames(false));
        Tool("Spe&lling", Keys.L, "F7", () => Spelling.CheckBox(this, _body, _settings, false));
        Tool("Recipie&nts", Keys.N, "Select recipients from the Address Book", PickContacts);
        Tool("&Priority", Keys.P, "Message, Set Priority", CyclePriority);
        // The grid comes first in tab order, so the fields are reached before the toolbar buttons.
        _toolbar.TabIndex = 1; _grid.TabIndex = 0;
        // The suggestion list is built once, here: groups are offered by name, other contacts in
        // Contacts.Format form.
        var names = new AutoCompleteStringCollection();
        names.AddRange(Contacts.All.Select(c => c.IsGroup ? c.Name : Contacts.Format(c)).ToArray());
        foreach (var box in new[] { _to, _cc, _bcc })
        {
            box.AutoCompleteMode = AutoCompleteMode.Suggest;
            box.AutoCompleteSource = AutoCompleteSource.CustomSource;
            box.AutoCompleteCustomSource = names;
        }
        // Only a new message starts with the signature; Prepare and LoadDraft replace the body.
        _body.Text = Signature(false);
        _statusStrip.Items.Add(_status);
        var menu = BuildMenu();
        // With docking, the control added last is laid out first, so the menu, status strip and
        // toolbar take their edges and the grid, added first, fills what is left.
        Controls.Add(_grid); Controls.Add(_toolbar); Controls.Add(_statusStrip); Controls.Add(menu);
        MainMenuStrip = menu;
        // Starts from the setting; LoadDraft overrides it with the draft's own header.
        _receipt.Checked = settings.RequestReadReceipt;
        // With no text and no attachments yet, this hides Bcc unless All Headers is on, hides From
        // when there is only one account, and hides the attachment row.
        ShowRows();
        _attachments.KeyDown += (_, e) => { if (e.KeyCode == Keys.Delete) { e.SuppressKeyPress = true; RemoveAttachment(); } };
        // Programmatic filling fires these too, which is why Prepare, LoadDraft and SetTo clear
        // _changed afterwards.
        foreach (var box in new[] { _to, _cc, _bcc, _subject, _body }) box.TextChanged += (_, _) => _changed = true;
        // The window title follows the subject, falling back to "New Message" when it is empty.
        _subject.TextChanged += (_, _) => Text = _subject.Text.Length > 0 ? _subject.Text : "New Message";

        // Adds a label and its field as the two cells of one grid row. A fill row takes the
        // remaining height at 100 percent, which the body uses. The accessible name comes from the
        // label without the ampersand and colon, so "F&rom:" becomes "From", unless a name is
        // passed.
        void Row(string label, Control c, List<Control>? row = null, bool fill = false, string? name = null)
        {
            var l = new Label { Text = label, AutoSize = true, Anchor = fill ? AnchorStyles.Top | AnchorStyles.Left : AnchorStyles.Left, TabIndex = tab++ };
            c.AccessibleName = name ?? label.Replace("&", "").TrimEnd(':');
            c.Dock = DockStyle.Fill;
            c.TabIndex = tab++;
            _grid.RowStyles.Add(fill ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.AutoSize));
            _grid.Controls.Add(l); _grid.Controls.Add(c);
            row?.AddRange([l, c]);
        }
    }

    /// <summary>
    /// Item wraps each menu action so an exception is logged and shown in a message box instead of
    /// escaping the click handler.
    /// </summary>
    private MenuStrip BuildMenu()
    {
        ToolStripMenuItem Item(string text, Keys keys, Action action, string? keysText = null)
        {
            var it = new ToolStripMenuItem(text);
            // A display string without ShortcutKeys shows a key handled somewhere else, such as
            // Alt+S in ProcessCmdKey or Ctrl+Z in the text box itself, without registering it
            // twice.
            if (keys != Keys.None) it.ShortcutKeys = keys;
            if (keysText is not null) it.ShortcutKeyDisplayString = keysText;
            it.Click += (_, _) =>
            {
                try { action(); } catch (Exception e) { Log.Error(e, "BuildMenu"); MessageBox.Show(this, MainForm.Friendly(e), Text); }
            };
            return it;
        }
        // Edit commands act on the focused text box, and on the body when focus is on the From
        // list, the attachments list or a button.
        TextBoxBase Box() => ActiveControl as TextBoxBase ?? _body;
        // Turning All Headers on moves focus to the Bcc box, which ShowRows has just made visible.
        _allHeaders.Click += (_, _) => { _allHeaders.Checked = !_allHeaders.Checked; ShowRows(); if (_allHeaders.Checked) _bcc.Focus(); };
        _receipt.Click += (_, _) =>
        {
            _receipt.Checked = !_receipt.Checked;
            ScreenReader.Speak(this, _receipt.Checked ? "A read receipt will be requested." : "No read receipt.", true);
        };
        // The index is copied per pass so each click handler sets its own priority, not the loop's
        // final value.
        for (var i = 0; i < _priority.Length; i++) { var index = i; _priority[i].Click += (_, _) => SetPriority(index); }
        var priorityMenu = Menu("Set &Priority", _priority);
        // The check marks are set only when the submenu opens, because the toolbar and LoadDraft
        // change _priorityIndex without touching the items.
        priorityMenu.DropDownOpening += (_, _) =>
        {
            for (var i = 0; i < _priority.Length; i++) _priority[i].Checked = i == _priorityIndex;
        };
        var statusBar = Item("&Status Bar", Keys.None, () =>
        {
            _statusStrip.Visible = !_statusStrip.Visible;
        });
        var menuPlain = new ToolStripMenuItem("&Plain Text") { Checked = true };
        menuPlain.Click += (_, _) => ScreenReader.Speak(this, "TalkMail writes plain text, which every email program can read.", true);
        var menu = new MenuStrip();
        var view = Menu("&View", _allHeaders, statusBar);
        // Same approach as the priority submenu: the check mark is synced to the status strip's
        // visibility each time View opens.
        view.DropDownOpening += (_, _) => statusBar.Checked = _statusStrip.Visible;
        // F3 repeats the last search only when there is one and the body has focus; otherwise Find
        // asks for the text. Ctrl+Shift+Enter is a real menu shortcut, distinct from the
        // Ctrl+Enter that ProcessCmdKey handles.
        menu.Items.AddRange(
        [
            Menu("&File", Item("&Send Message", Keys.None, () => _ = SendAsync(), "Alt+S"),
                Item("Send &Later", Keys.None, SendLater),
                Item("Send A&t...", Keys.Control | Keys.Shift | Keys.Return, SendAt),
                Item("Sa&ve", Keys.Control | Keys.S, () => _ = SaveDraftAsync()),
                Item("Save &As...", Keys.None, SaveAs),
                new ToolStripSeparator(),
                Item("&Print...", Keys.Control | Keys.P, () =>
                    Printing.Print(this, Text, [MessageText.ForReading(PreviewView(), true, false)])),
                new ToolStripSeparator(),
                Item("P&roperties", Keys.Alt | Keys.Enter, ShowProperties),
                new ToolStripSeparator(),
                Item("&Close", Keys.None, Close, "Esc")),
            Menu("&Edit", Item("&Undo", Keys.None, () => Box().Undo(), "Ctrl+Z"), new ToolStripSeparator(),
                Item("Cu&t", Keys.None, () => Box().Cut(), "Ctrl+X"), Item("&Copy", Keys.None, () => Box().Copy(), "Ctrl+C"),
                Item("&Paste", Keys.None, () => Box().Paste(), "Ctrl+V"), Item("Select &All", Keys.None, () => Box().SelectAll(), "Ctrl+A"),
                new ToolStripSeparator(), Item("&Find...", Keys.F3, () => Find(_lastFind.Length > 0 && _body.Focused))),
            view,
            Menu("&Insert", Item("File &Attachment...", Keys.None, AttachFiles), Item("&Text from File...", Keys.None, InsertTextFromFile),
                Item("&Signature", Keys.None, InsertSignature),
                Item("&Quick Reply...", Keys.Control | Keys.Shift | Keys.Q, InsertQuickReply),
                Item("Save as Quic&k Reply...", Keys.None, SaveQuickReply),
                Item("&Voice Message...", Keys.Control | Keys.Shift | Keys.V, RecordVoice)),
            Menu("F&ormat", menuPlain),
            Menu("&Tools", Item("&Check Names", Keys.Control | Keys.K, () => CheckNames(false)),
                Item("&Spelling...", Keys.F7, () => Spelling.CheckBox(this, _body, _settings, false)), new ToolStripSeparator(),
                Item("Select &Recipients...", Keys.None, PickContacts),
                Item("Address &Book...", Keys.Control | Keys.Shift | Keys.B, PickContacts), new ToolStripSeparator(), _receipt),
            Menu("&Message", Item("&Send Message", Keys.None, () => _ = SendAsync(), "Alt+S or Ctrl+Enter"), priorityMenu),
            Menu("&Help", Item("&Contents and Index", Keys.F1, () => MessageBox.Show(this, """
                    Alt+S or Ctrl+Enter: send. Ctrl+Shift+Enter: Send At a time you choose. Ctrl+S: save to Drafts. File, Send Later: put it in the Outbox.
                    Ctrl+Shift+Q: insert a quick reply. Insert, Save as Quick Reply: save what you wrote as one.
                    Toolbar keys: Alt+S Send, Alt+A Attach, Alt+G Voice Message, Alt+K Check names, Alt+L Spelling, Alt+N Recipients, Alt+P Priority.
                    Field keys: Alt+R From, Alt+C Cc, Alt+B Bcc, Alt+U Subject, Alt+D the attachments list.
                    Ctrl+K: check names. F7: spelling. Ctrl+Shift+B: Address Book. Ctrl+Shift+V: record a voice message.
                    View, All Headers shows Bcc. Insert: attachments, text from a file, your signature. Message, Set Priority. Tools, Request Read Receipt.
                    In the voice recorder: Alt+R records and stops, Alt+P plays it back, Alt+A attaches it. Escape closes.
                    """, "Help")))]);
        return menu;
    }

    /// <summary>
    /// Builds a top-level or submenu item holding the given items in order.
    /// </summary>
    internal static ToolStripMenuItem Menu(string text, params ToolStripItem[] items)
    {
        var m = new ToolStripMenuItem(text);
        m.DropDownItems.AddRange(items);
        return m;
    }

    /// <summary>
    /// Bcc is shown when All Headers is on or the Bcc box already has text. The check mark is then
    /// synced to the Bcc field's visibility, so a filled Bcc shows All Headers as checked. From
    /// appears with more than one account or All Headers, and the attachment row appears only while
    /// there are attachments.
    /// </summary>
    private void ShowRows()
    {
        foreach (var c in _bccRow) c.Visible = _allHeaders.Checked || _bcc.Text.Length > 0;
        _allHeaders.Checked = _bccRow[1].Visible;
        foreach (var c in _fromRow) c.Visible = _connections.Count > 1 || _allHeaders.Checked;
        foreach (var c in _attachRow) c.Visible = _files.Count > 0;
    }

    /// <summary>
    /// An unselected combo box (index -1) maps to the first connection.
    /// </summary>
    private MailConnection Conn => _connections[Math.Max(0, _from.SelectedIndex)];

    /// <summary>
    /// "forward" and "forwardattach" build forwards; any other kind is treated as a reply, and
    /// "replyall" also copies To and Cc. The original must not be null.
    /// </summary>
    public void Prepare(string kind, MimeMessage? original)
    {
        // Taken from the account selected now, and used only to drop that address from a
        // reply-all.
        var me = Conn.Account.Email;
        static string List(IEnumerable<MailboxAddress> a) => string.Join("; ", a.Select(x => x.ToString()));
        if (kind is "forward" or "forwardattach")
        {
            _subject.Text = MessageText.WithPrefix("Fw:", original!.Subject);
            if (kind == "forwardattach")
            {
                _body.Text = Signature(true);
                // The whole original is attached as a message part. Each build wraps the same
                // original in a new MessagePart.
                AddAttachment(MessageText.AttachmentName(new MessagePart { Message = original }, 0), () => new MessagePart { Message = original });
            }
            else
            {
                // The signature goes above the forwarded header block. The original's attachments
                // are re-added, and each factory returns that same part object; the foreach
                // variable is fresh on each pass, so every closure keeps its own part.
                _body.Text = Signature(true) + MessageText.ForwardHeader(original);
                var n = 0;
                foreach (var part in MessageText.AttachmentsOf(original))
                    AddAttachment(MessageText.AttachmentName(part, n++), () => part);
            }
        }
        else
        {
            // Kept for the threading headers in BuildMessage and for the initial focus in OnShown.
            _replyTo = original;
            // Reply-To wins over From when the original has any Reply-To mailboxes.
            var to = (original!.ReplyTo.Mailboxes.Any() ? original.ReplyTo.Mailboxes : original.From.Mailboxes).ToList();
            if (kind == "replyall")
            {
                // Your own address is removed from the copied To and Cc lists, compared without
                // regard to case; the Reply-To or From sender is kept as is.
                to.AddRange(original.To.Mailboxes.Where(a => !a.Address.Equals(me, StringComparison.OrdinalIgnoreCase)));
                _cc.Text = List(original.Cc.Mailboxes.Where(a => !a.Address.Equals(me, StringComparison.OrdinalIgnoreCase)));
            }
            _to.Text = List(to.DistinctBy(a => a.Address.ToLowerInvariant()));
            _subject.Text = MessageText.WithPrefix("Re:", original.Subject);
            // The signature sits above the quoted original, and quoting happens only when the
            // setting asks for it.
            _body.Text = Signature(true) + (_settings.QuoteInReplies
                ? MessageText.Quote(original, _settings.QuoteMarksInReplies) : "");
        }
        // Filling the fields fired TextChanged, so the message is marked unchanged again.
        _changed = false;
    }

    /// <summary>
    /// Reopens a saved message for editing and remembers its source, so the next save or send
    /// removes that copy.
    /// </summary>
    public void LoadDraft(MimeMessage m, DraftSource source)
    {
        _draft = source;
        _to.Text = string.Join("; ", m.To.Select(a => a.ToString()));
        _cc.Text = string.Join("; ", m.Cc.Select(a => a.ToString()));
        _bcc.Text = string.Join("; ", m.Bcc.Select(a => a.ToString()));
        _subject.Text = m.Subject ?? "";
        _body.Text = MessageText.Body(m);
        _receipt.Checked = m.Headers.Contains(HeaderId.DispositionNotificationTo);
        // Urgent priority or X-Priority 1–2 maps to High (0), X-Priority 4–5 maps to Low (2), and
        // anything else to Normal; for example, X-Priority 3 gives index 1.
        _priorityIndex = m.Priority == MessagePriority.Urgent || (int)m.XPriority <= 2 ? 0
            : (int)m.XPriority >= 4 ? 2 : 1;
        var n = 0;
        // The draft's own attachment parts are reused by each factory.
        foreach (var part in MessageText.AttachmentsOf(m))
            AddAttachment(MessageText.AttachmentName(part, n++), () => part);
        ShowRows();
        _changed = false;
    }

    /// <summary>
    /// A To address passed in by the caller does not count as an unsaved change.
    /// </summary>
    public void SetTo(string to) { _to.Text = to; _changed = false; }

    /// <summary>
    /// Empty when the signature is blank, or for a reply when NoSignatureOnReplies is set.
    /// Otherwise it is two line breaks, the "-- " delimiter line and the signature. Line endings
    /// are collapsed to \n first and then expanded, so mixed endings become CRLF without doubling:
    /// "A\r\nB\nC" becomes "A\r\nB\r\nC".
    /// </summary>
    private string Signature(bool reply) =>
        _settings.Signature.Trim().Length == 0 || (reply && _settings.NoSignatureOnReplies) ? ""
            : "\r\n\r\n-- \r\n" + _settings.Signature.Replace("\r\n", "\n").Replace("\n", "\r\n");

    private void InsertSignature()
    {
        if (_settings.Signature.Trim().Length == 0)
        {
            MessageBox.Show(this, "You haven't made a signature yet. Make one in Tools, Options, Signatures.", "Signature");
            return;
        }
        _body.Focus();
        // Replaces the selection at the caret; unlike Signature, it adds no blank lines in front.
        _body.SelectedText = "-- \r\n" + _settings.Signature.Replace("\r\n", "\n").Replace("\n", "\r\n");
    }

    private void InsertTextFromFile()
    {
        using var dialog = new OpenFileDialog { Title = "Insert Text File", Filter = "Text Files (*.txt)|*.txt|All Files (*.*)|*.*" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            _body.Focus();
            // Read errors, including an unreadable or missing file, are shown, and the body is
            // left as it was.
            _body.SelectedText = MessageText.Normalize(File.ReadAllText(dialog.FileName));
        }
        catch (Exception e) { MessageBox.Show(this, "Couldn't read the file: " + e.Message, Text); }
    }

    /// <summary>
    /// The index must be 0, 1 or 2; it is announced both in the status bar and by the screen
    /// reader.
    /// </summary>
    private void SetPriority(int index)
    {
        _priorityIndex = index;
        _changed = true;
        var name = (new[] { "High", "Normal", "Low" })[index];
        _status.Text = "Priority: " + name;
        ScreenReader.Speak(this, name + " priority.", true);
    }

    /// <summary>
    /// Adding 2 modulo 3 steps down the index, so the cycle runs Normal (1), High (0), Low (2),
    /// Normal again.
    /// </summary>
    private void CyclePriority() => SetPriority((_priorityIndex + 2) % 3);

    // Recipients by name, from the Address Book.
    private void PickContacts()
    {
        using var dialog = new ContactsDialog(selecting: true);
        // A cancelled dialog or an empty choice changes nothing.
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Chosen.Count == 0) return;
        // Choosing Bcc turns All Headers on first, so the box the names go into is visible.
        if (dialog.ChosenField == "Bcc") { _allHeaders.Checked = true; ShowRows(); }
        // Any field other than Cc or Bcc goes to To.
        var box = dialog.ChosenField == "Cc" ? _cc : dialog.ChosenField == "Bcc" ? _bcc : _to;
        var text = string.Join("; ", dialog.Chosen.Select(Contacts.Format));
        box.Text = box.Text.Trim().TrimEnd(';', ',').Length == 0 ? text : box.Text.Trim().TrimEnd(';', ',') + "; " + text;
        box.Focus();
        // The caret goes to the end so typing continues after the added names.
        box.SelectionStart = box.TextLength;
        ScreenReader.Speak(this, "Added to " + dialog.ChosenField + ": " + text, true);
    }

    // Lets a name stand in for an address: a name typed in is replaced by its Address Book address.
    private bool CheckNames(bool quiet)
    {
        // Unresolved entries are gathered across all three boxes and reported together in one
        // warning.
        var notFound = new List<string>();
        foreach (var box in new[] { _to, _cc, _bcc })
        {
            // Commas and semicolons both separate entries (but not inside a quoted name), and the
            // result is written back joined by "; ".
            var parts = Entries(box.Text);
            var resolved = new List<string>();
            foreach (var part in parts)
            {
                // Any entry containing @ is kept as written; TryAddresses checks it later.
                if (part.Contains('@')) { resolved.Add(part); continue; }
                // An exact name match, ignoring case, is tried first; only when none exists does a
                // substring match run. So "ann" resolves to "Ann" even if "Annabel" exists, while
                // "nna" matches both and asks.
                var matches = Contacts.All.Where(c => c.Name.Equals(part, StringComparison.CurrentCultureIgnoreCase)).ToList();
                if (matches.Count == 0) matches = Contacts.All.Where(c => c.Name.Contains(part, StringComparison.CurrentCultureIgnoreCase)).ToList();
                if (matches.Count == 1) resolved.Add(Contacts.Format(matches[0]));
                else if (matches.Count > 1)
                {
                    // A cancelled choice keeps the typed entry and counts it as not found.
                    var pick = PickDialog.Pick(this, "Check Names", "More than one contact matches \"" + part + "\". &Choose one:",
                        [.. matches.Select(m => m.ToString())], 0, "OK", width: 440);
                    if (pick >= 0) resolved.Add(Contacts.Format(matches[pick]));
                    else { resolved.Add(part); notFound.Add(part); }
                }
                else { resolved.Add(part); notFound.Add(part); }
            }
            var text = string.Join("; ", resolved);
            // The box is rewritten only when its text differs, so a box already in this form is
            // not marked changed.
            if (text != box.Text.Trim()) box.Text = text;
        }
        // The warning appears even when quiet is set; quiet only silences the spoken confirmation.
        if (notFound.Count > 0)
        {
            MessageBox.Show(this, "TalkMail couldn't find " + string.Join(", ", notFound) + " in the Address Book. Type the email address instead.",
                "Check Names", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        if (!quiet) ScreenReader.Speak(this, "Names checked.", true);
        return true;
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Reading a message to reply to it: the message body is where the attention is.
        if (_replyTo is not null || _to.Text.Length > 0) { _body.Focus(); _body.Select(0, 0); }
        else _to.Focus();
    }

    /// <summary>
    /// Maps Alt plus a toolbar letter to that button's action; filled by Tool in the constructor.
    /// </summary>
    private readonly Dictionary<Keys, Action> _toolbarKeys = new();

    /// <summary>
    /// This runs ahead of the base handling, which covers menu shortcuts, so a toolbar key works
    /// from any field. Its exceptions are logged and shown, like menu actions.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (_toolbarKeys.TryGetValue(keyData, out var toolbarAction))
        {
            try { toolbarAction(); }
            catch (Exception e) { Log.Error(e, "ProcessCmdKey"); MessageBox.Show(this, MainForm.Friendly(e), Text); }
            return true;
        }
        // Escape goes through Close and so through OnFormClosing's save prompt.
        if (keyData == Keys.Escape) { Close(); return true; }
        // Ctrl+Shift+Enter is a different key value, so it falls through to the base handling and
        // the Send At menu shortcut.
        if (keyData == (Keys.Control | Keys.Return)) { _ = SendAsync(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// With again set and a previous term, the prompt is skipped. An empty or cancelled entry
    /// leaves _lastFind unchanged and searches nothing.
    /// </summary>
    private void Find(bool again)
    {
        if (!again || _lastFind.Length == 0)
        {
            var find = InputDialog.Ask(this, "Find", "Fi&nd what:", _lastFind);
            if (string.IsNullOrEmpty(find)) return;
            _lastFind = find;
        }
        if (!TextFinder.FindNext(_body, _lastFind)) ScreenReader.Speak(this, _lastFind + " was not found.", true);
        else _body.Focus();
    }

    private void AttachFiles()
    {
        using var dialog = new OpenFileDialog { Multiselect = true, Title = "Insert Attachment" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The file is not read here. Each build reads it afresh from the path, into memory so that no
        // file stays open. A file moved or deleted after attaching fails when the message is sent or saved.
        foreach (var path in dialog.FileNames)
            AddAttachment(Path.GetFileName(path), () =>
                new MimePart(MimeTypes.GetMimeType(path))
                {
                    Content = new MimeContent(new MemoryStream(File.ReadAllBytes(path))),
                    ContentDisposition = new ContentDisposition("attachment"),
                    ContentTransferEncoding = ContentEncoding.Base64,
                    FileName = Path.GetFileName(path)
                });
        // The spoken confirmation gives the count when more than one file was chosen.
        ScreenReader.Speak(this, dialog.FileNames.Length == 1 ? "Attached." : $"Attached {dialog.FileNames.Length} files.", true);
    }

    /// <summary>
    /// The recording is attached by path and read at build time, like a chosen file. Focus moves to
    /// the attachment list, so Delete can remove it at once.
    /// </summary>
    private void RecordVoice()
    {
        using var dialog = new VoiceRecorderDialog(_settings);
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.FilePath is null) return;
        var path = dialog.FilePath;
        AddAttachment(Path.GetFileName(path), () =>
            new MimePart(MimeTypes.GetMimeType(path))
            {
                Content = new MimeContent(new MemoryStream(File.ReadAllBytes(path))),
                ContentDisposition = new ContentDisposition("attachment"),
                ContentTransferEncoding = ContentEncoding.Base64,
                FileName = Path.GetFileName(path)
            });
        _attachments.Focus();
        ScreenReader.Speak(this, "Voice message attached.", true);
    }

    /// <summary>
    /// Appends to _files and the list box together to keep their indexes aligned, selects the new
    /// item and shows the attachment row.
    /// </summary>
    private void AddAttachment(string name, Func<MimeEntity> make)
    {
        _files.Add((name, make));
        _attachments.Items.Add(name);
        _attachments.SelectedIndex = _attachments.Items.Count - 1;
        _changed = true;
        ShowRows();
    }

    /// <summary>
    /// The same index is removed from both lists. Selection moves to the item that took its place,
    /// or to the new last one: removing index 2 of 3 selects index 1. When none are left, focus
    /// goes to the body, because ShowRows hides the list.
    /// </summary>
    private void RemoveAttachment()
    {
        var i = _attachments.SelectedIndex;
        if (i < 0) return;
        var name = _files[i].name;
        _files.RemoveAt(i);
        _attachments.Items.RemoveAt(i);
        if (_attachments.Items.Count > 0) _attachments.SelectedIndex = Math.Min(i, _attachments.Items.Count - 1);
        else _body.Focus();
        ShowRows();
        ScreenReader.Speak(this, "Removed " + name, true);
    }

    /// <summary>
    /// The entries of a recipient box: commas and semicolons separate them, except inside a quoted
    /// name, so "Smith, John" &lt;john@example.com&gt; stays one entry. Empty entries are dropped.
    /// </summary>
    internal static IEnumerable<string> Entries(string text) =>
        Regex.Matches(text, @"(?:""(?:\\.|[^""\\])*""|[^;,])+").Cast<Match>().Select(m => m.Value.Trim()).Where(w => w.Length > 0);

    /// <summary>
    /// Empty text gives an empty list and true. One entry that does not parse, or a mailbox whose
    /// address has no @, fails the whole box.
    /// </summary>
    private static bool TryAddresses(string text, out InternetAddressList list)
    {
        list = [];
        foreach (var part in Entries(text))
        {
            if (!InternetAddress.TryParse(part, out var a) || a is MailboxAddress m && !m.Address.Contains('@')) return false;
            list.Add(a);
        }
        return true;
    }

    /// <summary>
    /// Built from the raw field text without validation, for printing and text export; the date is
    /// the current time in the "f" full date and short time format.
    /// </summary>
    private MessageView PreviewView() => new(Conn.Account.DisplayName, Conn.Account.Email, _to.Text, _cc.Text,
        DateTime.Now.ToString("f"), _subject.Text, [.. _files.Select(f => f.name)], _body.Text);

    /// <summary>
    /// Returns null after showing why, so callers just return. With forSending, names are resolved
    /// and at least one recipient is required; drafts and Save As may have no recipients, but each
    /// box must still parse.
    /// </summary>
    private MimeMessage? BuildMessage(bool forSending)
    {
        // A name with no "@" is looked up in the Address Book before mail goes out.
        if (forSending && new[] { _to, _cc, _bcc }.SelectMany(b => Entries(b.Text)).Any(p => !p.Contains('@'))
            && !CheckNames(true)) return null;
        // Boxes are checked in order To, Cc, Bcc; the first bad one gets focus through Problem.
        if (!TryAddresses(_to.Text, out var to)) { Problem(_to, "One of the To addresses doesn't look right."); return null; }
        if (!TryAddresses(_cc.Text, out var cc)) { Problem(_cc, "One of the Cc addresses doesn't look right."); return null; }
        if (!TryAddresses(_bcc.Text, out var bcc)) { Problem(_bcc, "One of the Bcc addresses doesn't look right."); return null; }
        if (forSending && to.Count + cc.Count + bcc.Count == 0)
        {
            Problem(_to, "The message must have at least one name in the To, Cc or Bcc box."); return null;
        }
        var account = Conn.Account;
        var m = new MimeMessage();
        // From is the account selected when the message is built, not when the form opened.
        m.From.Add(new MailboxAddress(account.DisplayName, account.Email));
        // Reply-To is added only when the account's setting contains an @.
        if (account.ReplyTo.Contains('@')) m.ReplyTo.Add(MailboxAddress.Parse(account.ReplyTo));
        if (account.Organization.Length > 0) m.Headers[HeaderId.Organization] = account.Organization;
        m.To.AddRange(to); m.Cc.AddRange(cc); m.Bcc.AddRange(bcc);
        m.Subject = _subject.Text.Trim();
        m.Headers[HeaderId.XMailer] = "TalkMail " + Updater.CurrentDisplay;
        // Normal priority adds neither X-Priority nor Importance.
        if (_priorityIndex == 0) { m.XPriority = XMessagePriority.Highest; m.Importance = MessageImportance.High; }
        if (_priorityIndex == 2) { m.XPriority = XMessagePriority.Lowest; m.Importance = MessageImportance.Low; }
        // Read receipts are requested to the sending account's own address.
        if (_receipt.Checked) m.Headers[HeaderId.DispositionNotificationTo] = new MailboxAddress(account.DisplayName, account.Email).ToString();
        // Threading needs the original's Message-Id. References is the original's list plus its
        // id, so References <a> with id <b> gives <a> <b>, and In-Reply-To is <b>.
        if (_replyTo?.MessageId is not null)
        {
            m.InReplyTo = _replyTo.MessageId;
            foreach (var r in _replyTo.References) m.References.Add(r);
            m.References.Add(_replyTo.MessageId);
        }
        // The body is plain text only; BodyBuilder adds the attachments around it when there are
        // any.
        var builder = new BodyBuilder { TextBody = _body.Text };
        // The attachment factories run here, so a file moved or deleted since attaching stops the
        // whole build.
        try { foreach (var f in _files) builder.Attachments.Add(f.make()); }
        catch (Exception e) { MessageBox.Show(this, "Couldn't read an attachment: " + e.Message, Text); return null; }
        m.Body = builder.ToMessageBody();
        return m;
    }

    /// <summary>
    /// Steps in order: re-entry guard, subject check, spelling, build, then one of three routes:
    /// the Outbox when not sending immediately or working offline, a delayed queue when undo
    /// seconds are set, otherwise a direct send.
    /// </summary>
    private async Task SendAsync()
    {
        // A second Send while a direct send is in progress is ignored.
        if (_sending) return;
        if (_settings.AskIfNoSubject && _subject.Text.Trim().Length == 0 && MessageBox.Show(this,
                "This message does not have a subject. Do you want to send it anyway?", Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) { _subject.Focus(); return; }
        // Spelling.CheckBox returns false when sending should stop.
        if (_settings.CheckSpellingBeforeSend && !Spelling.CheckBox(this, _body, _settings, true)) return;
        var message = BuildMessage(forSending: true);
        if (message is null) return;
        // Read once so the send and any Outbox fallback use the same account even if From changes.
        var conn = Conn;
        if (!_settings.SendImmediately || _settings.WorkOffline)
        {
            _main.PutInOutbox(conn, message);
            await Finished(sent: false);
            ScreenReader.Speak(_main, "Your message has been placed in the Outbox.", true);
            return;
        }
        // The message is queued to go out after the delay and the form closes at once; with 10
        // seconds it is scheduled for now plus 10.
        if (_settings.UndoSendSeconds > 0)
        {
            // Wait first, send after: the window to take it back.
            var seconds = _settings.UndoSendSeconds;
            _main.QueueSend(conn, message, DateTime.Now.AddSeconds(seconds), undo: true);
            await Finished(sent: true);
            ScreenReader.Speak(_main, $"Sending in {seconds} seconds. Press Ctrl+Z to undo.", true);
            return;
        }
        // While set, OnFormClosing refuses to close and further sends return at once.
        _sending = true;
        UseWaitCursor = true;
        _status.Text = "Sending...";
        ScreenReader.Speak(this, "Sending.", true);
        try
        {
            await conn.SendAsync(message);
            Sounds.Play(SoundEvent.MessageSent, _settings);
            ScreenReader.Speak(_main, "Message sent.", true);
            // Cleared before Finished, whose Close would otherwise be cancelled by OnFormClosing.
            _sending = false;
            await Finished(sent: true);
        }
        catch (Exception e)
        {
            Log.Error(e, "SendAsync");
            Sounds.Play(SoundEvent.MailError, _settings);
            // Cleared before the prompt, so the Outbox route's Close can go through.
            _sending = false;
            if (MessageBox.Show(this, "The message wasn't sent.\r\n\r\n" + MainForm.Friendly(e) +
                    "\r\n\r\nPut it in the Outbox, to be sent the next time you Send and Receive?",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                _main.PutInOutbox(conn, message);
                await Finished(sent: false);
            }
        }
        finally
        {
            _sending = false;
            // Finished may already have closed and disposed the form by now, so the controls are
            // touched only if it still exists.
            if (!IsDisposed) { UseWaitCursor = false; _status.Text = ""; }
        }
    }

    /// <summary>
    /// Deletes the draft copy because the message now lives in the Outbox, the queue or Sent. It
    /// clears _changed so Close does not ask to save.
    /// </summary>
    private async Task Finished(bool sent)
    {
        if (_draft is not null) { await _main.DeleteDraftSourceAsync(_draft); _draft = null; }
        if (sent && AfterSend is not null) try { await AfterSend(); } catch (Exception e) { Log.Error(e, "Finished"); }
        _changed = false;
        Close();
    }

    /// <summary>
    /// Unlike SendAsync, this skips the subject and spelling checks and goes straight to the
    /// Outbox.
    /// </summary>
    private void SendLater()
    {
        var message = BuildMessage(forSending: true);
        if (message is null) return;
        _main.PutInOutbox(Conn, message);
        Finished(sent: false);
        ScreenReader.Speak(_main, "Your message has been placed in the Outbox.", true);
    }

    /// <summary>
    /// The time is asked for only after the message has built successfully; cancelling the time
    /// keeps the form open with nothing queued.
    /// </summary>
    private void SendAt()
    {
        if (_settings.AskIfNoSubject && _subject.Text.Trim().Length == 0 && MessageBox.Show(this,
                "This message does not have a subject. Do you want to send it anyway?", Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) { _subject.Focus(); return; }
        if (_settings.CheckSpellingBeforeSend && !Spelling.CheckBox(this, _body, _settings, true)) return;
        var message = BuildMessage(forSending: true);
        if (message is null) return;
        var when = WhenDialog.Ask(this, "Send At", "&Send Then", reminder: false);
        if (when is null) return;
        _main.QueueSend(Conn, message, when.Value, undo: false);
        Finished(sent: false);
        ScreenReader.Speak(_main, "Your message will be sent " + WhenDialog.Describe(when.Value) +
            ". It waits in the Outbox; TalkMail needs to be running then, even in the tray.", true);
    }

    /// <summary>
    /// With no quick replies yet, it offers to save the current text as one instead of inserting.
    /// </summary>
    private void InsertQuickReply()
    {
        var replies = _settings.QuickReplies;
        if (replies.Count == 0)
        {
            if (MessageBox.Show(this, "You don't have any quick replies yet. Save what you've written in this message as a quick reply?",
                    "Quick Reply", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) SaveQuickReply();
            return;
        }
        var pick = PickDialog.Pick(this, "Quick Reply", "&Quick replies (type to find one):", [.. replies.Select(r => r.Name)], 0,
            "&Insert", width: 440);
        if (pick < 0) return;
        _body.Focus();
        // Line endings are normalized to CRLF as in Signature and replace the selection in the
        // body.
        _body.SelectedText = replies[pick].Text.Replace("\r\n", "\n").Replace("\n", "\r\n");
        ScreenReader.Speak(this, "Inserted " + replies[pick].Name + ".", true);
    }

    /// <summary>
    /// A selection is saved exactly as selected. Otherwise the whole body is cut at the signature
    /// delimiter: "Thanks!\r\n\r\n-- \r\nAnn" finds the delimiter at 9 and keeps "Thanks!\r\n",
    /// which is trimmed and given one CRLF.
    /// </summary>
    private void SaveQuickReply()
    {
        var text = _body.SelectionLength > 0 ? _body.SelectedText : _body.Text;
        var sig = text.IndexOf("\r\n-- \r\n", StringComparison.Ordinal);
        if (_body.SelectionLength == 0 && sig >= 0) text = text[..sig];
        if (text.Trim().Length == 0) { ScreenReader.Speak(this, "Write the text first, then save it as a quick reply.", true); return; }
        using var editor = new QuickReplyEditor(new QuickReply { Text = text.Trim() + "\r\n" });
        if (editor.ShowDialog(this) != DialogResult.OK) return;
        _settings.QuickReplies.Add(editor.Reply);
        // The list is kept sorted by name and saved straight away.
        _settings.QuickReplies.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
        _settings.Save();
        ScreenReader.Speak(this, "Quick reply " + editor.Reply.Name + " saved. Insert it in any message with Ctrl+Shift+Q.", true);
    }

    /// <summary>
    /// The new copy is saved before the old one is deleted, so a failed save keeps the previous
    /// draft. True tells SaveAndClose the save worked.
    /// </summary>
    private async Task<bool> SaveDraftAsync()
    {
        var message = BuildMessage(forSending: false);
        if (message is null) return false;
        try
        {
            var source = await _main.SaveDraftAsync(Conn, message);
            if (_draft is not null) await _main.DeleteDraftSourceAsync(_draft);
            _draft = source;
            _changed = false;
            _status.Text = "Saved in Drafts.";
            ScreenReader.Speak(this, "Your message has been saved in your Drafts folder.", true);
            return true;
        }
        catch (Exception e)
        {
            Log.Error(e, "SaveDraftAsync");
            MessageBox.Show(this, "The message couldn't be saved: " + MainForm.Friendly(e), Text,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }

    private void SaveAs()
    {
        var message = BuildMessage(forSending: false);
        if (message is null) return;
        // The message is built even for text export, so bad addresses stop both formats. Invalid
        // filename characters are dropped by splitting on them and joining the pieces, so "Re:
        // plans?" becomes "Re plans".
        using var dialog = new SaveFileDialog
        {
            Title = "Save Message As",
            FileName = string.Concat((_subject.Text.Length > 0 ? _subject.Text : "message")
                      .Split(Path.GetInvalidFileNameChars())).Trim(),
            Filter = "Mail (*.eml)|*.eml|Text Files (*.txt)|*.txt",
            DefaultExt = "eml"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // FilterIndex is 1-based, so 2 is the text filter, which writes the readable preview
            // instead of MIME.
            if (dialog.FilterIndex == 2) File.WriteAllText(dialog.FileName, MessageText.ForReading(PreviewView(), true, false));
            else message.WriteTo(dialog.FileName);
            ScreenReader.Speak(this, "Saved.", true);
        }
        catch (Exception e) { MessageBox.Show(this, "Couldn't save it: " + e.Message, Text); }
    }

    private void ShowProperties()
    {
        // Shown from the raw field text, so it works even when addresses would not parse.
        var text = $"From: {Conn.Account.DisplayName} <{Conn.Account.Email}>\r\n" +
                   $"To: {_to.Text}\r\nCc: {_cc.Text}\r\nBcc: {_bcc.Text}\r\nSubject: {_subject.Text}\r\n" +
                   $"Priority: {(new[] { "High", "Normal", "Low" })[_priorityIndex]}\r\n" +
                   $"Read receipt: {(_receipt.Checked ? "requested" : "not requested")}\r\n" +
                   $"Attachments: {(_files.Count == 0 ? "none" : string.Join(", ", _files.Select(f => f.name)))}\r\n" +
                   $"Length: {_body.TextLength:N0} characters";
        PropertiesDialog.Show(this, "Properties", text, "");
    }

    /// <summary>
    /// Shows a warning and focuses the field to fix.
    /// </summary>
    private void Problem(Control field, string message)
    {
        MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        field.Focus();
    }

    /// <summary>
    /// During a direct send every close is refused. Unsaved changes prompt only when the user
    /// closes, with No as the default. No closes without saving; Yes cancels this close and starts
    /// an async save that closes again.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (_sending) { e.Cancel = true; return; }
        if (_changed && e.CloseReason == CloseReason.UserClosing)
        {
            switch (MessageBox.Show(this, "Do you want to save changes to this message?", Text,
                    MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2))
            {
                case DialogResult.Cancel: e.Cancel = true; break;
                case DialogResult.Yes:
                    e.Cancel = true;
                    _ = SaveAndClose();
                    break;
            }
        }
        base.OnFormClosing(e);
    }

    /// <summary>
    /// Closes only after a successful save, which has cleared _changed, so the second close goes
    /// through without a prompt; a failed save leaves the form open.
    /// </summary>
    private async Task SaveAndClose()
    {
        if (await SaveDraftAsync()) Close();
    }
}

/*
 * Shows one message in a read-only text box, with a menu bar and a row of buttons whose commands
 * mostly call methods on the MainForm passed to the constructor. The caller builds the form and
 * then fills it through ShowText. Menu items, toolbar buttons and the keys caught in ProcessCmdKey
 * all await their action and catch any exception, which is logged and shown in a message box. Each
 * toolbar button also registers an Alt+letter key in _toolbarKeys, which ProcessCmdKey checks
 * before any other key.
 */
namespace TalkMail;

/// <summary>
/// A plain, keyboard and screen reader friendly view of one message.
///
/// Everything a reader needs lives in standard form controls - there is
/// nothing to draw and nothing to learn. Ctrl+&lt; and Ctrl+&gt; move to the
/// previous and next message in the folder, which also makes this window the
/// natural place to read several messages one after another.
/// </summary>
public class ReadForm : Form
{
    readonly MainForm _main;
    readonly TextBox _text = new()
    {
        Multiline = true,
        ReadOnly = true,
        WordWrap = true,
        ScrollBars = ScrollBars.Vertical,
        HideSelection = false,          // so the selection still shows after focus moves
        BackColor = SystemColors.Window,
        Dock = DockStyle.Fill,
        AccessibleName = "Message",
    };
    /// <summary>
    /// The last search term. While it is empty, F3 asks for one; after that F3 searches again for
    /// it without asking.
    /// </summary>
    string _lastFind = "";
    /// <summary>
    /// Maps Alt+letter to a toolbar action. Tool fills it and ProcessCmdKey reads it first, so
    /// these keys are handled here before the base class sees them.
    /// </summary>
    readonly Dictionary<Keys, Func<Task>> _toolbarKeys = new();

    public ReadForm(MainForm main, Settings settings)
    {
        _main = main;
        Font = SystemFonts.MessageBoxFont ?? Font;
        Size = new Size(860, 680);
        StartPosition = FormStartPosition.CenterParent;
        // Lets ProcessCmdKey see keys even while the text box has focus.
        KeyPreview = true;

        float[] sizes = { 8f, 9f, 10f, 12f, 14f };
        // Clamping turns any TextSize into an index: 2 gives 10pt, 7 becomes 4 (14pt) and -1
        // becomes 0 (8pt).
        _text.Font = new Font(Font.FontFamily, sizes[Math.Clamp(settings.TextSize, 0, sizes.Length - 1)]);

        var menu = new MenuStrip();
        menu.Items.AddRange(new ToolStripItem[]
        {
            Menu("&File",
                Item("&New Message", Keys.Control | Keys.N, () => _main.Compose()),
                Item("Save &As...", Keys.Control | Keys.S, _main.SaveAsAsync),
                Item("Save Attac&hments...", Keys.Control | Keys.Shift | Keys.S, _main.ShowAttachmentsAsync),
                new ToolStripSeparator(),
                Item("&Print...", Keys.Control | Keys.P, _main.PrintAsync),
                new ToolStripSeparator(),
                Item("P&roperties", Keys.Alt | Keys.Enter, _main.PropertiesAsync),
                new ToolStripSeparator(),
                Item("&Close", Keys.None, Close, "Esc")),
            Menu("&Edit",
                Item("&Copy", Keys.None, () =>
                {
                    // With nothing selected, Copy puts the whole message on the clipboard instead
                    // of doing nothing.
                    if (_text.SelectionLength > 0) _text.Copy();
                    else Clipboard.SetText(_text.Text);
                }, "Ctrl+C"),
                Item("Select &All", Keys.None, _text.SelectAll, "Ctrl+A"),
                Item("&Find Text...", Keys.F3, () => Find(again: _lastFind.Length > 0)),
                new ToolStripSeparator(),
                Item("Mo&ve to Folder...", Keys.Control | Keys.Shift | Keys.V, async () =>
                {
                    // Close runs only if the move completes; if it throws, the error is shown and
                    // the window stays open.
                    await _main.MoveOrCopyToFolderAsync(copy: false);
                    Close();
                }),
                Item("Cop&y to Folder...", Keys.None, () => _main.MoveOrCopyToFolderAsync(copy: true)),
                Item("&Delete", Keys.Control | Keys.D, async () => { await _main.DeleteAsync(); Close(); }, "Ctrl+D")),
            Menu("&View",
                Item("&Previous Message", Keys.None, () => _main.ShowNeighbourInWindowAsync(-1), "Ctrl+<"),
                Item("&Next Message", Keys.None, () => _main.ShowNeighbourInWindowAsync(1), "Ctrl+>"),
                Item("Next &Unread Message", Keys.Control | Keys.U, () => _main.ShowNeighbourInWindowAsync(1, unreadOnly: true))),
            Menu("&Tools",
                Item("Address &Book...", Keys.Control | Keys.Shift | Keys.B, () => _main.OpenContacts()),
                Item("Add &Sender to Address Book", Keys.None, _main.AddSenderToContacts)),
            Menu("&Message",
                Item("&Reply to Sender", Keys.Control | Keys.R, () => _main.ReplyAsync("reply")),
                Item("Reply to &All", Keys.Control | Keys.Shift | Keys.R, () => _main.ReplyAsync("replyall")),
                Item("&Forward", Keys.Control | Keys.F, () => _main.ReplyAsync("forward")),
                Item("Forward As A&ttachment", Keys.None, () => _main.ReplyAsync("forwardattach")),
                new ToolStripSeparator(),
                Item("Fla&g Message", Keys.None, _main.FlagAsync)),
            Menu("&Help",
                Item("&Contents and Index", Keys.F1, () =>
                    MessageBox.Show(this,
                        "Ctrl+< and Ctrl+>: previous and next message. Ctrl+U: next unread message. F3: find text. Enter on a line with a web link: open it.\r\n" +
                        "Ctrl+R reply, Ctrl+Shift+R reply all, Ctrl+F forward, Ctrl+P print, Ctrl+S save, Ctrl+Shift+S attachments, Ctrl+D delete. Escape closes.\r\n" +
                        "Toolbar keys: Alt+R Reply, Alt+L Reply All, Alt+W Forward, Alt+P Print, Alt+D Delete, Alt+O Previous, Alt+X Next, Alt+A Addresses.",
                        "Help")))
        });

        var tools = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            WrapContents = true,
            AccessibleName = "Toolbar",
        };
        // Each button's & mnemonic matches the letter passed in, so Alt+R works whether the key
        // comes through the dictionary or the button's mnemonic.
        Tool("&Reply", Keys.R, "Ctrl+R", () => _main.ReplyAsync("reply"), tools);
        Tool("Reply A&ll", Keys.L, "Ctrl+Shift+R", () => _main.ReplyAsync("replyall"), tools);
        Tool("For&ward", Keys.W, "Ctrl+F", () => _main.ReplyAsync("forward"), tools);
        Tool("&Print", Keys.P, "Ctrl+P", _main.PrintAsync, tools);
        Tool("&Delete", Keys.D, "Ctrl+D", async () => { await _main.DeleteAsync(); Close(); }, tools);
        Tool("Previ&ous", Keys.O, "Ctrl+<", () => _main.ShowNeighbourInWindowAsync(-1), tools);
        Tool("Ne&xt", Keys.X, "Ctrl+>", () => _main.ShowNeighbourInWindowAsync(1), tools);
        Tool("&Addresses", Keys.A, "Ctrl+Shift+B", () => { _main.OpenContacts(); return Task.CompletedTask; }, tools);

        // Tab goes from the message to the toolbar, so the message gets focus first.
        _text.TabIndex = 0;
        tools.TabIndex = 1;
        // The Fill control is added first and the menu last, so the menu docks at the very top,
        // the toolbar sits below it, and the text box takes the rest of the space.
        Controls.Add(_text);
        Controls.Add(tools);
        Controls.Add(menu);
        MainMenuStrip = menu;
    }

    /// <summary>
    /// The caret goes to the start and the box scrolls there, so each new message is read from the
    /// top and not from where the last one was left.
    /// </summary>
    public void ShowText(string title, string text)
    {
        Text = title + " - TalkMail";
        _text.Text = text;
        _text.Select(0, 0);
        _text.ScrollToCaret();
        _text.Focus();
    }

    /// <summary>
    /// With again set and a term already stored, the prompt is skipped. Otherwise the prompt opens
    /// with the old term filled in. Cancelling or entering nothing leaves _lastFind unchanged.
    /// </summary>
    void Find(bool again)
    {
        if (!again || _lastFind.Length == 0)
        {
            string? what = InputDialog.Ask(this, "Find", "Fi&nd what:", _lastFind);
            if (string.IsNullOrEmpty(what)) return;
            _lastFind = what;
        }

        if (!TextFinder.FindNext(_text, _lastFind))
        {
            // A failed search is spoken and focus stays put.
            ScreenReader.Speak(this, _lastFind + " was not found.", interrupt: true);
            return;
        }
        _text.Focus();
    }

    ToolStripMenuItem Menu(string text, params ToolStripItem[] items)
    {
        var menu = new ToolStripMenuItem(text);
        menu.DropDownItems.AddRange(items);
        return menu;
    }

    /// <summary>
    /// Wraps a plain Action as an already-completed task so both kinds of command share one click
    /// handler.
    /// </summary>
    ToolStripMenuItem Item(string text, Keys keys, Action action, string? keysText = null)
        => Item(text, keys, () => { action(); return Task.CompletedTask; }, keysText);

    /// <summary>Menu item that works in this window rather than the main one, and
    /// can act on the message shown here.</summary>
    ToolStripMenuItem Item(string text, Keys keys, Func<Task> action, string? keysText = null)
    {
        var item = new ToolStripMenuItem(text);
        if (keys != Keys.None) item.ShortcutKeys = keys;
        if (keysText != null) item.ShortcutKeyDisplayString = keysText;
        // The handler is async void, so the catch is needed to keep a failed command from going on
        // to the application-wide exception handler.
        item.Click += async (_, _) =>
        {
            try { await action(); }
            catch (Exception ex) { Log.Error(ex); MessageBox.Show(this, MainForm.Friendly(ex), Text); }
        };
        return item;
    }

    void Tool(string text, Keys letter, string description, Func<Task> action, FlowLayoutPanel bar)
    {
        var button = new Button
        {
            Text = text,
            AutoSize = true,
            AccessibleName = text.Replace("&", ""),
            AccessibleDescription = $"Alt+{letter}, or {description}",
        };
        button.Click += async (_, _) => await RunTool(action);
        bar.Controls.Add(button);
        // The key is Alt plus the letter. A second tool using the same letter would replace the
        // first one's entry.
        _toolbarKeys[Keys.Alt | letter] = action;
    }

    async Task RunTool(Func<Task> action)
    {
        try { await action(); }
        catch (Exception ex) { Log.Error(ex); MessageBox.Show(this, MainForm.Friendly(ex), Text); }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (_toolbarKeys.TryGetValue(keyData, out Func<Task>? tool))
        {
            // RunTool catches its own errors, so its task can be discarded here.
            _ = RunTool(tool);
            return true;
        }

        switch (keyData)
        {
            case Keys.Escape:
                Close();
                return true;

            // Ctrl+comma and Ctrl+period are the two keys marked < and > on a
            // US keyboard.
            case Keys.Control | Keys.Oemcomma:
                _ = RunTool(() => _main.ShowNeighbourInWindowAsync(-1));
                return true;
            case Keys.Control | Keys.OemPeriod:
                _ = RunTool(() => _main.ShowNeighbourInWindowAsync(1));
                return true;

            case Keys.Enter:
                // Enter is only taken over in the message box. Elsewhere it falls through, so
                // Enter still presses a focused button.
                if (!_text.Focused) break;
                string text = _text.Text;
                // Keeps the end of the text from being used as a start past its last character.
                int pos = Math.Min(_text.SelectionStart, text.Length);
                // LastIndexOf would throw for a start of -1, so a caret at 0 is handled apart.
                int start = pos == 0 ? 0 : text.LastIndexOf('\n', pos - 1) + 1;
                int end = text.IndexOf('\r', pos);
                if (end < 0) end = text.Length;
                string? link = MessageText.LinkAt(text[start..end], pos - start);
                if (link != null) _main.OpenLink(link);
                else ScreenReader.Speak(this, "There's no web link on this line.", interrupt: true);
                return true;
        }
        // Everything else, including the menu shortcut keys, is left to the base class.
        return base.ProcessCmdKey(ref msg, keyData);
    }
}

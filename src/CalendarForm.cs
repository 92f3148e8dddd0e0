namespace TalkMail;

/// <summary>The calendar wears Outlook's calendar keys: Day, Week, Month. Alt+Right and
/// Alt+Left step along whatever the current view is, and the heading at the top names
/// it: "Saturday, November 21, 2026", "Week of November 15 to November 21, 2026" or
/// "November 2026". Appointments read as "10 o'clock, Project review, at Quarantine":
/// the start time, the subject and the place, then whether it repeats or is a meeting.
/// Enter or a double click opens, and Delete deletes.</summary>
public class CalendarForm : Form
{
    private readonly MainForm _main;
    private readonly Settings _settings;

    private readonly Label _heading = new() { AutoSize = true, Padding = new Padding(4) };
    private readonly ListView _list = new()
    {
        View = View.Details,
        FullRowSelect = true,
        HideSelection = false,
        MultiSelect = false,
        HeaderStyle = ColumnHeaderStyle.None,
        Dock = DockStyle.Fill,
    };
    private readonly TextBox _details = new()
    {
        Multiline = true,
        ReadOnly = true,
        ScrollBars = ScrollBars.Vertical,
        Dock = DockStyle.Fill,
        BackColor = SystemColors.Window,
        AccessibleName = "Appointment details",
    };

    private DateTime _day = DateTime.Today;

    public CalendarForm(MainForm main, Settings settings)
    {
        _main = main;
        _settings = settings;
        Text = "Calendar - TalkMail";
        Icon = main.Icon;
        Size = new Size(900, 650);
        StartPosition = FormStartPosition.CenterParent;
        KeyPreview = true;
        // MessageBoxFont can be null, so the form keeps its own font then.
        Font = SystemFonts.MessageBoxFont ?? Font;

        // With no header, one wide column holds each spoken line whole.
        _list.Columns.Add(new ColumnHeader { Text = "", Width = 2000 });
        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
        split.Panel1.Controls.Add(_list);
        split.Panel2.Controls.Add(_details);
        var headingPanel = new Panel { Dock = DockStyle.Top, Height = 32 };
        headingPanel.Controls.Add(_heading);
        Controls.Add(split);
        Controls.Add(headingPanel);
        MenuStrip menu = BuildMenu();
        Controls.Add(menu);
        MainMenuStrip = menu;

        // Setting SplitterDistance throws when it falls outside the panels' minimum sizes. At the
        // starting height of 650 it is 357.
        Load += (_, _) => { try { split.SplitterDistance = Height * 55 / 100; } catch { /* window too small to divide */ } };
        _list.SelectedIndexChanged += (_, _) => ShowDetails();
        _list.KeyDown += (_, e) =>
        {
            // Only the bare keys are taken, so modified Enter and Delete pass through.
            // SuppressKeyPress keeps the key from reaching the list as well.
            if (e.KeyCode == Keys.Enter && e.Modifiers == Keys.None) { e.SuppressKeyPress = true; OpenSelected(); }
            else if (e.KeyCode == Keys.Delete && e.Modifiers == Keys.None) { e.SuppressKeyPress = true; DeleteSelected(); }
        };
        _list.DoubleClick += (_, _) => OpenSelected();

        // When anything in the calendar is saved or removed, it shows here.
        Calendar.Changed += OnCalendarChanged;
        // Calendar.Changed is static, so without this a closed window would stay subscribed and
        // still be refilled on every change.
        FormClosed += (_, _) => Calendar.Changed -= OnCalendarChanged;

        Fill(speak: false);
    }

    /// <summary>Another window or the telephone side changed the calendar.</summary>
    private void OnCalendarChanged()
    {
        if (IsDisposed) return;
        // Calendar.Changed can be raised off the UI thread, so the refill is posted back to it.
        // The IsDisposed check comes first because BeginInvoke on a disposed form throws.
        if (InvokeRequired) { BeginInvoke(OnCalendarChanged); return; }
        Fill(speak: false, keep: SelectedOccurrence);
    }

    // ---- views ----

    /// <summary>The view the list is showing, from settings (Day, Week, Month or Upcoming).</summary>
    private string ViewName => _settings.CalendarView is "Week" or "Month" or "Upcoming" ? _settings.CalendarView : "Day";

    private MenuStrip BuildMenu()
    {
        var bar = new MenuStrip();

        bar.Items.Add(Menu("&File",
            Item("New &Appointment", Keys.Control | Keys.N, () => NewAppointment(false)),
            Item("New &Meeting Request", Keys.Control | Keys.Shift | Keys.Q, () => NewAppointment(true)),
            Item("&Open", Keys.Control | Keys.O, OpenSelected, "Enter"),
            Item("&Delete", Keys.None, DeleteSelected, "Delete"),
            new ToolStripSeparator(),
            Item("&Close Calendar", Keys.None, Close, "Esc")));

        // Day, week, month, and Ctrl+Alt+1 through 4: Outlook's calendar views.
        var views = new (string Name, string Value, Keys Keys)[]
        {
            ("&Day", "Day", Keys.Control | Keys.Alt | Keys.D1),
            ("&Week", "Week", Keys.Control | Keys.Alt | Keys.D2),
            ("&Month", "Month", Keys.Control | Keys.Alt | Keys.D3),
            ("&Upcoming (next 60 days)", "Upcoming", Keys.Control | Keys.Alt | Keys.D4),
        }.Select(v => (v.Value, Menu: Item(v.Name, v.Keys, () => SetView(v.Value)))).ToList();
        ToolStripMenuItem viewMenu = Menu("&View", views.Select(v => (ToolStripItem)v.Menu).ToArray());
        viewMenu.DropDownOpening += (_, _) =>
        {
            // The check marks are set each time the menu opens, so they follow a view changed by a
            // shortcut key.
            string now = ViewName;
            foreach (var (view, item) in views) item.Checked = view == now;
        };
        bar.Items.Add(viewMenu);

        // Outlook's Go menu for a calendar: Today, Go to Date, the next and previous
        // pressings, and switching to Mail or Contacts.
        bar.Items.Add(Menu("&Go",
            Item("&Today", Keys.Control | Keys.T, () => GoTo(DateTime.Today)),
            Item("Go to &Date...", Keys.Control | Keys.G, AskDate),
            Item("&Next Day, Week or Month", Keys.Alt | Keys.Right, () => Step(1)),
            Item("&Previous Day, Week or Month", Keys.Alt | Keys.Left, () => Step(-1)),
            new ToolStripSeparator(),
            Item("&Mail", Keys.Control | Keys.D1, () => _main.ShowMail()),
            Item("&Calendar", Keys.Control | Keys.D2, () => _list.Focus()),
            Item("C&ontacts", Keys.Control | Keys.D3, () => _main.OpenContacts())));

        bar.Items.Add(Menu("&Help",
            Item("Calendar &Keys", Keys.F1, () => MessageBox.Show(this,
                "Ctrl+N new appointment. Ctrl+Shift+Q new meeting request (invites people by email).\r\n" +
                "Enter opens the appointment. Delete deletes it. F6 moves between the list and the details.\r\n" +
                "Alt+Right and Alt+Left: next and previous day, week or month. Ctrl+T today. Ctrl+G go to a date.\r\n" +
                "Ctrl+Alt+1 day, Ctrl+Alt+2 week, Ctrl+Alt+3 month, Ctrl+Alt+4 the next 60 days.\r\n" +
                "Ctrl+1 mail, Ctrl+2 calendar, Ctrl+3 contacts. Escape closes the calendar.\r\n\r\n" +
                "Dates can be typed as today, tomorrow, friday, 11/20 or Nov 20. " +
                "Times as 2, 2pm, 2:30 or 1430 (1 to 7 without AM or PM mean afternoon).",
                "Calendar keys - TalkMail"))));

        return bar;
    }

    /// <summary>A menu item that runs its action, shows its letter, and reports a failure in a message box.</summary>
    private ToolStripMenuItem Item(string text, Keys keys, Action a, string? shown = null)
    {
        var item = new ToolStripMenuItem(text);
        // A Keys.None item gets no shortcut.
        if (keys != Keys.None) item.ShortcutKeys = keys;
        // Enter, Delete and Esc are handled by the list's KeyDown and by ProcessCmdKey. This text
        // only shows them in the menu.
        if (shown != null) item.ShortcutKeyDisplayString = shown;
        item.Click += (_, _) =>
        {
            try { a(); }
            catch (Exception ex) { Log.Error(ex, "BuildMenu"); MessageBox.Show(this, ex.Message, Text); }
        };
        return item;
    }

    internal static ToolStripMenuItem Menu(string text, params ToolStripItem[] items)
    {
        ToolStripMenuItem m = new(text);
        m.DropDownItems.AddRange(items);
        return m;
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // F6 jumps between the list of appointments and their details, as in Outlook.
        // Escape closes the calendar, whichever of its two parts is in front.
        if (keyData == Keys.Escape) { Close(); return true; }
        // With only two panes, Shift+F6 toggles just as F6 does.
        if (keyData is Keys.F6 or (Keys.F6 | Keys.Shift))
        {
            if (_list.Focused) _details.Focus(); else _list.Focus();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>The date range the current view covers (start inclusive, end exclusive),
    /// plus the heading that names it.</summary>
    private (DateTime From, DateTime To, string Label) Range()
    {
        switch (ViewName)
        {
            case "Week":
            {
                // DayOfWeek counts Sunday as 0, so Wednesday, November 18, 2026 (3) goes back to
                // Sunday, November 15.
                DateTime start = _day.AddDays(-(int)_day.DayOfWeek); // Outlook opens on Sunday
                return (start, start.AddDays(7), $"Week of {start:MMMM d} to {start.AddDays(6):MMMM d, yyyy}");
            }
            case "Month":
            {   DateTime start = new(_day.Year, _day.Month, 1);
                // The range always starts on the 1st, whatever day _day is on.
                return (start, start.AddMonths(1), start.ToString("MMMM yyyy"));
            }
            case "Upcoming":
                // Upcoming ignores _day and always starts today.
                return (DateTime.Today, DateTime.Today.AddDays(60), "The next 60 days, from today");
            default:
                // The equality with Today holds because _day is always kept at midnight.
                return (_day, _day.AddDays(1), _day.ToString("dddd, MMMM d, yyyy") + (_day == DateTime.Today ? ", today" : ""));
        }
    }

    /// <summary>The occurrence the list's selection names, or null for the note row.</summary>
    private Occurrence? SelectedOccurrence =>
        _list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Tag as Occurrence : null;

    /// <summary>Rebuilds the list for the current view, keeping the selection on the
    /// appointment already picked if it is still there (so a change from above doesn't
    /// bring the reader back to the top).</summary>
    private void Fill(bool speak, Occurrence? keep = null)
    {
        (DateTime from, DateTime to, string label) = Range();
        _heading.Text = label;
        // The screen reader names the list by the range it shows.
        _list.AccessibleName = label;
        List<Occurrence> items = Calendar.Between(from, to);

        _list.BeginUpdate();
        _list.Items.Clear();
        bool spanDays = ViewName != "Day";
        foreach (Occurrence occurrence in items)
        {
            Appointment a = occurrence.Item;
            var parts = new List<string> { Calendar.When(a, occurrence.Start, occurrence.End, spanDays) };
            parts.Add(a.Title.Length > 0 ? a.Title : "(no subject)");
            if (a.Location.Length > 0) parts.Add("at " + a.Location);
            if (a.Repeat != Repeat.None) parts.Add("repeats");
            if (a.IsMeeting) parts.Add(a.IAmOrganizer
                ? $"meeting with {a.Attendees.Count} {(a.Attendees.Count == 1 ? "person" : "people")}"
                : "meeting" + (a.MyResponse.Length > 0 ? ", " + Calendar.StatusWord(a.MyResponse) : ", not answered"));
            _list.Items.Add(new ListViewItem(string.Join(", ", parts)) { Tag = occurrence });
        }
        // This row has no Tag, so SelectedOccurrence is null on it. Enter then starts a new
        // appointment, and Delete does nothing.
        if (items.Count == 0)
            _list.Items.Add(new ListViewItem("No appointments. Press Ctrl+N to add one."));
        _list.EndUpdate();

        // Keep the reader's place: the same appointment on the same day, if there is one.
        int index = 0;
        if (keep != null)
        {
            // A repeating appointment gives several occurrences with the same Uid, so Start is
            // what tells them apart. With no match, the first row is selected.
            ListViewItem? match = _list.Items.Cast<ListViewItem>()
                .FirstOrDefault(i => i.Tag is Occurrence o && o.Item.Uid == keep.Item.Uid && o.Start == keep.Start);
            if (match != null) index = match.Index;
        }
        if (_list.Items.Count > 0)
        {
            // Selecting a row raises SelectedIndexChanged, which updates the details.
            _list.Items[index].Selected = true;
            _list.Items[index].Focused = true;
            _list.Items[index].EnsureVisible();
        }
        ShowDetails();

        if (speak)
        {
            // The count comes from items, so the note row is not counted.
            int count = items.Count;
            ScreenReader.Speak(this, label + ". " + (count == 0 ? "No appointments" : count == 1 ? "1 appointment" : count + " appointments") + ".", interrupt: true);
        }
    }

    private void ShowDetails()
    {
        // Multiline TextBox breaks lines only on CRLF. The first Replace also turns an existing
        // "\r\n" into "\r\r\n", which the second undoes, so "a\r\nb\nc" becomes "a\r\nb\r\nc".
        _details.Text = SelectedOccurrence is { } o
            ? Calendar.Details(o.Item, o.Start).Replace("\n", "\r\n").Replace("\r\r\n", "\r\n")
            : "";
    }

    private void SetView(string view)
    {
        _settings.CalendarView = view;
        _settings.Save();
        Fill(speak: true);
        _list.Focus();
    }

    /// <summary>Jumps to a day, as Ctrl+G does in Outlook.</summary>
    private void GoTo(DateTime day)
    {
        // The time part is dropped so _day stays at midnight.
        _day = day.Date;
        Fill(speak: true);
        _list.Focus();
    }

    /// <summary>Alt+Right and Alt+Left: the next or previous day, week or month.</summary>
    private void Step(int n)
    {
        // AddMonths clamps to the month's end: January 31 goes to February 28, and one more step
        // gives March 28, not 31.
        _day = ViewName switch { "Week" => _day.AddDays(7 * n), "Month" => _day.AddMonths(n), "Upcoming" => _day, _ => _day.AddDays(n) };
        if (ViewName == "Upcoming")
        {
            // There is no going next or previous in a window that starts at today.
            ScreenReader.Speak(this, "Upcoming shows the next 60 days. Use the View menu to see a day, week or month.", interrupt: true);
            return;
        }
        Fill(speak: true);
        _list.Focus();
    }

    private void AskDate()
    {
        var text = InputDialog.Ask(this, "Go to Date", "&Date (for example: tomorrow, friday, 11/20, Nov 20 2026):", _day.ToString("d"));
        if (text == null) return;
        if (Calendar.ParseDate(text) is DateTime date)
        {
            GoTo(date);
            return;
        }
        MessageBox.Show(this, "TalkMail doesn't understand the date \"" + text + "\".", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>Puts focus in the appointment list.</summary>
    public void FocusList() => _list.Focus();

    /// <summary>Opens on a day, switching away from Upcoming to the day view.</summary>
    public void GoToDay(DateTime day)
    {
        _day = day.Date;
        // This changes the view in memory only. Unlike SetView, it does not call Save.
        if (ViewName == "Upcoming") _settings.CalendarView = "Day";
        Fill(speak: false);
    }

    private void NewAppointment(bool meeting)
    {
        // Outlook opens a new appointment on the day the selected one falls on.
        DateTime day = ViewName == "Upcoming"
            ? DateTime.Today
            : SelectedOccurrence is { } o ? o.Start.Date : _day;
        // Ctrl+N and Ctrl+Shift+Q: an appointment, or a meeting request that goes to
        // people by email (Outlook's "Invite Attendees" in the Meeting menu).
        using var form = new AppointmentForm(_main, _settings, null, meeting, day);
        if (form.ShowDialog(this) != DialogResult.OK || form.Result == null) return;
        // The save is not awaited. When it lands, Calendar.Changed refills the list again.
        _main.SaveAppointmentAsync(form.Result, null, owner: this);
        // Moves the view to the new appointment's day. Upcoming keeps its fixed range, so it is
        // not refilled here.
        _day = form.Result.Start.Date;
        if (ViewName != "Upcoming") Fill(speak: false);
    }

    private void OpenSelected()
    {
        if (SelectedOccurrence is not { Item: var original } o) { NewAppointment(false); return; }
        // A copy taken before editing serves as the baseline for the save.
        string before = System.Text.Json.JsonSerializer.Serialize(original);
        Appointment copy = System.Text.Json.JsonSerializer.Deserialize<Appointment>(before)!;
        using var form = new AppointmentForm(_main, _settings, original, original.IsMeeting, o.Start.Date);
        if (form.ShowDialog(this) != DialogResult.OK || form.Result == null) return;
        _main.SaveAppointmentAsync(form.Result, before: copy, owner: this);
    }

    private void DeleteSelected()
    {
        if (SelectedOccurrence is not { Item: var a } o) return;
        // a is the whole appointment, not this occurrence, so deleting a repeating one removes the
        // series.
        string forSeries = a.Repeat != Repeat.None ? " This deletes every time it repeats." : "";
        // No is the default button, so pressing Enter on the prompt keeps the appointment.
        if (MessageBox.Show(this, "Delete \"" + a.Title + "\"?" + forSeries, Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        _main.DeleteAppointmentAsync(a, owner: this);
    }
}

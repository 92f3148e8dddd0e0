/*
 * Provides the calendar's appointment dialog and its reminder window. AppointmentForm fills its
 * fields from an existing appointment or a new default. It tracks the appointment's length so that
 * moving the start moves the end. On OK it validates the fields and builds Result on a JSON copy
 * of the existing item. ReminderForm keeps a list of due occurrences in step with its list box and
 * hands each dismissal or snooze to Calendar. Hiding the window snoozes whatever is still listed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace TalkMail;

/// <summary>
/// Dialog for creating or opening an appointment or meeting request. The caller reads Result after
/// OK, and Result is set only when Build succeeds.
/// </summary>
public class AppointmentForm : FieldDialog
{
    private readonly Settings _settings;
    private readonly Appointment? _existing;
    private readonly bool _meeting;
    private readonly bool _readOnly;
    private readonly TextBox _title, _location, _startDate, _startTime, _endDate, _endTime, _until, _to, _notes;
    private readonly CheckBox _allDay;
    private readonly ComboBox _reminder, _repeat, _account;
    private readonly List<Account> _accounts;
    /// <summary>
    /// Duration that KeepLength reapplies whenever the start is edited. End edits replace it only
    /// when the new end parses and falls after the start.
    /// </summary>
    private TimeSpan _length;

    public Appointment Result { get; private set; } = null!;

    public AppointmentForm(MainForm main, Settings settings, Appointment? existing, bool meeting, DateTime? day)
        : base(existing == null ? (meeting ? "New Meeting Request" : "New Appointment")
                                : (existing.Repeat != Repeat.None ? "Open Recurring Item" : "Open Appointment"),
              existing != null && existing.Repeat != Repeat.None)
    {
        _settings = settings;
        _existing = existing;
        // An existing item's own meeting flag wins over the meeting argument.
        _meeting = existing?.IsMeeting ?? meeting;
        // An item whose organizer is someone else is read-only, as is any item the base dialog
        // already marks read-only.
        _readOnly = ReadOnly || (existing != null && existing.OrganizerEmail.Length > 0 && !existing.IAmOrganizer);
        var a = existing ?? NewDefault(day ?? DateTime.Today);
        _length = a.End - a.Start;
        _accounts = settings.Accounts.ToList();

        var t = Tab("Appointme&nt");
        if (_meeting)
        {
            Add(t, "&From:", _account = Drop(_accounts.Select(x => x.Email).ToArray()));
            // FindIndex gives -1 when no account matches, leaving nothing selected. Build then
            // falls back to the stored or first account.
            _account.SelectedIndex = _accounts.FindIndex(x => x.Id == (a.AccountId.Length > 0 ? a.AccountId : main.DefaultAccount()?.Id));
            Add(t, "&To:", _to = Box(string.Join("; ", a.Attendees.Select(x => x.Name.Length > 0 ? x.Name + " <" + x.Email + ">" : x.Email))));
        }
        Add(t, "&Subject:", _title = Box(a.Title));
        Add(t, "&Location:", _location = Box(a.Location));
        Add(t, "Start &time:", _startDate = Box(a.Start.ToString("dddd, MMMM d, yyyy")), _startTime = Box(a.AllDay ? "" : a.Start.ToString("h:mm tt")), _allDay = Check("A&ll day event", a.AllDay));
        // All-day ends are stored as midnight of the following day. For a one-day event on Nov 20
        // (Nov 20 00:00 to Nov 21 00:00), the shown end is Nov 20.
        var shownEnd = a.AllDay ? a.End.AddDays(-1) : a.End;
        // The end date box is left blank when the end falls on the start's day, and ReadEnd reads
        // a blank as the start date.
        Add(t, "&End time:", _endDate = Box(shownEnd.Date == a.Start.Date ? "" : shownEnd.ToString("dddd, MMMM d, yyyy")), _endTime = Box(a.AllDay ? "" : a.End.ToString("h:mm tt")));
        Add(t, "Re&minder:", _reminder = Drop(Calendar.ReminderChoices.Select(c => c.Text).ToArray()));
        // Reminder minutes that match no choice fall back to the first choice.
        _reminder.SelectedIndex = Math.Max(0, Calendar.ReminderChoices.ToList().FindIndex(c => c.Minutes == a.ReminderMinutes));
        Add(t, "N&otes:", _notes = Multi(a.Notes));

        var rec = Tab("&Recurrence");
        Add(rec, "&Repeat:", _repeat = Drop(Repeats.Select(c => c.Text).ToArray()));
        _repeat.SelectedIndex = Math.Max(0, Array.FindIndex(Repeats, c => c.Kind == a.Repeat));
        Add(rec, "&Until:", _until = Box(a.RepeatUntil?.ToString("dddd, MMMM d, yyyy") ?? ""));

        // The reminder drop-down is left out, so the reminder stays editable even on a read-only
        // item.
        foreach (var box in new[] { _title, _location, _startDate, _startTime, _endDate, _endTime, _until, _notes }) box.ReadOnly = _readOnly;
        if (_to != null) _to.ReadOnly = _readOnly;
        _allDay.Enabled = _repeat.Enabled = !_readOnly;
        UpdateAllDay();
        // Index 0 of Repeats is "Does not repeat", so Until is enabled only when a real repeat is
        // chosen.
        _until.Enabled = _repeat.SelectedIndex > 0 && !_readOnly;

        _allDay.CheckedChanged += (_, _) => UpdateAllDay();
        _repeat.SelectedIndexChanged += (_, _) => { _until.Enabled = _repeat.SelectedIndex > 0 && !_readOnly; };
        _startDate.Leave += (_, _) => KeepLength();
        _startTime.Leave += (_, _) => KeepLength();
        EventHandler endChanged = (_, _) =>
        {
            // An unparsable end, or one not after the start, leaves the remembered length
            // unchanged.
            if (ReadStart() is { } s && ReadEnd(s) is { } e && e > s) _length = e - s;
        };
        _endDate.Leave += endChanged;
        _endTime.Leave += endChanged;
        // Setting DialogResult to None keeps the dialog open when validation fails.
        OKButton!.Click += (_, _) => { if (!Build()) DialogResult = DialogResult.None; };
        // A new meeting starts in To. A read-only item starts in the reminder, its only editable
        // field. All other cases start in Subject.
        Shown += (_, _) => (_meeting && !_readOnly && existing == null ? _to : (_readOnly ? _reminder : (Control)_title)).Focus();
    }

    private Appointment NewDefault(DateTime day)
    {
        var now = DateTime.Now;
        // Today's default rounds the current time up to the next half hour. At 10:07 that is 607
        // minutes, 607/30 = 20.23, ceiling 21, 21*30 = 630, giving 10:30; exactly 10:00 stays
        // 10:00. Other days default to 9 AM.
        var s = day.Date == DateTime.Today ? DateTime.Today.AddMinutes(Math.Ceiling((int)(now - DateTime.Today).TotalMinutes / 30.0) * 30) : day.Date.AddHours(9);
        return new Appointment { Start = s, End = s.AddHours(1), ReminderMinutes = _settings.DefaultReminderMinutes };
    }

    private void UpdateAllDay() => _startTime.Enabled = _endTime.Enabled = !_allDay.Checked && !_readOnly;

    /// <summary>
    /// Returns null if the date or time doesn't parse. An all-day start is midnight of the date.
    /// </summary>
    private DateTime? ReadStart()
    {
        if (Calendar.ParseDate(_startDate.Text) is not { } d) return null;
        if (_allDay.Checked) return d;
        return Calendar.ParseTime(_startTime.Text) is { } time ? d + time : null;
    }

    private DateTime? ReadEnd(DateTime start)
    {
        // A blank end date means the start's date.
        var noDate = _endDate.Text.Trim().Length == 0;
        if ((noDate ? start.Date : Calendar.ParseDate(_endDate.Text)) is not { } d) return null;
        // All-day ends are exclusive, so the day after the end date is returned.
        if (_allDay.Checked) return d.AddDays(1);
        if (Calendar.ParseTime(_endTime.Text) is not { } time) return null;
        var end = d + time;
        // With no date given, an end at or before the start rolls to the next day. A start of 11
        // PM with an end of 1 AM gives 1 AM the next day. With an explicit date there is no
        // rollover, and Build reports the error.
        if (end <= start && noDate) end = end.AddDays(1);
        return end;
    }

    /// <summary>Moves the end with a new start so the appointment keeps its length.</summary>
    private void KeepLength()
    {
        // All-day items are skipped, so their end date is never moved.
        if (_readOnly || ReadStart() is not { } s || _allDay.Checked) return;
        var e = s + _length;
        _endDate.Text = e.ToString("dddd, MMMM d, yyyy");
        _endTime.Text = e.ToString("h:mm tt");
    }

    private bool Build()
    {
        // The serialize/deserialize round trip gives a separate object, so edits never touch the
        // _existing instance.
        var a = _existing != null ? JsonSerializer.Deserialize<Appointment>(JsonSerializer.Serialize(_existing))! : new Appointment();
        // The reminder is set before the read-only return, so a read-only item still saves a new
        // reminder.
        a.ReminderMinutes = Calendar.ReminderChoices[Math.Max(0, _reminder.SelectedIndex)].Minutes;
        if (_readOnly) { Result = a; return true; }
        if (_title.Text.Trim().Length == 0) { Fail(_title, "Type a subject."); return false; }
        // The date is checked on its own so the error points at the date box rather than the time
        // box.
        if (Calendar.ParseDate(_startDate.Text) == null) { Fail(_startDate, $"TalkMail doesn't understand the start date \"{_startDate.Text}\". Try today, tomorrow, friday, 11/20 or Nov 20."); return false; }
        if (ReadStart() is not { } start) { Fail(_startTime, $"TalkMail doesn't understand the start time \"{_startTime.Text}\". Try 2, 2pm, 2:30 PM or 1430."); return false; }
        if (ReadEnd(start) is not { } end) { Fail(_endTime, "TalkMail doesn't understand the end date or time."); return false; }
        // An end equal to the start is allowed.
        if (end < start) { Fail(_endTime, "The end is before the start."); return false; }
        DateTime? until = null;
        // Until is ignored, and stays null, when nothing repeats or the box is blank.
        if (_repeat.SelectedIndex > 0 && _until.Text.Trim().Length > 0)
            if (Calendar.ParseDate(_until.Text) is not { } date) { Fail(_until, $"TalkMail doesn't understand the date \"{_until.Text}\"."); return false; }
            else until = date;

        // This is computed before a is overwritten, while it can still be compared with the old
        // values.
        var changedTime = _existing == null || _existing.Start != start || _existing.End != end || _existing.AllDay != _allDay.Checked;
        a.Title = _title.Text.Trim();
        a.Location = _location.Text.Trim();
        a.AllDay = _allDay.Checked;
        a.Start = start;
        a.End = end;
        a.Repeat = Repeats[Math.Max(0, _repeat.SelectedIndex)].Kind;
        // Interval and count reset only for a new item or a changed repeat kind. Otherwise the
        // existing values carry over.
        if (_existing == null || _existing.Repeat != a.Repeat) { a.Interval = 1; a.RepeatCount = 0; }
        a.RepeatUntil = until;
        a.Notes = _notes.Text.Trim();
        // Changing the time clears the dismissals and the snooze, so reminders fire again for the
        // new times.
        if (changedTime) { a.Dismissed.Clear(); a.SnoozeUntil = null; }
        if (_meeting)
        {
            if (ParsePeople(_to.Text) is not { } people) return false;
            if (people.Count == 0) { Fail(_to, "Type the people to invite, or their email addresses."); return false; }
            var old = a.Attendees;
            // Existing attendee records, matched by email ignoring case, are kept only when the
            // time is unchanged. Otherwise the newly parsed records replace them.
            a.Attendees = people.Select(p =>
            {
                var found = old.FirstOrDefault(x => x.Email.Equals(p.Email, StringComparison.OrdinalIgnoreCase));
                return found != null && !changedTime ? found : p;
            }).ToList();
            a.IAmOrganizer = true;
            // The From drop-down is used only when there are several accounts. Otherwise the
            // stored AccountId is tried, then the first account.
            var account = _accounts.Count > 1 && _account!.SelectedIndex >= 0 ? _accounts[_account.SelectedIndex]
                : _accounts.FirstOrDefault(x => x.Id == a.AccountId) ?? _accounts.FirstOrDefault();
            if (account == null) { Fail(_to, "Add an email account first (Tools, Accounts): meeting requests are sent by email."); return false; }
            a.AccountId = account.Id;
            a.OrganizerEmail = account.Email;
            a.OrganizerName = account.DisplayName;
        }
        Result = a;
        return true;
    }

    /// <summary>
    /// Splits on ';' or ','. A piece parsed as an address containing '@' is taken as is, with its
    /// name filled from the Address Book if it has none. Anything else must match exactly one
    /// contact. On zero or several matches it calls Fail and returns null. Duplicates by lowercase
    /// email keep the first.
    /// </summary>
    private List<Attendee>? ParsePeople(string text)
    {
        var people = new List<Attendee>();
        foreach (var raw in text.Split(new[] { ';', ',' }).Select(w => w.Trim()).Where(w => w.Length > 0))
        {
            if (MimeKit.MailboxAddress.TryParse(raw, out var mb) && mb.Address.Contains('@'))
                people.Add(new Attendee { Email = mb.Address, Name = mb.Name.Length > 0 ? mb.Name : Contacts.All.FirstOrDefault(x => x.Email.Equals(mb.Address, StringComparison.OrdinalIgnoreCase))?.Name ?? "" });
            else
            {
                var hits = Contacts.All.Where(c => c.Name.Equals(raw, StringComparison.CurrentCultureIgnoreCase)).ToList();
                // Tried only when no exact name matches. The " " + raw test lets "Smith" match
                // "Ann Smith".
                if (hits.Count == 0) hits = Contacts.All.Where(c => c.Name.StartsWith(raw, StringComparison.CurrentCultureIgnoreCase) || c.Name.Contains(" " + raw, StringComparison.CurrentCultureIgnoreCase)).ToList();
                if (hits.Count == 1) people.Add(new Attendee { Name = hits[0].Name, Email = hits[0].Email });
                else { Fail(_to, hits.Count > 1 ? $"\"{raw}\" matches {hits.Count} people in your Address Book: {string.Join(", ", hits.Take(5).Select(m => m.Name))}. Type more of the name, or the email address." : $"\"{raw}\" isn't in your Address Book. Type their email address instead."); return null; }
            }
        }
        return people.GroupBy(p => p.Email.ToLowerInvariant()).Select(g => g.First()).ToList();
    }

    /// <summary>
    /// Index 0 must stay None, because the form treats SelectedIndex &gt; 0 as "repeats".
    /// </summary>
    private static readonly (Repeat Kind, string Text)[] Repeats = [(Repeat.None, "Does not repeat"), (Repeat.Daily, "Every day"), (Repeat.Weekdays, "Every weekday (Monday to Friday)"), (Repeat.Weekly, "Every week"), (Repeat.Monthly, "Every month"), (Repeat.Yearly, "Every year")];
}

/// <summary>The reminder window: a list of every reminder that has come due, with keyboard
/// dismissal. Hiding it snoozes whatever is still listed for five minutes.</summary>
public class ReminderForm : Form
{
    private readonly MainForm _main;
    private readonly ListBox _list = new() { Dock = DockStyle.Fill, IntegralHeight = false, AccessibleName = "Reminders" };
    private readonly ComboBox _snooze = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200, AccessibleName = "Snooze for" };
    /// <summary>
    /// Kept parallel to _list: row i shows _items[i], and Redraw rebuilds the rows from this list.
    /// </summary>
    private readonly List<Occurrence> _items = [];
    private static readonly (string Text, int Minutes)[] SnoozeChoices = [("5 minutes", 5), ("10 minutes", 10), ("15 minutes", 15), ("30 minutes", 30), ("1 hour", 60), ("2 hours", 120), ("1 day", 1440)];

    public ReminderForm(MainForm main)
    {
        _main = main;
        Text = "Reminders - TalkMail";
        Icon = main.Icon;
        Size = new Size(620, 340);
        StartPosition = FormStartPosition.CenterScreen;
        TopMost = true;
        ShowInTaskbar = true;
        KeyPreview = true;
        Font = SystemFonts.MessageBoxFont ?? Font;
        foreach (var s in SnoozeChoices) _snooze.Items.Add(s.Text);
        _snooze.SelectedIndex = 0;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(6) };
        Button B(string text, Action a) { var b = new Button { Text = text, AutoSize = true }; b.Click += (_, _) => a(); buttons.Controls.Add(b); return b; }
        B("&Dismiss", DismissSelected);
        B("Dismiss &All", DismissAll);
        B("&Open Item", OpenSelected);
        buttons.Controls.Add(new Label { Text = "Sn&ooze for:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
        buttons.Controls.Add(_snooze);
        B("&Snooze", Snooze);
        Controls.Add(_list);
        Controls.Add(buttons);
        _list.TabIndex = 0;
        buttons.TabIndex = 1;
        _list.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; OpenSelected(); }
            else if (e.KeyCode == Keys.Delete) { e.SuppressKeyPress = true; DismissSelected(); }
        };
        Shown += (_, _) => _list.Focus();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Escape hides instead of closing, and hiding snoozes any remaining items through
        // OnVisibleChanged.
        if (keyData == Keys.Escape) { Hide(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Closing by the user is turned into a hide so the same window can be shown again. Other
        // close reasons proceed.
        if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); }
        base.OnFormClosing(e);
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        // Dismiss, snooze and Dismiss All all remove items before hiding, so only items the user
        // left untouched get the five-minute snooze.
        if (!Visible && _items.Count > 0)
        {
            foreach (var o in _items) Calendar.Snooze(o, TimeSpan.FromMinutes(5));
            _items.Clear();
            _list.Items.Clear();
        }
    }

    /// <summary>Adds newly due reminders; returns the ones that are new.</summary>
    public List<Occurrence> Add(IEnumerable<Occurrence> due)
    {
        var added = new List<Occurrence>();
        foreach (var o in due)
            if (!_items.Any(x => x.Item.Uid == o.Item.Uid && x.Start == o.Start))
            {
                _items.Add(o);
                added.Add(o);
            }
        // Redraw runs even when nothing is new, which refreshes the relative times in each line.
        Redraw();
        return added;
    }

    public static string Line(Occurrence o)
    {
        var a = o.Item;
        // Minutes until the start, rounded. At 90, d/60 = 1 and d%60 = 30, giving "in 1 hour 30
        // minutes". At -1 it reads "started 1 minute ago". At 1440 or more the date is shown
        // instead.
        var d = (int)Math.Round((o.Start - DateTime.Now).TotalMinutes);
        var when = a.AllDay ? (o.Start.Date == DateTime.Today ? "today, all day" : $"{o.Start:dddd}, all day")
                            : (d <= 0 ? (d == 0 ? "now" : $"started {-d} minute{(d == -1 ? "" : "s")} ago")
                               : (d < 60 ? $"in {d} minute{(d == 1 ? "" : "s")}" : (d >= 1440 ? $"on {o.Start:dddd, MMMM d}" : $"in {d / 60} hour{(d / 60 == 1 ? "" : "s")}{(d % 60 > 0 ? $" {d % 60} minute{(d % 60 == 1 ? "" : "s")}" : "")}")));
        return $"{(a.Title.Length > 0 ? a.Title : "(no subject)")}, {when}{(a.AllDay ? "" : $", {o.Start:h:mm tt}")}{(a.Location.Length > 0 ? ", at " + a.Location : "")}";
    }

    private void Redraw()
    {
        // The old index is clamped, so after a removal the row below takes the selection. Nothing
        // selected (-1) becomes the first row.
        var keep = _list.SelectedIndex;
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var o in _items) _list.Items.Add(Line(o));
        _list.EndUpdate();
        if (_list.Items.Count > 0) _list.SelectedIndex = Math.Clamp(keep, 0, _list.Items.Count - 1);
        Text = _items.Count == 1 ? "1 Reminder - TalkMail" : $"{_items.Count} Reminders - TalkMail";
    }

    /// <summary>
    /// The bounds check returns null when the list and _items are out of step or nothing is
    /// selected.
    /// </summary>
    private Occurrence? Selected => _list.SelectedIndex >= 0 && _list.SelectedIndex < _items.Count ? _items[_list.SelectedIndex] : null;

    private void Done(Occurrence o)
    {
        _items.Remove(o);
        Redraw();
        // Hiding with _items empty snoozes nothing.
        if (_items.Count == 0) Hide();
        else _list.Focus();
    }

    private void DismissSelected() { if (Selected is { } o) { Calendar.Dismiss(o); Done(o); ScreenReader.Speak(this, "Dismissed.", true); } }

    private void DismissAll()
    {
        // ToList iterates over a copy of _items.
        foreach (var o in _items.ToList()) Calendar.Dismiss(o);
        _items.Clear();
        Hide();
    }

    private void Snooze()
    {
        if (Selected is not { } o) return;
        var choice = SnoozeChoices[Math.Max(0, _snooze.SelectedIndex)];
        Calendar.Snooze(o, TimeSpan.FromMinutes(choice.Minutes));
        Done(o);
        ScreenReader.Speak(this, $"Snoozed for {choice.Text}.", true);
    }

    private void OpenSelected()
    {
        if (Selected is not { } o) return;
        // Only shows that day in the calendar. The reminder stays listed.
        _main.ShowCalendar(o.Start.Date);
    }
}

/*
 * Asks for a reminder or send time. The When box picks either a preset, whose builder computes the
 * time when OK is pressed, or the last entry, which has no builder. That last entry makes OK parse
 * the Date and Time boxes through Calendar, and typing in either box selects it. Any result within
 * 30 seconds of now is refused and the dialog stays open. Ask returns Chosen only when the dialog
 * ends with OK. Describe also labels the rows in the reminders list.
 */
using System.Windows.Forms;

namespace TalkMail;

/// <summary>Asks for the day and time of a reminder, phrased the way anyone
/// would actually say it ("tomorrow", "friday", "11/20"), with ready-made
/// choices at the top so the common answers are one Enter away.</summary>
public class WhenDialog : FieldDialog {
    public DateTime Chosen { get; private set; }

    readonly ComboBox _when = new() {DropDownStyle = ComboBoxStyle.DropDownList};
    readonly TextBox _date = new();
    readonly TextBox _time = new();
    /// <summary>
    /// A null Build marks the typed entry, which must stay last because the code finds it as
    /// _choices.Count - 1.
    /// </summary>
    readonly List<(string Label, Func<DateTime>? Build)> _choices;

    WhenDialog(string title, string okText, bool reminder) : base(title) {
        // Captured once. The evening, morning and Monday presets count from the day the dialog
        // opened, while the hour presets use the clock at OK time.
        var today = DateTime.Today;
        _choices = new List<(string, Func<DateTime>?)> {
            ("In 1 hour", () => DateTime.Now.AddHours(1)),
            ("In 3 hours", () => DateTime.Now.AddHours(3)),
            ("This evening at 6 PM", () => today.AddHours(18)),
            ("Tomorrow morning at 8 AM", () => today.AddDays(1).AddHours(8)),
            ("Next Monday at 8 AM", () => {
                // Starting from tomorrow means that on a Monday this gives the following Monday,
                // seven days on, and on a Sunday it gives the next day.
                var d = today.AddDays(1);
                while (d.DayOfWeek != DayOfWeek.Monday) d = d.AddDays(1);
                return d.AddHours(8);
            }),
            ("At the date and time I type below", null),
        };
        // After 6 PM the evening preset would already be past. Removing it shifts the later
        // indexes, so only the first and last entries are relied on by position.
        if (DateTime.Now.Hour >= 18) _choices.RemoveAll(c => c.Label.StartsWith("This evening"));
        foreach (var c in _choices) _when.Items.Add(c.Label);
        AddField("&When:", _when, 320).SelectedIndex = reminder ? 0 : _choices.Count - 1;
        AddField("&Date (today, tomorrow, friday, 11/20):", _date, 200).Text = reminder ? "tomorrow" : "today";
        AddField("&Time (8am, 2:30pm, 1430):", _time, 200).Text = "";
        // The Focused check stops the constructor's own Text assignment from overriding the preset
        // chosen for reminders.
        _date.TextChanged += (_, _) => { if (_date.Focused || _time.Focused) _when.SelectedIndex = _choices.Count - 1; };
        _time.TextChanged += (_, _) => { if (_date.Focused || _time.Focused) _when.SelectedIndex = _choices.Count - 1; };
        AddButtons(okText).Click += (_, _) => {
            // Math.Max guards against -1 when nothing is selected.
            var (_, build) = _choices[Math.Max(0, _when.SelectedIndex)];
            if (build is not null) { Chosen = build(); if (Chosen <= DateTime.Now.AddSeconds(30)) { DialogResult = DialogResult.None; Fail(_when, $"{Describe(Chosen)} has already passed. Choose a later time."); } return; }
            var date = Calendar.ParseDate(_date.Text);
            if (date is null) { DialogResult = DialogResult.None; Fail(_date, "TalkMail doesn't understand that date. Try today, tomorrow, friday or 11/20."); return; }
            var time = Calendar.ParseTime(_time.Text);
            if (time is null) { DialogResult = DialogResult.None; Fail(_time, "Type a time, like 8am, 2:30pm or 1430."); return; }
            // Midnight of the parsed day plus the time of day: "friday" and "2:30pm" give that
            // Friday at 14:30.
            Chosen = date.Value.Date + time.Value;
            if (Chosen <= DateTime.Now.AddSeconds(30)) { DialogResult = DialogResult.None; Fail(_time, $"{Describe(Chosen)} has already passed. Choose a later time."); }
        };
        Shown += (_, _) => (reminder ? (Control)_when : _time).Focus();
    }

    /// <summary>The date and time chosen, or null if the user cancels.</summary>
    public static DateTime? Ask(IWin32Window owner, string title, string okText, bool reminder) {
        using var dlg = new WhenDialog(title, okText, reminder);
        return dlg.ShowDialog(owner) == DialogResult.OK ? dlg.Chosen : null;
    }

    public static string Describe(DateTime when) {
        // Gives "today at 9:05 AM" or "tomorrow at 8:00 AM"; any other day is written with its
        // weekday and month name.
        var day = when.Date == DateTime.Today ? "today" : when.Date == DateTime.Today.AddDays(1) ? "tomorrow" : $"on {when:dddd, MMMM d}";
        return $"{day} at {when:h:mm tt}";
    }
}

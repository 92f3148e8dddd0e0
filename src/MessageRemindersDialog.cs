/*
 * Shows the saved message reminders in a list box and cancels the selected one. Fill and Remove
 * both work from Sorted, the reminders ordered by due time, so list row i is always sorted[i]. A
 * cancellation is saved to settings at once, then the list is refilled. When there are no
 * reminders, the list holds a single hint row, which Remove ignores.
 */
using System.Windows.Forms;

namespace TalkMail;

/// <summary>Lists the reminders that are still waiting, oldest first, so you
/// can cancel one before it fires.</summary>
public class MessageRemindersDialog : FieldDialog {
    readonly Settings _settings;
    readonly ListBox _list = new() {Height = 260, IntegralHeight = false};

    public MessageRemindersDialog(Settings settings) : base("Message Reminders") {
        _settings = settings;
        AddField("&Reminders (Delete cancels one):", _list, 620);
        AddRow(new Button {Text = "&Cancel This Reminder"}).Click += (_, _) => Remove();
        _list.KeyDown += (_, e) => { if (e.KeyCode == Keys.Delete) { e.SuppressKeyPress = true; Remove(); } };
        AddButtons("Close", cancel: false);
        Fill();
        Shown += (_, _) => _list.Focus();
    }

    /// <summary>
    /// Built fresh on every read. Fill and Remove only stay in step because both order by Due the
    /// same way.
    /// </summary>
    List<MessageReminder> Sorted => _settings.MessageReminders.OrderBy(r => r.Due).ToList();

    void Fill() {
        _list.Items.Clear();
        foreach (var r in Sorted) _list.Items.Add($"{WhenDialog.Describe(r.Due)}: {r.From}, {r.Subject}");
        if (_list.Items.Count == 0) _list.Items.Add("There are no message reminders. To add one, choose a message and press Ctrl+Shift+M.");
        _list.SelectedIndex = 0;
    }

    void Remove() {
        var sorted = Sorted;
        var i = _list.SelectedIndex;
        // With no reminders, row 0 is the hint text and sorted.Count is 0, so the hint can't be
        // cancelled.
        if (i < 0 || i >= sorted.Count) return;
        _settings.MessageReminders.Remove(sorted[i]);
        _settings.Save();
        Fill();
        // Keeps the cursor near where it was: removing row 2 of three leaves two rows, so row 1 is
        // selected.
        if (_list.Items.Count > 0) _list.SelectedIndex = Math.Min(i, _list.Items.Count - 1);
        ScreenReader.Speak(this, "Reminder cancelled.", interrupt: true);
    }
}

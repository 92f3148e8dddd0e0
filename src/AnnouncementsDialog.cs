namespace TalkMail;

/// <summary>
/// Lists the messages that have appeared on screen, newest first, so one can
/// be re-read without hunting for it.
/// </summary>
public sealed class AnnouncementsDialog : Form
{
    public AnnouncementsDialog()
    {
        Text = "Recent Announcements - TalkMail";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(640, 400);
        MinimizeBox = false;

        var list = new ListBox
        {
            Dock = DockStyle.Fill,
            HorizontalScrollbar = true,
            AccessibleName = "Recent announcements, newest first",
        };

        // Recent is oldest first, so reversing puts the newest at index 0, which Shown selects.
        var lines = OnScreen.Recent.Reverse().ToList();
        // The placeholder gives the list an item to focus and read when nothing has been shown
        // yet.
        if (lines.Count == 0) list.Items.Add("Nothing yet.");
        foreach (var (time, text) in lines)
            list.Items.Add($"{time:t}: {text}");

        var close = new Button { Text = "Close", Dock = DockStyle.Bottom, DialogResult = DialogResult.Cancel, Height = 32 };
        Controls.Add(list);
        Controls.Add(close);
        CancelButton = close;
        // Selecting an item once the dialog is visible makes the screen reader start on the newest
        // notice.
        Shown += (_, _) => { list.Focus(); if (list.Items.Count > 0) list.SelectedIndex = 0; };
    }
}

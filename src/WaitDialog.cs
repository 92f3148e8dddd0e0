using System.Drawing;
using System.Windows.Forms;

namespace TalkMail;

/// <summary>
/// Shows one message with a Cancel button while a background operation runs, then
/// closes itself. A blind user gets the screen, the accessible name and the button;
/// a sighted one gets a dialog instead of a title bar that looks frozen.
/// </summary>
public class WaitDialog : Form
{
    private readonly CancellationTokenSource _cancel = new();

    private WaitDialog(string title, string message)
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Font = SystemFonts.MessageBoxFont ?? Font;

        FlowLayoutPanel panel = new()
        {
            FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(12)
        };
        Label label = new()
        {
            Text = message, AutoSize = true, MaximumSize = new Size(460, 0)
        };
        Button cancel = new() { Text = "Cancel", AutoSize = true };
        cancel.AccessibleName = "Cancel";
        cancel.AccessibleDescription = message;
        cancel.Click += (_, _) =>
        {
            // The dialog stays open until the work notices the token and ends; disabling the
            // button stops repeat presses meanwhile.
            _cancel.Cancel();
            cancel.Enabled = false;
        };
        panel.Controls.Add(label);
        panel.Controls.Add(cancel);
        Controls.Add(panel);
        CancelButton = cancel;
    }

    /// <summary>
    /// Runs <paramref name="work"/> on a background thread while this dialog is open
    /// on the UI thread. The dialog closes the moment the operation ends, whether it
    /// succeeded, failed or was cancelled; the caller checks the outcome afterwards.
    /// </summary>
    public static async Task<T> RunAsync<T>(IWin32Window owner, string title, string message, Func<CancellationToken, Task<T>> work)
    {
        using WaitDialog dlg = new(title, message);
        // The work starts before the dialog exists and may finish before it is shown.
        Task<T> task = work(dlg._cancel.Token);
        _ = task.ContinueWith(_ =>
        {
            // BeginInvoke throws if the window has no handle yet or is gone; the Shown check below
            // covers the first case.
            try { dlg.BeginInvoke(new Action(dlg.Close)); }
            catch { /* already closed */ }
        }, TaskScheduler.Default);
        dlg.Shown += (_, _) => { if (task.IsCompleted) dlg.Close(); };
        // The Close posted after the task ends gets through here, because by then IsCompleted is
        // true.
        dlg.FormClosing += (_, e) =>
        {
            // Closing it any other way cancels the operation instead of losing it.
            if (!task.IsCompleted)
            {
                dlg._cancel.Cancel();
                e.Cancel = true;
            }
        };
        // ShowDialog blocks in its own message loop until the task ends.
        if (!task.IsCompleted) dlg.ShowDialog(owner);
        // Rethrows the work's exception, including OperationCanceledException after a cancel.
        return await task;
    }
}

/*
 * Waits ten seconds, then applies the update interval, hooks the timer and window activation to
 * update handlers, and runs one quiet check.
 */
using MailKit;
using MimeKit;

namespace TalkMail;

public partial class MainForm : Form
{
    private async Task ScheduleUpdateChecksAsync()
    {
        await Task.Delay(TimeSpan.FromSeconds(10));
        ApplyUpdateInterval();
        _updateTimer.Tick += OnCheckForUpdates;
        _updateTimer.Start();
        Activated += (a, b) =>
        {
            OnOfferPendingUpdate(a, b);
        };
        await QuietUpdateCheckAsync();
    }
}

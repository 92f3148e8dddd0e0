using MailKit;
using MailKit.Net.Imap;

namespace TalkMail;

/// <summary>
/// Keeps an eye on one inbox over a connection of its own, opened read-only, so it doesn't
/// disturb the connection the rest of the program uses. Calls back when the number of
/// messages in the inbox goes up.
/// </summary>
public sealed class InboxWatcher : IDisposable
{
	private readonly Account _account;
	private readonly Settings _settings;
	private readonly Action _newMail;
	private readonly CancellationTokenSource _stop = new();

	public InboxWatcher(Account account, Settings settings, Action newMail)
	{
		_account = account;
		_settings = settings;
		_newMail = newMail;
	}

	public void Start() => _ = Task.Run(RunAsync);

	private async Task RunAsync()
	{
		var stop = _stop.Token;
		var wait = TimeSpan.FromSeconds(5);
		while (!stop.IsCancellationRequested)
		{
			try
			{
				using var imap = new ImapClient { Timeout = 60000 };
				await MailConnection.ConnectImapAsync(_account, _settings, imap, stop);
				var inbox = imap.Inbox;
				await inbox.OpenAsync(FolderAccess.ReadOnly, stop);
				int count = inbox.Count;
				// count is captured by the handler and updated on every change, so only growth in
				// the message count calls back; a drop just lowers the baseline.
				inbox.CountChanged += (_, _) =>
				{
					if (inbox.Count > count) _newMail();
					count = inbox.Count;
				};
				// A successful connection resets the retry delay to five seconds.
				wait = TimeSpan.FromSeconds(5);
				Log.Info("Watching the Inbox for new mail" +
					(imap.Capabilities.HasFlag(ImapCapabilities.Idle) ? " (IDLE)" : " (every 30 seconds)"));
				while (!stop.IsCancellationRequested && imap.IsConnected)
				{
					// IDLE holds the connection open, so every proxy between us and the server drops
					// it after a few minutes of quiet. Renewing well inside that keeps it alive;
					// NOOP is the fallback for servers without IDLE.
					if (imap.Capabilities.HasFlag(ImapCapabilities.Idle))
					{
						// Our own timeout, not the client's: the client's resets on every exchange,
						// and the server sends one every couple of minutes, which would keep IDLE
						// going forever whether or not anything was actually waiting.
						using var renew = CancellationTokenSource.CreateLinkedTokenSource(stop);
						renew.CancelAfter(TimeSpan.FromMinutes(9));
						await imap.IdleAsync(renew.Token, stop);
					}
					else
					{
						await Task.Delay(TimeSpan.FromSeconds(30), stop);
						await imap.NoOpAsync(stop);
					}
				}
			}
			catch (OperationCanceledException) when (stop.IsCancellationRequested)
			{
				break;
			}
			catch (Exception ex)
			{
				Log.Error(ex);
				// Sign-in failures wait ten minutes, since retrying sooner would fail the same
				// way.
				if (ex is SignInNeededException or MailKit.Security.AuthenticationException)
					wait = TimeSpan.FromMinutes(10);
			}
			try { await Task.Delay(wait, stop); }
			catch (OperationCanceledException) { break; }
			// Each retry doubles the wait, capped at 300 seconds: 5, 10, 20, 40, 80, 160, 300.
			wait = TimeSpan.FromSeconds(Math.Min(wait.TotalSeconds * 2, 300));
		}
	}

	/// <summary>
	/// Cancelling stops the loop at its next await; the watcher's connection is disposed by its own
	/// using.
	/// </summary>
	public void Dispose() => _stop.Cancel();
}

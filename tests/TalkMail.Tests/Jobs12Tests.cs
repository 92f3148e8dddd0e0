/*
 * Checks options, sounds, speech history, identities, backup and restore, the tray icon and the
 * second-start signal by driving the main window through its menus and static helpers. Each test
 * opens the window with Start from MainFormTests. It queues dialog handling with WhenShown before
 * clicking the menu item, because a modal dialog holds the click until the dialog closes. Results
 * are read back from private fields by reflection and from Settings.Load, so each check sees what
 * was saved as well as what the window applied. The "data" collection keeps these tests from
 * running in parallel with the other classes in that collection.
 */
using System.IO.Compression;
using MimeKit;
using TalkMail;
using static TalkMail.Tests.MainFormTests;

namespace TalkMail.Tests;

/// <summary>Issue 12: options and layout, sounds, speech, identities, backup and restore, tray and exit, second start.</summary>
[Collection("data")]
public class Jobs12Tests
{
	/// <summary>
	/// Each line of this log starts with the writing process id and a space. The sound test filters
	/// on that prefix and strips it off.
	/// </summary>
	static string SoundLog => Path.Combine(Environment.GetEnvironmentVariable("HOME")!, ".TalkMail-sounds.log");

	[Fact]
	public void OptionsAndLayoutAreSavedAndApplied()
	{
		using var form = Start();
		var key = Keys.Control | Keys.Alt | Keys.F9;
		// The handler is queued before the menu click because the dialog is modal. Index 2 of
		// _markRead is read back below as MarkReadMode.Never.
		WhenShown(f => f is SettingsDialog, d =>
		{
			Field<NumericUpDown>(d, "_minutes").Value = 7;
			Field<KeyBox>(d, "_hideKey").Keys = key;
			Field<ComboBox>(d, "_markRead").SelectedIndex = 2;
			d.DialogResult = DialogResult.OK;
		});
		// This returns only after the dialog has closed, so the saved settings can be loaded
		// straight away.
		Menu(form, "Tools", "Options...").PerformClick();
		var saved = Settings.Load();
		Assert.Equal((7, MarkReadMode.Never, key), (saved.CheckMinutes, saved.MarkRead, saved.HideKey));
		// Seven minutes gives 7 × 60000 = 420000 ms on the check timer, which shows the value was
		// applied as well as saved.
		Assert.Equal(7 * 60_000, Field<System.Windows.Forms.Timer>(form, "_checkTimer").Interval);
		Assert.False(HideKey.Register(new IntPtr(1), key));   // the window holds the key
		Menu(form, "View", "Status Bar").PerformClick();
		// Both toggles flip their setting and save it at once. That is why the expected
		// PlayCheckSounds is the inverse of the value loaded just after the dialog.
		Menu(form, "Tools", "Check Mail Sounds").PerformClick();
		Assert.False(Field<StatusStrip>(form, "_statusStrip").Visible);
		Assert.Equal((false, !saved.PlayCheckSounds), (Settings.Load().ShowStatusBar, Settings.Load().PlayCheckSounds));
	}

	[Fact]
	public void EachSoundSetPlaysThroughTheSoundDevice()
	{
		using var form = Start();
		// Lines already in the shared log are counted so that only lines added during this test
		// are read.
		int before = File.Exists(SoundLog) ? File.ReadAllLines(SoundLog).Length : 0;
		var pid = System.Diagnostics.Process.GetCurrentProcess().Id + " ";
		// Keeps only this process's lines added after the starting count, with the process-id
		// prefix cut off.
		string[] played() => File.Exists(SoundLog) ? File.ReadAllLines(SoundLog).Skip(before).Where(l => l.StartsWith(pid)).Select(l => l[pid.Length..]).ToArray() : [];
		Sounds.Play(SoundEvent.NewMail, new Settings { SoundStyle = SoundStyle.TalkMail, SoundSet = "" });
		// With the TalkMail style and an empty SoundSet, the event must reach the wave output with
		// exactly this format line.
		Pump(() => played().Any(l => l == "waveOut 22050 Hz, 1 channels, 32 bits"));
		// The Custom style goes through PlaySound with a name beginning TalkMailReminder, not
		// through the wave output.
		Sounds.Play(SoundEvent.Reminder, new Settings { SoundStyle = SoundStyle.Custom });
		Pump(() => played().Any(l => l.StartsWith("PlaySound TalkMailReminder")));
		Assert.Contains("TalkMail Classic", Sounds.TalkMailSets());
	}

	[Fact]
	public void AnnouncementsAreShownAndListedInSpeechHistory()
	{
		using var form = Start();
		// A unique text, so the check can't match an announcement left behind by another test.
		var said = "Announcement " + Guid.NewGuid();
		ScreenReader.Speak(form, said);
		var listed = new List<string>();
		WhenShown(f => f is AnnouncementsDialog, d =>
		{
			listed.AddRange(d.Controls.OfType<ListBox>().Single().Items.Cast<string>());
			d.Close();
		});
		Menu(form, "View", "Speech History...").PerformClick();
		// The first entry in the history is the one just spoken, and it ends with that text.
		Assert.EndsWith(said, listed[0]);
		// The on-screen popup sits in a private static field of OnScreen. Its AccessibleName
		// carries the text it is showing.
		var popup = typeof(OnScreen).GetField("_popup", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!;
		Pump(() => (popup.GetValue(null) as Form)?.AccessibleName == said);
	}

	[Fact]
	public void EachIdentityKeepsItsOwnSettingsAndMail()
	{
		// A short random suffix keeps the identity name unique across runs.
		var name = "Sam" + Guid.NewGuid().ToString("N")[..6];
		using (var form = Start())
		{
			// A message saved under the main identity, which the new identity must not see.
			LocalStore.Save(LocalStore.Inbox, new MimeMessage { Subject = "main" }, 0);
			WhenShown(f => f is InputDialog, d => { Field<TextBox>(d, "_box").Text = name; d.DialogResult = DialogResult.OK; });
			// The message box shown after the identity is added is answered No.
			WhenShown(f => f.GetType().Name == "MessageBoxForm", d => d.DialogResult = DialogResult.No);
			Menu(form, "File", "Identities", "Add New Identity...").PerformClick();
		}
		Assert.Contains(name, Identities.All());
		Identities.SetCurrent(name);
		Settings.Identity = Identities.Current();   // as Program.Main does at the next start
		// With the new identity current, both the settings and the local Inbox come from its own
		// store, so both are empty.
		Assert.Empty(Settings.Load().Accounts);
		Assert.Empty(LocalStore.List(LocalStore.Inbox));
		// An empty identity goes back to the main store, where the single account and the saved
		// message are still found.
		Settings.Identity = "";
		Assert.Single(Settings.Load().Accounts);
		Assert.Equal("main", LocalStore.Load(LocalStore.Inbox, LocalStore.List(LocalStore.Inbox).Single().File).Subject);
	}

	[Fact]
	public void BackupLeavesLogsOutAndRestoreIsFinishedAtTheNextStart()
	{
		using (var form = Start()) LocalStore.Save(LocalStore.Inbox, new MimeMessage { Subject = "kept" }, 0);
		Log.Info("written to the log");
		// A sound set is written under Sounds so the archive check can confirm that Sounds/Set is
		// left out.
		Directory.CreateDirectory(Path.Combine(Settings.BaseDir, "Sounds", "Set"));
		File.WriteAllText(Path.Combine(Settings.BaseDir, "Sounds", "Set", "Ding.wav"), "");
		var zip = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
		File.WriteAllText(zip + ".tmp", "");   // left by an earlier backup to the same file that failed
		// The stale .tmp file beside the target must not stop the backup from being written.
		Backup.Create(zip);
		using (var archive = ZipFile.OpenRead(zip))
		{
			var names = archive.Entries.Select(e => e.FullName).ToList();
			Assert.Contains("settings.json", names);
			Assert.Contains(names, n => n.StartsWith("Local Folders/Inbox/"));
			// Logs and added sound sets stay out of the archive, while settings.json and the Local
			// Folders mail go in.
			Assert.DoesNotContain(names, n => n.StartsWith("logs/") || n.StartsWith("Sounds/Set/"));
		}
		// The Inbox is emptied so that only the restore can bring the message back.
		foreach (var item in LocalStore.List(LocalStore.Inbox)) LocalStore.Delete(LocalStore.Inbox, item.File);
		Backup.PrepareRestore(zip);
		Assert.Empty(LocalStore.List(LocalStore.Inbox));   // not until the next start
		// Returns a directory path that the final assertion expects to exist once the restore has
		// finished.
		var retired = Backup.FinishPendingRestore();
		Assert.Equal("kept", LocalStore.Load(LocalStore.Inbox, LocalStore.List(LocalStore.Inbox).Single().File).Subject);
		Assert.True(Directory.Exists(retired));
	}

	[Fact]
	public void HiddenToTrayShownAgainTrayCommandsRunAndExitEnds()
	{
		// No using here: Exit disposes the form and sets _tray to null, which the last assertion
		// checks.
		var form = Start();
		Menu(form, "File", "Hide to Tray").PerformClick();
		Assert.False(form.Visible);
		// Tray menu items keyed by their text with the & mnemonics removed.
		var tray = Field<NotifyIcon>(form, "_tray").ContextMenuStrip!.Items.OfType<ToolStripMenuItem>().ToDictionary(i => i.Text.Replace("&", ""));
		tray["Show TalkMail"].PerformClick();
		Assert.True(form.Visible);
		form.Hide();
		// Calendar brings the hidden main window back as well as opening its own form.
		tray["Calendar"].PerformClick();
		Assert.True(form.Visible);
		Pump(() => Application.OpenForms.OfType<CalendarForm>().Any(f => f.Visible));
		tray["New Message"].PerformClick();
		Pump(() => Application.OpenForms.OfType<ComposeForm>().Any(f => f.Visible));
		tray["Exit"].PerformClick();
		Pump(() => form.IsDisposed);
		Assert.Null(Field<NotifyIcon?>(form, "_tray"));
	}

	[Fact]
	public void ASecondStartBringsTheWindowForward()
	{
		// An AutoReset handle is put into Program.ShowSignal by reflection, so setting it can wake
		// the running window.
		using var signal = new EventWaitHandle(false, EventResetMode.AutoReset);
		typeof(Program).GetProperty("ShowSignal")!.SetValue(null, signal);
		try
		{
			using var form = Start();
			Menu(form, "File", "Hide to Tray").PerformClick();
			signal.Set();   // what Program.Main does when TalkMail is already running
			// The window must come back from the tray by itself once the handle is set.
			Pump(() => form.Visible);
		}
		finally { typeof(Program).GetProperty("ShowSignal")!.SetValue(null, null); }
	}
}

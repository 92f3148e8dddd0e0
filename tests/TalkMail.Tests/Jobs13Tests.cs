/*
 * Covers checking for updates and the Help menu by running local stub scripts and reading folders
 * under /tmp. The update test publishes a manifest with a shell script, first with a wrong hash
 * and then with the right one. It reads the offer and the message boxes through WhenShown handlers
 * queued before each click. The Help test points an opener stub at a temporary file through PATH
 * and an environment variable. It then checks the help text, the About box, the opened log folder,
 * the sent reports and the error-report option. The small private wrappers only shorten calls to
 * the MainFormTests helpers.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using TalkMail;

namespace TalkMail.Tests;

/// <summary>J18 (updates) and J19 (help and problem reports), against the nordatia.net stand-in (stubs/nordatia).</summary>
[Collection("data")]
public class Jobs13Tests
{
	/// <summary>
	/// Five levels up from the test output folder is the folder that holds the stubs directory.
	/// </summary>
	private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
	private const string Manifest = "/tmp/nordatia/www/downloads/talkmail-update.json";

	private static void Click(MainForm form, string menu, string item) => MainFormTests.Menu(form, menu, item).PerformClick();

	private static void When(Func<Form, bool> match, Action<Form> act) => MainFormTests.WhenShown(match, act);

	private static bool IsMessageBox(Form f) => f.GetType().Name == "MessageBoxForm";
	/// <summary>
	/// The message box's text is read from its private msgbox_text field.
	/// </summary>
	private static string Said(Form box) => MainFormTests.Field<string>(box, "msgbox_text");

	[Fact]
	public void CheckForUpdatesOffersTheUpdateRefusesAWrongChecksumAndTakesTheRightOne()
	{
		// One major version above the running build, so the manifest always offers a newer
		// release.
		var version = $"{Updater.Current.Major + 1}.0";
		try
		{
			// --wrong-hash publishes a checksum the download can't match, which the message box
			// below reports.
			Process.Start(new ProcessStartInfo("bash", $"{Root}/stubs/nordatia/update.sh {version} --wrong-hash") { UseShellExecute = false })!.WaitForExit();
			// Automatic update checks are turned off so that only the menu command asks for the
			// manifest.
			using (var form = MainFormTests.Start(s => s.CheckForUpdates = false))
			{
				string? offer = null, said = null;
				int wide = 0;
				// The offer's text and width come from the dialog's first TextBox. OK accepts the
				// download.
				When(f => f is UpdateAvailableDialog, d => { var box = MainFormTests.AllControls(d).OfType<TextBox>().First(); (offer, wide) = (box.Text, box.Width); d.DialogResult = DialogResult.OK; });
				When(IsMessageBox, box => { said = Said(box); box.Close(); });
				Click(form, "Help", "Check for Updates...");
				// A longer wait than usual, because the download and checksum must finish before
				// the message box appears.
				MainFormTests.Pump(() => said != null, 60);
				Assert.StartsWith($"TalkMail {version} is available. You have {Updater.CurrentDisplay}.", offer);
				Assert.Equal(520, wide);   // the offer is laid out as wide as it is made
				Assert.Contains("didn't match the checksum on the website, so it has been deleted", said);
			}
			Process.Start(new ProcessStartInfo("bash", $"{Root}/stubs/nordatia/update.sh {version}") { UseShellExecute = false })!.WaitForExit();
			// The manifest now carries the right hash. It is deserialized into UpdateInfo and
			// handed straight to DownloadAsync.
			var info = JsonSerializer.Deserialize<UpdateInfo>(File.ReadAllText(Manifest))!;
			// On the pool: the window has left its synchronization context on this thread, with no loop to run it.
			using var zip = ZipFile.OpenRead(Task.Run(() => Updater.DownloadAsync(info, new Progress<int>(), default)).Result);
			// The downloaded file must open as a zip holding TalkMail/TalkMail.exe.
			Assert.Contains(zip.Entries, e => e.FullName == "TalkMail/TalkMail.exe");
		}
		finally
		{
			File.Delete(Manifest);   // so no other running copy is offered it
		}
	}

	[Fact]
	public void HelpMenuShowsHelpAndAboutOpensTheLogFolderSendsReportsAndOptionsTurnAutomaticReportsOnAndOff()
	{
		// The opener stub writes to this unique path, given through TALKMAIL_OPENED. Putting the
		// stub folder first on PATH makes it found before any other opener.
		var opened = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
		Environment.SetEnvironmentVariable("TALKMAIL_OPENED", opened);
		Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs", "opener") + ":" + Environment.GetEnvironmentVariable("PATH"));
		using var form = MainFormTests.Start();
		string? help = null, about = null;
		When(f => f is PropertiesDialog, d => { help = MainFormTests.AllControls(d).OfType<TextBox>().First().Text; d.Close(); });
		Click(form, "Help", "Contents and Index");
		When(IsMessageBox, box => { about = Said(box); box.Close(); });
		Click(form, "Help", "About TalkMail");
		Assert.StartsWith("TalkMail looks and works like", help);
		Assert.StartsWith("TalkMail " + Updater.CurrentDisplay + "\r\n", about);

		Click(form, "Help", "Open TalkMail's Log Folder");
		// The stub's file must begin with the log folder followed by a newline.
		MainFormTests.Pump(() => File.Exists(opened) && File.ReadAllText(opened).StartsWith(Log.Dir + "\n"));

		// Both report kinds go through the same dialog. Kind is the value the sent report must
		// carry.
		foreach (var (item, kind) in new[] { ("Report a Problem...", "problem"), ("Suggest a Feature...", "suggestion") })
		{
			// A random text picks out this report among all the files in the reports folder.
			string text = Guid.NewGuid().ToString("N"), said = "";
			When(f => f is ReportDialog, d =>
			{
				MainFormTests.AllControls(d).OfType<TextBox>().First().Text = text;
				MainFormTests.AllControls(d).OfType<Button>().Single(b => b.Text == "&Send").PerformClick();
				// A send that never ends fails the test instead of holding it up.
				var stop = new System.Windows.Forms.Timer { Interval = 30_000 };
				stop.Tick += (_, _) => { stop.Dispose(); if (!d.IsDisposed) d.Close(); };
				stop.Start();
			});
			When(IsMessageBox, box => { said = Said(box); box.Close(); });
			Click(form, "Help", item);
			Assert.Equal("Sent. Thank you.", said);
			// Each report is a file whose JSON holds its kind and the text that was typed.
			Assert.Contains(Directory.GetFiles("/tmp/nordatia/reports").Select(File.ReadAllText), r => r.Contains($"\"kind\":\"{kind}\"") && r.Contains(text));
		}

		// Turned on and then off, so the option ends up off.
		foreach (var on in new[] { true, false })
		{
			// The checkbox is found by its caption, and the dialog is accepted through its
			// AcceptButton.
			When(f => f is SettingsDialog, d => { MainFormTests.AllControls(d).OfType<CheckBox>().Single(c => c.Text.StartsWith("Send &error reports")).Checked = on; ((Button)d.AcceptButton).PerformClick(); });
			Click(form, "Tools", "Options...");
			Assert.Equal(on, ErrorReports.Automatic);
		}
	}
}

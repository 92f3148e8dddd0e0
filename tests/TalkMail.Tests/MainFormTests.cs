using System.Reflection;
using TalkMail;

namespace TalkMail.Tests;

/// <summary>Starts MainForm as Program.Main does, on a fresh data folder with one account on the local servers.</summary>
[Collection("data")]
public class MainFormTests
{
	internal static T Field<T>(object o, string name) =>
		(T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o)!;

	/// <summary>Runs the window's message loop until <paramref name="done"/> holds, or fails after the timeout.</summary>
	internal static void Pump(Func<bool> done, int seconds = 20)
	{
		var until = DateTime.Now.AddSeconds(seconds);
		while (!done())
		{
			Assert.True(DateTime.Now < until, "timed out");
			Application.DoEvents();
			Thread.Sleep(20);
		}
	}

	/// <summary>The item at the end of <paramref name="path"/> in the form's menu bar, named without its &amp; keys.</summary>
	internal static ToolStripMenuItem Menu(Form form, params string[] path) =>
		path.Aggregate((ToolStripMenuItem?)null, (item, name) => (item?.DropDownItems ?? form.MainMenuStrip!.Items)
			.OfType<ToolStripMenuItem>().First(i => i.Text.Replace("&", "") == name))!;

	/// <summary>Runs <paramref name="act"/> on the first open form that <paramref name="match"/> takes, once it is shown (a modal dialog blocks the test).</summary>
	internal static void WhenShown(Func<Form, bool> match, Action<Form> act)
	{
		var timer = new System.Windows.Forms.Timer { Interval = 100 };
		timer.Tick += (_, _) =>
		{
			var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && match(f));
			if (form == null) return;
			timer.Dispose();
			act(form);
		};
		timer.Start();
	}

	/// <summary>Every control inside <paramref name="c"/>, each before the ones it holds.</summary>
	internal static IEnumerable<Control> AllControls(Control c) => c.Controls.Cast<Control>().SelectMany(x => AllControls(x).Prepend(x));

	internal static Button ButtonOf(Form f, string text) => AllControls(f).OfType<Button>().First(b => b.Text.Replace("&", "") == text);

	static MainForm? _started;

	internal static MainForm Start(Action<Settings>? setUp = null)
	{
		// Whatever an earlier test left open (a dialog, a window) is closed first, and the last window's timers, which
		// aren't its components and would tick on into this test, are stopped.
		foreach (var open in Application.OpenForms.Cast<Form>().Reverse().ToList()) open.Dispose();
		if (_started != null)
			foreach (var timer in typeof(MainForm).GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(f => f.FieldType == typeof(System.Windows.Forms.Timer)))
				((System.Windows.Forms.Timer)timer.GetValue(_started)!).Dispose();
		Environment.SetEnvironmentVariable("TALKMAIL_DATA", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName);
		Settings.Identity = "";
		var settings = new Settings { AskedAboutUpdates = true };
		settings.Accounts.Add(MailServerTests.LocalAccount("alice"));
		setUp?.Invoke(settings);
		settings.Save();
		var form = _started = new MainForm();
		form.Show();
		var tree = Field<TreeView>(form, "_tree");
		Pump(() => tree.Nodes.Count > 0 && tree.Nodes[0].Nodes.Count > 1);
		return form;
	}

	[Fact]
	public void StartShowsLocalFoldersAndTheAccount()
	{
		using var form = Start();
		var root = Field<TreeView>(form, "_tree").Nodes[0];
		Assert.Equal("TalkMail", root.Text);
		Assert.Equal(new[] { "Inbox", "Outbox", "Sent Items", "Deleted Items", "Drafts" },
			root.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text));
		Pump(() => root.Nodes[1].Nodes.Count > 0);
		Assert.Equal("alice", root.Nodes[1].Text);
		Assert.Contains("Inbox", root.Nodes[1].Nodes.Cast<TreeNode>().Select(n => n.Text));
		Assert.NotNull(form.MainMenuStrip);
		Assert.Equal(new[] { "File", "Edit", "View", "Tools", "Message", "Help" },
			form.MainMenuStrip!.Items.Cast<ToolStripItem>().Select(i => i.Text.Replace("&", "")));
	}
}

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

	internal static MainForm Start(Action<Settings>? setUp = null)
	{
		// Whatever an earlier test left open (a dialog, a window and its timers) is closed first.
		foreach (var open in Application.OpenForms.Cast<Form>().Reverse().ToList()) open.Dispose();
		Environment.SetEnvironmentVariable("TALKMAIL_DATA", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName);
		Settings.Identity = "";
		var settings = new Settings { AskedAboutUpdates = true };
		settings.Accounts.Add(MailServerTests.LocalAccount("alice"));
		setUp?.Invoke(settings);
		settings.Save();
		var form = new MainForm();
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

/*
 * Composes, sends, saves drafts, replies, forwards, flags, moves, sets reminders and opens the
 * voice recorder through the menus as alice. Each result is then checked on the local IMAP server
 * rather than in the window. Server keeps one MailConnection per user for the whole run. Count and
 * Flags open a folder read-only through that connection and search it by subject. Select picks a
 * folder and a message in the main window, and Wait polls a count until it is above zero. OnDialog
 * and PickAfter work modal dialogs from a timer that fires once the menu click has opened them.
 * Every test puts a GUID in its subject, so its searches find only its own mail. Most tests set
 * MarkRead to Never so that the read state changes only through the menu commands or receipts the
 * test drives.
 */
using MailKit;
using MailKit.Search;
using TalkMail;
using static TalkMail.Tests.MainFormTests;

namespace TalkMail.Tests;

/// <summary>Jobs J5 (compose and send), J6 (voice message) and J7 (working with messages), through the menus.</summary>
[Collection("data")]
public class Jobs9Tests
{
	/// <summary>
	/// Looks up the menu path in the form that owns the strip. The same helper therefore serves the
	/// main window and a compose window.
	/// </summary>
	static ToolStripMenuItem Item(ToolStrip menu, params string[] path) => Menu(menu.FindForm()!, path);

	/// <summary>
	/// Waits until a compose window exists, then returns the most recently opened one.
	/// </summary>
	static ComposeForm OpenCompose() { Pump(() => Application.OpenForms.OfType<ComposeForm>().Any()); return Application.OpenForms.OfType<ComposeForm>().Last(); }

	// One connection a user: the server takes ten at a time.
	static readonly Dictionary<string, MailConnection> Servers = [];
	/// <summary>
	/// The connection is made the first time a user is asked for and reused after that.
	/// </summary>
	static MailConnection Server(string user) => Servers.TryGetValue(user, out var c) ? c : Servers[user] = new MailConnection(MailServerTests.LocalAccount(user), new Settings());

	static async Task<int> Count(string user, string folder, string subject)
	{
		return await Server(user).RunAsync(async imap =>
		{
			// INBOX comes from imap.Inbox; any other name is looked up on the server.
			var f = folder == "INBOX" ? imap.Inbox : await imap.GetFolderAsync(folder);
			await f.OpenAsync(FolderAccess.ReadOnly);
			// The number of messages whose subject contains the text; 0 until delivery.
			return (await f.SearchAsync(SearchQuery.SubjectContains(subject))).Count;
		});
	}

	static async Task<MessageFlags> Flags(string user, string folder, string subject)
	{
		return await Server(user).RunAsync(async imap =>
		{
			var f = folder == "INBOX" ? imap.Inbox : await imap.GetFolderAsync(folder);
			await f.OpenAsync(FolderAccess.ReadOnly);
			var uids = await f.SearchAsync(SearchQuery.SubjectContains(subject));
			// Single throws unless exactly one message matches, so the subject must be unique in
			// the folder.
			return (await f.FetchAsync(uids, MessageSummaryItems.Flags)).Single().Flags!.Value;
		});
	}

	/// <summary>Bob sends alice a message.</summary>
	static void FromBob(string subject) =>
		Task.Run(() => Server("bob").SendAsync(new MimeKit.MimeMessage(new[] { MimeKit.MailboxAddress.Parse("\"Builder, Bob\" <bob@localhost>") },
				new[] { MimeKit.MailboxAddress.Parse("alice@localhost") }, subject, new MimeKit.TextPart("plain") { Text = "Hello Alice" }), default, false)).Wait();

	/// <summary>
	/// alice's account node is tree.Nodes[0].Nodes[1], and Local Folders is tree.Nodes[0].Nodes[0].
	/// </summary>
	static ListView Select(MainForm form, string folder, string subject)
	{
		var tree = Field<TreeView>(form, "_tree");
		var account = tree.Nodes[0].Nodes[1];
		// The account's folders are listed asynchronously, so the wait comes before any folder is
		// picked.
		Pump(() => account.Nodes.Count > 0);
		// Folder node texts start with the folder name and may go on with an unread count.
		tree.SelectedNode = account.Nodes.Cast<TreeNode>().First(n => n.Text.StartsWith(folder));
		var list = Field<ListView>(form, "_list");
		ListViewItem? item = null;
		// Waits until a row holding the subject in any column appears.
		Pump(() => (item = list.Items.Cast<ListViewItem>().FirstOrDefault(i => i.SubItems.Cast<ListViewItem.ListViewSubItem>().Any(s => s.Text.Contains(subject)))) != null);
		// Earlier selections are cleared so that the menu commands act on this one message.
		list.SelectedItems.Clear();
		item!.Selected = item.Focused = true;
		return list;
	}

	static int Wait(Func<Task<int>> count)
	{
		var n = 0;
		// Runs the count on the pool at every poll and keeps the last value. For example, it
		// returns 1 once the single sent copy has arrived.
		Pump(() => (n = Task.Run(count).GetAwaiter().GetResult()) > 0, 40);
		return n;
	}

	[Fact]
	public void NewMessageIsSentAfterTheUndoWindowWithACopyInSentAndUndoSendBringsItBack()
	{
		// One second to undo, and a signature that the new message body must end with.
		using var form = Start(s => { s.UndoSendSeconds = 1; s.Signature = "Alice"; });
		var subject = "J5 " + Guid.NewGuid().ToString("N");
		Item(form.MainMenuStrip!, "File", "New", "Mail Message").PerformClick();
		var compose = OpenCompose();
		// The signature follows the "-- " separator line.
		Assert.EndsWith("-- \r\nAlice", Field<TextBox>(compose, "_body").Text);
		Field<TextBox>(compose, "_to").Text = "bob@localhost";
		Field<TextBox>(compose, "_subject").Text = subject;
		// The toolbar's Send button is found by its caption.
		Field<FlowLayoutPanel>(compose, "_toolbar").Controls.OfType<Button>().First(b => b.Text == "&Send").PerformClick();
		Pump(() => compose.IsDisposed);
		// Delivered to bob, and a copy is in alice's Sent folder.
		Assert.Equal(1, Wait(() => Count("bob", "INBOX", subject)));
		Assert.Equal(1, Wait(() => Count("alice", "Sent", subject)));

		// Sent again and taken back with Edit, Undo Send before its second is up: it opens again and never leaves.
		Thread.Sleep(800);
		Item(form.MainMenuStrip!, "File", "New", "Mail Message").PerformClick();
		compose = OpenCompose();
		Field<TextBox>(compose, "_to").Text = "bob@localhost";
		Field<TextBox>(compose, "_subject").Text = subject + " undone";
		Field<FlowLayoutPanel>(compose, "_toolbar").Controls.OfType<Button>().First(b => b.Text == "&Send").PerformClick();
		Pump(() => compose.IsDisposed);
		// Clicked straight after Send, while the one-second undo window is still open.
		Item(form.MainMenuStrip!, "Edit", "Undo Send").PerformClick();
		// Undo opens the message again in a new compose window.
		var again = OpenCompose();
		Assert.Equal(subject + " undone", Field<TextBox>(again, "_subject").Text);
		// Nothing is left waiting in the Outbox after the undo.
		Assert.Empty(LocalStore.List("Outbox"));
		again.Dispose();
	}

	[Fact]
	public void DraftIsSavedOpenedAgainAndSentLaterFromTheOutbox()
	{
		using var form = Start(s => s.MarkRead = MarkReadMode.Never);
		var subject = "J5d " + Guid.NewGuid().ToString("N");
		Item(form.MainMenuStrip!, "File", "New", "Mail Message").PerformClick();
		var compose = OpenCompose();
		Field<TextBox>(compose, "_to").Text = "bob@localhost";
		Field<TextBox>(compose, "_subject").Text = subject;
		// File, Save stores the draft in alice's Drafts folder on the server.
		Item(compose.MainMenuStrip!, "File", "Save").PerformClick();
		Assert.Equal(1, Wait(() => Count("alice", "Drafts", subject)));
		// HasChanges is cleared once the save has finished.
		Pump(() => !compose.HasChanges);
		compose.Close();
		Select(form, "Drafts", subject);
		Item(form.MainMenuStrip!, "File", "Open").PerformClick();
		compose = OpenCompose();
		Assert.Equal(subject, Field<TextBox>(compose, "_subject").Text);
		// Send Later puts the message in the local Outbox, and the draft then disappears from the
		// server, which the next wait checks.
		Item(compose.MainMenuStrip!, "File", "Send Later").PerformClick();
		Assert.Single(LocalStore.List("Outbox"));
		Pump(() => Task.Run(() => Count("alice", "Drafts", subject)).Result == 0);
		// Send All delivers the Outbox to bob and leaves it empty.
		Item(form.MainMenuStrip!, "Tools", "Send and Receive", "Send All").PerformClick();
		Assert.Equal(1, Wait(() => Count("bob", "INBOX", subject)));
		Pump(() => LocalStore.List("Outbox").Count == 0);
	}

	[Fact]
	public void ReplyGoesBackToTheSenderMarksTheOriginalAnsweredAndForwardAsAttachmentCarriesIt()
	{
		var subject = "J5r " + Guid.NewGuid().ToString("N");
		// Bob's display name holds a comma, which Check Names below must keep quoted.
		FromBob(subject);
		using var form = Start(s => { s.UndoSendSeconds = 0; s.MarkRead = MarkReadMode.Never; });
		Select(form, "Inbox", subject);
		Item(form.MainMenuStrip!, "Message", "Reply to Sender").PerformClick();
		var compose = OpenCompose();
		Assert.Equal("Re: " + subject, Field<TextBox>(compose, "_subject").Text);
		// Bob's name holds a comma: Check Names leaves the quoted name whole (a warning it gave would be closed here).
		using var warnings = new System.Windows.Forms.Timer { Interval = 200, Enabled = true };
		// Closes any message box every 200 ms, so a warning from Check Names can't block the test.
		warnings.Tick += (_, _) => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm")?.Close();
		Item(compose.MainMenuStrip!, "Tools", "Check Names").PerformClick();
		// The quoted name with its comma is left whole in the To box.
		Assert.Equal("\"Builder, Bob\" <bob@localhost>", Field<TextBox>(compose, "_to").Text);
		Field<FlowLayoutPanel>(compose, "_toolbar").Controls.OfType<Button>().First(b => b.Text == "&Send").PerformClick();
		Pump(() => compose.IsDisposed);
		Assert.Equal(1, Wait(() => Count("bob", "INBOX", "Re: " + subject)));
		// The Answered flag has to reach the original in alice's Inbox.
		Pump(() => Task.Run(() => Flags("alice", "INBOX", subject)).Result.HasFlag(MessageFlags.Answered));

		// Forwarded as an attachment, the original travels whole.
		Thread.Sleep(800);
		Item(form.MainMenuStrip!, "Message", "Forward As Attachment").PerformClick();
		compose = OpenCompose();
		Assert.Equal("Fw: " + subject, Field<TextBox>(compose, "_subject").Text);
		// The original message is carried as the one attachment.
		Assert.Single(Field<ListBox>(compose, "_attachments").Items);
		Field<TextBox>(compose, "_to").Text = "carol@localhost";
		Field<FlowLayoutPanel>(compose, "_toolbar").Controls.OfType<Button>().First(b => b.Text == "&Send").PerformClick();
		Assert.Equal(1, Wait(() => Count("carol", "INBOX", "Fw: " + subject)));
		// Fetched on carol's connection; it must contain a message part whose subject is the
		// original's.
		var got = Task.Run(() => Server("carol").RunAsync(async imap =>
		{
			await imap.Inbox.OpenAsync(FolderAccess.ReadOnly);
			return await imap.Inbox.GetMessageAsync((await imap.Inbox.SearchAsync(SearchQuery.SubjectContains("Fw: " + subject)))[0]);
		})).Result;
		Assert.Contains(got.BodyParts.OfType<MimeKit.MessagePart>(), p => p.Message.Subject == subject);
	}

	[Fact]
	public void MarkFlagAndDeleteReachTheServer()
	{
		var subject = "J7 " + Guid.NewGuid().ToString("N");
		FromBob(subject);
		using var form = Start(s => s.MarkRead = MarkReadMode.Never);
		var list = Select(form, "Inbox", subject);
		// Reads the message's current flags from the server.
		MessageFlags Now() => Task.Run(() => Flags("alice", "INBOX", subject)).Result;
		Item(form.MainMenuStrip!, "Edit", "Mark as Read").PerformClick();
		Pump(() => Now().HasFlag(MessageFlags.Seen));
		Item(form.MainMenuStrip!, "Message", "Flag Message").PerformClick();
		// The list row shows the flag as well.
		Pump(() => Now().HasFlag(MessageFlags.Flagged) && list.SelectedItems[0].Text.Contains("Flagged"));
		Item(form.MainMenuStrip!, "Message", "Flag Message").PerformClick();
		Pump(() => !Now().HasFlag(MessageFlags.Flagged));
		Item(form.MainMenuStrip!, "Edit", "Mark as Unread").PerformClick();
		Pump(() => !Now().HasFlag(MessageFlags.Seen));
		list.Focus();
		Item(form.MainMenuStrip!, "Edit", "Delete").PerformClick();
		// Delete moves the message to Trash on the server and removes it from INBOX.
		Assert.Equal(1, Wait(() => Count("alice", "Trash", subject)));
		Assert.Equal(0, Task.Run(() => Count("alice", "INBOX", subject)).Result);

		// Empty 'Deleted Items', answered Yes, empties the server's Trash.
		var yes = new System.Windows.Forms.Timer { Interval = 200, Enabled = true };
		// Answers Yes to the first message box and then stops. Ticks before any box appears do
		// nothing.
		yes.Tick += (_, _) =>
		{
			if (Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm") is not { } box) return;
			yes.Dispose();
			box.DialogResult = DialogResult.Yes;
		};
		Item(form.MainMenuStrip!, "Edit", "Empty 'Deleted Items' Folder").PerformClick();
		Pump(() => Task.Run(() => Count("alice", "Trash", subject)).Result == 0);

		// With a local folder open and the account's node selected, the question names Local Folders, whose Deleted Items it empties.
		var tree = Field<TreeView>(form, "_tree");
		tree.SelectedNode = tree.Nodes[0].Nodes[0].Nodes[0];
		Pump(() => form.Text.StartsWith("Inbox - Local Folders"));
		// Local Folders' Inbox is opened first, then the account node is selected, to see which
		// Deleted Items the question names.
		tree.SelectedNode = tree.Nodes[0].Nodes[1];
		string? asked = null;
		// Answered No, so nothing is emptied.
		WhenShown(f => f.GetType().Name == "MessageBoxForm", box => { asked = Field<string>(box, "msgbox_text"); box.DialogResult = DialogResult.No; });
		Item(form.MainMenuStrip!, "Edit", "Empty 'Deleted Items' Folder").PerformClick();
		Pump(() => asked != null);
		Assert.EndsWith("Deleted Items folder of Local Folders?", asked);
	}

	/// <summary>Clicks the menu item, and in the PickDialog it opens chooses the entry holding <paramref name="entry"/>.</summary>
	static void PickAfter(ToolStripMenuItem item, string entry) => OnDialog<PickDialog>(item, pick =>
	{
		// Chooses the first entry that contains the given text.
		var list = Field<ListBox>(pick, "_list");
		list.SelectedItem = list.Items.Cast<string>().First(i => i.Contains(entry));
		pick.DialogResult = DialogResult.OK;
	});

	/// <summary>Clicks the menu item, and works the modal dialog of type T it opens.</summary>
	static void OnDialog<T>(ToolStripMenuItem item, Action<T> work) where T : Form
	{
		// The timer is started before the click because the dialog is modal and PerformClick
		// returns only after it closes. The tick is what works the dialog and closes it.
		var timer = new System.Windows.Forms.Timer { Interval = 200, Enabled = true };
		timer.Tick += (_, _) =>
		{
			if (Application.OpenForms.OfType<T>().FirstOrDefault() is not { } dialog) return;
			// Disposed before work runs, so the handler acts only once, even if work opens more
			// dialogs.
			timer.Dispose();
			work(dialog);
		};
		item.PerformClick();
	}

	[Fact]
	public void CopyAndMoveToAFolderReachTheServer()
	{
		var subject = "J7m " + Guid.NewGuid().ToString("N");
		FromBob(subject);
		using var form = Start(s => s.MarkRead = MarkReadMode.Never);
		var list = Select(form, "Inbox", subject);
		// Copy leaves the Inbox message in place, so Junk then holds one.
		PickAfter(Item(form.MainMenuStrip!, "Edit", "Copy to Folder..."), "Junk");
		Assert.Equal(1, Wait(() => Count("alice", "Junk", subject)));
		PickAfter(Item(form.MainMenuStrip!, "Edit", "Move to Folder..."), "Junk");
		// Move adds a second copy to Junk and removes the message from INBOX.
		Pump(() => Task.Run(() => Count("alice", "Junk", subject)).Result == 2);
		Assert.Equal(0, Task.Run(() => Count("alice", "INBOX", subject)).Result);
	}

	[Fact]
	public void ReminderIsListedAndComingDueMarksTheMessageUnread()
	{
		var subject = "J7r " + Guid.NewGuid().ToString("N");
		FromBob(subject);
		using var form = Start(s => s.MarkRead = MarkReadMode.Never);
		Select(form, "Inbox", subject);
		MessageFlags Now() => Task.Run(() => Flags("alice", "INBOX", subject)).Result;
		// Marked read first, so the due reminder has a read state to change.
		Item(form.MainMenuStrip!, "Edit", "Mark as Read").PerformClick();
		Pump(() => Now().HasFlag(MessageFlags.Seen));
		// The WhenDialog is accepted with its default time.
		OnDialog<WhenDialog>(Item(form.MainMenuStrip!, "Message", "Remind Me Later About This Message..."), when => ((Button)when.AcceptButton!).PerformClick());
		var reminders = Field<Settings>(form, "_settings").MessageReminders;
		Pump(() => reminders.Count == 1);
		var listed = false;
		OnDialog<MessageRemindersDialog>(Item(form.MainMenuStrip!, "View", "Message Reminders..."), dialog =>
		{
			listed = Field<ListBox>(dialog, "_list").Items.Cast<object>().Any(i => i.ToString()!.Contains(subject));
			dialog.Close();
		});
		Assert.True(listed);
		// Setting Due to now makes the reminder fire. The message becomes unread on the server,
		// and the reminder leaves the list.
		reminders[0].Due = DateTime.Now;
		Pump(() => !Now().HasFlag(MessageFlags.Seen));
		Assert.Empty(reminders);
	}

	[Fact]
	public void ReadReceiptIsAskedForAndAnswered()
	{
		// Asks for a read receipt on every message sent and always answers receipt requests on
		// mail received.
		using var form = Start(s => { s.UndoSendSeconds = 0; s.RequestReadReceipt = true; s.ReceiptResponse = ReceiptMode.Always; s.MarkRead = MarkReadMode.Never; });
		var subject = "J5rr " + Guid.NewGuid().ToString("N");
		Item(form.MainMenuStrip!, "File", "New", "Mail Message").PerformClick();
		var compose = OpenCompose();
		// Sent to alice herself, so this same window receives the receipt request.
		Field<TextBox>(compose, "_to").Text = "alice@localhost";
		Field<TextBox>(compose, "_subject").Text = subject;
		Field<FlowLayoutPanel>(compose, "_toolbar").Controls.OfType<Button>().First(b => b.Text == "&Send").PerformClick();
		Wait(() => Count("alice", "INBOX", subject));
		Select(form, "Inbox", subject);
		Pump(() => Field<TextBox>(form, "_reader").Text.Contains(subject));
		// Opening the message in its own window sends the receipt, which arrives as "Read: "
		// followed by the subject.
		Item(form.MainMenuStrip!, "File", "Open").PerformClick();
		Assert.Equal(1, Wait(() => Count("alice", "INBOX", "Read: " + subject)));
		// Read windows are disposed so none is left open for later tests.
		foreach (var read in Application.OpenForms.OfType<ReadForm>().ToList()) read.Dispose();
	}

	[Fact]
	public void VoiceRecorderOpensFromComposeAndWithoutAMicrophoneAttachesNothing()
	{
		using var form = Start();
		Item(form.MainMenuStrip!, "File", "New", "Mail Message").PerformClick();
		var compose = OpenCompose();
		var offered = false;
		OnDialog<VoiceRecorderDialog>(Item(compose.MainMenuStrip!, "Insert", "Voice Message..."), dialog =>
		{
			// Record is enabled and Attach is not, since nothing has been recorded yet.
			offered = Field<Button>(dialog, "_record").Enabled && !Field<Button>(dialog, "_attach").Enabled;
			dialog.Close();
		});
		Assert.True(offered);
		// Closing the recorder leaves the compose window with no attachment.
		Assert.Empty(Field<ListBox>(compose, "_attachments").Items);
		compose.Dispose();
	}
}

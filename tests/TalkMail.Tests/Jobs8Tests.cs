/*
 * Drives accounts, send and receive and reading through the main window's menus against mail
 * servers running locally, using accounts from MailServerTests.LocalAccount. Dialogs are worked by
 * OnDialog, which queues a WhenShown handler before the menu click that opens them. The async mail
 * work is waited on with Pump, for example until the _checking field is false. Send posts a
 * message through a separate connection on the thread pool, so a test has mail to fetch. Subjects
 * carry a fresh GUID, so each test matches only what it sent itself.
 */
using MailKit.Security;
using MimeKit;
using TalkMail;
using static TalkMail.Tests.MainFormTests;

namespace TalkMail.Tests;

// J2 accounts, J3 send and receive, J4 reading, driven through MainForm's menus against the local servers.
[Collection("data")]
public class Jobs8Tests
{
	// A fresh context for the async work, since an earlier test's one may post to a window that is gone.
	public Jobs8Tests() => SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());

	/// <summary>
	/// Follows a menu path of any depth, such as Tools, Send and Receive, Send and Receive All.
	/// </summary>
	static void Click(MainForm form, params string[] path) => Menu(form, path).PerformClick();

	// Runs fill on the first shown T once it opens and when holds (modal dialogs block the test's own calls).
	static void OnDialog<T>(Action<T> fill, Func<bool>? when = null) where T : Form =>
		WhenShown(f => f is T && f.Enabled && when?.Invoke() != false, f => fill((T)f));


	// carol's IMAP Inbox (alice's is the busiest on the shared servers) and bob over POP3.
	static void Carol(Settings s)
	{
		// Replaces the first account and adds bob over POP3, which gives the tree two account
		// nodes after Local Folders.
		s.Accounts[0] = MailServerTests.LocalAccount("carol");
		s.Accounts.Add(MailServerTests.LocalAccount("bob", pop3: true));
	}

	/// <summary>
	/// All column texts of a row joined with spaces, so a subject is found whatever column it is
	/// in.
	/// </summary>
	static string RowText(ListViewItem i) => string.Join(" ", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(x => x.Text));

	/// <summary>
	/// Task.Run keeps the send off the UI thread, and Wait blocks until it has finished. saveCopy
	/// is passed as false.
	/// </summary>
	static void Send(string to, string subject) => Task.Run(() =>
		new MailConnection(MailServerTests.LocalAccount("carol"), new Settings()).SendAsync(
			new MimeMessage(new[] { MailboxAddress.Parse("carol@localhost") }, new[] { MailboxAddress.Parse(to) }, subject,
				new TextPart("plain") { Text = "Hello from carol about " + subject }), saveCopy: false)).Wait();

	[Fact]
	public void AccountsAddsAPop3AccountThroughTheDialogAndTheTestFailsOnAWrongPassword()
	{
		using var form = Start();
		var settings = Field<Settings>(form, "_settings");
		var bob = MailServerTests.LocalAccount("bob", pop3: true);
		// Any stored password for bob is removed first, so the password read back later must be
		// the one typed into the dialog.
		CredentialStore.Delete(bob.PasswordTarget);
		// The Accounts dialog is handled first, and its Add button opens the account form.
		OnDialog<AccountsDialog>(d => ButtonOf(d, "Add other mail account (IMAP or POP3)...").PerformClick());
		OnDialog<AccountDialog>(d =>
		{
			foreach (var (name, text) in new[] { ("_accountName", "bob"), ("_email", "bob@localhost"), ("_user", "bob"), ("_password", "bob"),
				("_imapHost", "127.0.0.1"), ("_smtpHost", "127.0.0.1") })
				Field<TextBox>(d, name).Text = text;
			// Index 1 of _incomingType makes the account POP3, as the Pop3 match below shows.
			Field<ComboBox>(d, "_incomingType").SelectedIndex = 1;
			Field<CheckBox>(d, "_imapSsl").Checked = false;
			Field<NumericUpDown>(d, "_imapPort").Value = 10110;
			Field<ComboBox>(d, "_smtpSecurity").SelectedIndex = (int)SmtpSecurity.None;
			Field<NumericUpDown>(d, "_smtpPort").Value = 10587;
			// Closing the accounts list once the new account is in it.
			OnDialog<AccountsDialog>(a => ButtonOf(a, "Close").PerformClick(), () => settings.Accounts.Count == 2);
			d.AcceptButton.PerformClick();
		});
		Click(form, "Tools", "Accounts...");
		// Waits until no Accounts dialog is left open.
		Pump(() => !Application.OpenForms.OfType<AccountsDialog>().Any(), 60);
		var added = Assert.Single(settings.Accounts, a => a.Pop3);
		Assert.Equal(("127.0.0.1", 10110), (added.ImapHost, added.ImapPort));
		Assert.Equal("bob", CredentialStore.Read(added.PasswordTarget));
		// The account is also saved to disk, not only held in the window's settings.
		Assert.Contains(Settings.Load().Accounts, a => a.Id == added.Id);

		// A wrong password is stored under bob's target so that TestAsync fails authentication.
		CredentialStore.Save(bob.PasswordTarget, "bob", "wrong");
		var test = MailConnection.TestAsync(bob, settings, default);
		Pump(() => test.IsCompleted, 30);
		var ex = Assert.IsType<AuthenticationException>(test.Exception!.InnerException);
		// Friendly turns the authentication error into the message the user sees.
		Assert.Contains("didn't accept the user name and password", MainForm.Friendly(ex));
	}

	[Fact]
	public void SendAndReceiveAllSendsTheOutboxAndFetchesOverImapAndPop3WithUnreadCounts()
	{
		using var form = Start(Carol);
		var subject = "J3 " + Guid.NewGuid().ToString("N");
		// Carol's connection is the IMAP one; bob's is POP3.
		var carol = Field<List<MailConnection>>(form, "_connections").First(c => !c.Account.Pop3);
		// Queued in the local Outbox without sending. Send and Receive All must deliver it and
		// leave the Outbox empty.
		form.PutInOutbox(carol, new MimeMessage(new[] { MailboxAddress.Parse("carol@localhost") }, new[] { MailboxAddress.Parse("bob@localhost") },
			subject, new TextPart("plain") { Text = "Queued by carol" }));
		// A message to carol, so the IMAP fetch has something to bring in.
		Send("carol@localhost", subject);
		Click(form, "Tools", "Send and Receive", "Send and Receive All");
		Pump(() => !Field<bool>(form, "_checking") && LocalStore.List("Inbox").Any(), 60);
		Assert.Empty(LocalStore.List("Outbox"));
		Assert.Contains(LocalStore.List("Inbox"), i => LocalStore.Load("Inbox", i.File).Subject == subject);
		var tree = Field<TreeView>(form, "_tree").Nodes[0];
		// Local Folders (tree.Nodes[0]) and carol's account (tree.Nodes[1]) each show an unread
		// count on their Inbox node.
		Assert.Matches(@"^Inbox \(\d+ unread\)$", tree.Nodes[0].Nodes[0].Text);
		Assert.Matches(@"^Inbox \(\d+ unread\)$", tree.Nodes[1].Nodes[0].Text);
	}

	[Fact]
	public void SendAndReceiveWithNothingNewSaysNoNewMail()
	{
		// Sent before the window opens, so carol's Inbox already holds mail when the first check
		// takes note of it.
		Send("carol@localhost", "J3 again " + Guid.NewGuid().ToString("N"));
		using var form = Start(s => s.Accounts[0] = MailServerTests.LocalAccount("carol"));
		// The first check only takes note of the Inbox; the second finds nothing new in it.
		for (int i = 0; i < 2; i++)
		{
			Click(form, "Tools", "Send and Receive", "Send and Receive All");
			Pump(() => !Field<bool>(form, "_checking"), 60);
		}
		Assert.StartsWith("No new mail.", Field<ToolStripStatusLabel>(form, "_status").Text);
	}

	[Fact]
	public void ReadingOpensTheInboxShowsTheMessageOpensItInItsWindowAndMovesBetweenMessages()
	{
		var subject = "J4 " + Guid.NewGuid().ToString("N");
		Send("carol@localhost", subject + " one");
		Send("carol@localhost", subject + " two");
		using var form = Start(Carol);
		var list = Field<ListView>(form, "_list");
		// Waits for carol's account node to list its folders before going to the Inbox.
		Pump(() => Field<TreeView>(form, "_tree").Nodes[0].Nodes[1].Nodes.Count > 0);
		Click(form, "View", "Go to Inbox");
		Pump(() => list.Items.Cast<ListViewItem>().Count(i => RowText(i).Contains(subject)) == 2);
		// The title names the folder and the account.
		Assert.Equal("Inbox - carol - TalkMail", form.Text);
		var one = list.Items.Cast<ListViewItem>().First(i => RowText(i).Contains(subject + " one"));
		// Everything else is cleared first, so the reader shows this message alone.
		list.SelectedIndices.Clear();
		one.Selected = one.Focused = true;
		var reader = Field<TextBox>(form, "_reader");
		Pump(() => reader.Text.Contains("Hello from carol about " + subject + " one"));
		Click(form, "File", "Open");
		Pump(() => Application.OpenForms.OfType<ReadForm>().Any(f => f.Text.Contains(subject + " one")));
		Application.OpenForms.OfType<ReadForm>().First().Close();
		// Moves to a neighbour that exists: back from the last row, forward otherwise.
		if (one.Index == list.Items.Count - 1) Click(form, "View", "Previous Message");
		else Click(form, "View", "Next", "Next Message");
		// The reader now shows a different message, with its headers.
		Pump(() => !reader.Text.Contains(subject + " one") && reader.Text.Contains("From:"));
		// A larger text size keeps the reader filling its pane.
		Click(form, "View", "Text Size", "Largest");
		// Largest is 14 points, and the reader still matches its parent's client height.
		Assert.Equal((14f, reader.Parent!.ClientSize.Height), (reader.Font.Size, reader.Height));
	}
}

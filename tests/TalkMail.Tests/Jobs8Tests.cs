using MailKit.Security;
using MimeKit;
using TalkMail;
using static TalkMail.Tests.MainFormTests;

namespace TalkMail.Tests;

// J2 accounts, J3 send and receive, J4 reading, driven through MainForm's menus against the local servers.
[Collection("data")]
public class Jobs8Tests
{
	static void Menu(MainForm form, params string[] path)
	{
		ToolStripItemCollection items = form.MainMenuStrip!.Items;
		ToolStripMenuItem item = null!;
		foreach (var name in path)
		{
			item = items.OfType<ToolStripMenuItem>().First(i => i.Text.Replace("&", "") == name);
			items = item.DropDownItems;
		}
		item.PerformClick();
	}

	// Runs fill on the first shown T once it opens and when holds (modal dialogs block the test's own calls).
	static void OnDialog<T>(Action<T> fill, Func<bool>? when = null) where T : Form
	{
		var timer = new System.Windows.Forms.Timer { Interval = 100 };
		timer.Tick += (_, _) =>
		{
			if (Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && f.Enabled) is not { } d || when?.Invoke() == false) return;
			timer.Dispose();
			fill(d);
		};
		timer.Start();
	}

	static Button ButtonOf(Form f, string text) => AllControls(f).OfType<Button>().First(b => b.Text.Replace("&", "") == text);
	static IEnumerable<Control> AllControls(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(AllControls(x)));

	static Task Send(string to, string subject) =>
		new MailConnection(MailServerTests.LocalAccount("carol"), new Settings()).SendAsync(
			new MimeMessage(new[] { MailboxAddress.Parse("carol@localhost") }, new[] { MailboxAddress.Parse(to) }, subject,
				new TextPart("plain") { Text = "Hello from carol about " + subject }), saveCopy: false);

	[Fact]
	public void AccountsAddsAPop3AccountThroughTheDialogAndTheTestFailsOnAWrongPassword()
	{
		using var form = Start();
		var settings = Field<Settings>(form, "_settings");
		var bob = MailServerTests.LocalAccount("bob", pop3: true);
		CredentialStore.Delete(bob.PasswordTarget);
		OnDialog<AccountsDialog>(d => ButtonOf(d, "Add other mail account (IMAP or POP3)...").PerformClick());
		OnDialog<AccountDialog>(d =>
		{
			foreach (var (name, text) in new[] { ("_accountName", "bob"), ("_email", "bob@localhost"), ("_user", "bob"), ("_password", "bob"),
				("_imapHost", "127.0.0.1"), ("_smtpHost", "127.0.0.1") })
				Field<TextBox>(d, name).Text = text;
			Field<ComboBox>(d, "_incomingType").SelectedIndex = 1;
			Field<CheckBox>(d, "_imapSsl").Checked = false;
			Field<NumericUpDown>(d, "_imapPort").Value = 10110;
			Field<ComboBox>(d, "_smtpSecurity").SelectedIndex = (int)SmtpSecurity.None;
			Field<NumericUpDown>(d, "_smtpPort").Value = 10587;
			// Closing the accounts list once the new account is in it.
			OnDialog<AccountsDialog>(a => ButtonOf(a, "Close").PerformClick(), () => settings.Accounts.Count == 2);
			d.AcceptButton.PerformClick();
		});
		Menu(form, "Tools", "Accounts...");
		Pump(() => !Application.OpenForms.OfType<AccountsDialog>().Any(), 60);
		var added = Assert.Single(settings.Accounts, a => a.Pop3);
		Assert.Equal(("127.0.0.1", 10110), (added.ImapHost, added.ImapPort));
		Assert.Equal("bob", CredentialStore.Read(added.PasswordTarget));
		Assert.Contains(Settings.Load().Accounts, a => a.Id == added.Id);

		CredentialStore.Save(bob.PasswordTarget, "bob", "wrong");
		var test = MailConnection.TestAsync(bob, settings, default);
		Pump(() => test.IsCompleted, 30);
		var ex = Assert.IsType<AuthenticationException>(test.Exception!.InnerException);
		Assert.Contains("didn't accept the user name and password", MainForm.Friendly(ex));
	}
}

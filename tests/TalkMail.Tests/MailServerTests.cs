/*
 * Sends one message over SMTP from a local account, then finds it from the receiving account over
 * IMAP by its subject, and again over POP3. LocalAccount points each account at the loopback ports
 * and saves a password equal to the user name under the account's PasswordTarget before any
 * connection is made.
 */
using MailKit;
using MailKit.Search;
using MimeKit;
using TalkMail;

namespace TalkMail.Tests;

// Against the stand-in servers .ci/run starts (stubs/mailserver): IMAP 10143, POP3 10110, SMTP 10587.
[Collection("data")]
public class MailServerTests
{
	internal static Account LocalAccount(string user, bool pop3 = false)
	{
		var a = new Account
		{
			Name = user, Email = user + "@localhost", UserName = user, ImapHost = "127.0.0.1", ImapPort = pop3 ? 10110 : 10143,
			ImapSsl = false, Pop3 = pop3, SmtpHost = "127.0.0.1", SmtpPort = 10587, SmtpSecurity = SmtpSecurity.None,
		};
		CredentialStore.Save(a.PasswordTarget, user, user);
		return a;
	}

	[Fact]
	public async Task SentMailArrivesOverImapAndPop3()
	{
		// Points TALKMAIL_DATA at a fresh temporary folder so state from other runs can't leak in.
		// The "data" collection keeps tests that share this state from running in parallel.
		Environment.SetEnvironmentVariable("TALKMAIL_DATA", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName);
		Settings.Identity = "";
		var settings = new Settings();
		// A GUID in the subject lets the search find only this run's message in a shared mailbox.
		string subject = "Test " + Guid.NewGuid().ToString("N");
		using (var alice = new MailConnection(LocalAccount("alice"), settings))
			await alice.SendAsync(new MimeMessage(new[] { MailboxAddress.Parse("alice@localhost") }, new[] { MailboxAddress.Parse("bob@localhost") },
				subject, new TextPart("plain") { Text = "Hello Bob" }));

		using var bob = new MailConnection(LocalAccount("bob"), settings);
		var found = await bob.RunAsync(async imap =>
		{
			await imap.Inbox.OpenAsync(FolderAccess.ReadOnly);
			return await imap.Inbox.SearchAsync(SearchQuery.SubjectContains(subject));
		});
		Assert.Single(found);

		using var bobPop = new MailConnection(LocalAccount("bob", pop3: true), settings);
		var got = await bobPop.PopReceiveAsync();
		// PopReceiveAsync yields pairs whose second item is the MimeMessage.
		Assert.Contains(got, m => m.Item2.Subject == subject && m.Item2.TextBody.Contains("Hello Bob"));
	}
}

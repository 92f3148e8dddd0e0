/*
 * Checks the stored data against fresh temporary folders: settings saved, upgraded and damaged;
 * local mail folders with their flags; contacts exported to CSV and vCard and imported again;
 * backups and restores; and separate identities. Fresh points TALKMAIL_DATA at a new folder and
 * returns to the main identity, so each test starts empty.
 */
using System.IO.Compression;
using MailKit;
using MimeKit;
using TalkMail;

namespace TalkMail.Tests;

// Everything that sets TALKMAIL_DATA (Settings.BaseDir) runs in this one collection, one test at a time.
[Collection("data")]
public class DataTests
{
	/// <summary>
	/// The optional sub lets a test keep the data folder one level below a root of its own.
	/// </summary>
	private static string Fresh(string sub = "")
	{
		string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), sub);
		Environment.SetEnvironmentVariable("TALKMAIL_DATA", Directory.CreateDirectory(dir).FullName);
		// Going back to the main identity keeps Settings.Dir at the base folder rather than under
		// Identities.
		Settings.Identity = "";
		return dir;
	}

	private static MimeMessage Mail(string subject) =>
		new() { Subject = subject, From = { MailboxAddress.Parse("ann@example.com") }, Body = new TextPart("plain") { Text = "Hi" } };

	[Fact]
	public void SettingsSaveAndLoadAgain()
	{
		string dir = Fresh();
		var s = Settings.Load();
		s.Signature = "Ann\r\n-- "; s.MarkRead = MarkReadMode.Never; s.HideKey = Keys.F9;
		s.Accounts.Add(new Account { Kind = AccountKind.Microsoft, Email = "ann@example.com", ImapPort = 143, SmtpSecurity = SmtpSecurity.StartTls });
		s.Rules.Add(new MailRule { Name = "Shop", FromContains = "shop" });
		s.Save();
		string file = Path.Combine(dir, "settings.json");
		// Enum values are written as their names.
		Assert.Contains("\"Never\"", File.ReadAllText(file));
		var t = Settings.Load();
		Assert.Equal((s.Signature, MarkReadMode.Never, Keys.F9, "shop"), (t.Signature, t.MarkRead, t.HideKey, t.Rules.Single().FromContains));
		var a = t.Accounts.Single();
		Assert.Equal((s.Accounts[0].Id, AccountKind.Microsoft, "ann@example.com", 143, SmtpSecurity.StartTls), (a.Id, a.Kind, a.Email, a.ImapPort, a.SmtpSecurity));

		// A file from before version 4 is brought up to date once and written back; a damaged one gives defaults.
		File.WriteAllText(file, "{\"PreviewWholeMessage\": false, \"Signature\": \"old\"}");
		var o = Settings.Load();
		// The old stored false does not survive: the upgrade turns PreviewWholeMessage on, sets
		// SettingsVersion to 4 and keeps the other values.
		Assert.Equal((true, 4, "old"), (o.PreviewWholeMessage, o.SettingsVersion, o.Signature));
		Assert.Contains("\"SettingsVersion\": 4", File.ReadAllText(file));
		File.WriteAllText(file, "{ damaged");
		// A damaged file loads as defaults, including a blank signature.
		Assert.Equal("", Settings.Load().Signature);
	}

	[Fact]
	public void LocalStoreKeepsMessagesAndFlags()
	{
		Fresh();
		const string inbox = LocalStore.Inbox;
		string a = LocalStore.Save(inbox, Mail("One"), MessageFlags.None);
		string b = LocalStore.Save(inbox, Mail("Two"), MessageFlags.Seen | MessageFlags.Flagged);
		// Only the message saved without Seen counts as unread.
		Assert.Equal((2, 1, "One"), (LocalStore.Count(inbox), LocalStore.Unread(inbox), LocalStore.Load(inbox, a).Subject));
		Assert.Equal(MessageFlags.Seen | MessageFlags.Flagged, LocalStore.List(inbox).Single(i => i.File == b).Flags);

		// Move returns the file's name in the target folder, which is the same name when nothing
		// clashes.
		Assert.Equal(a, LocalStore.Move(inbox, a, "Work"));
		Assert.Equal((1, 0, 1), (LocalStore.Count(inbox), LocalStore.Unread(inbox), LocalStore.Unread("Work")));
		// Copy gives a new file name and leaves the original in Work.
		string copy = LocalStore.Copy("Work", a, inbox);
		Assert.NotEqual(a, copy);
		Assert.Equal((2, 1), (LocalStore.Count(inbox), LocalStore.Unread(inbox)));
		// A file with no flags counts as read; a clashing name on a move gets a new one.
		File.Copy(Path.Combine(LocalStore.DirOf("Work"), a), Path.Combine(LocalStore.DirOf(inbox), a));
		Assert.Equal(MessageFlags.Seen, LocalStore.List(inbox).Single(i => i.File == a).Flags);
		string moved = LocalStore.Move("Work", a, inbox);
		Assert.NotEqual(a, moved);
		// The Inbox now holds b, copy, the plain-copied a and moved, which makes 4; copy and moved
		// are unread, which makes 2; Work is empty.
		Assert.Equal((4, 2, 0), (LocalStore.Count(inbox), LocalStore.Unread(inbox), LocalStore.Count("Work")));
		LocalStore.Delete(inbox, moved);
		// Deleting the unread moved message brings the counts to 3 and 1.
		Assert.Equal((3, 1), (LocalStore.Count(inbox), LocalStore.Unread(inbox)));
		// Folders lists the built-in folders first, then the user's folders.
		Assert.Equal(LocalStore.BuiltIn.Append("Work"), LocalStore.Folders());
	}

	[Fact]
	public void ContactsExportThenImport()
	{
		string dir = Fresh();
		// Contacts.All is a shared static list, so it is cleared before the test fills it.
		Contacts.All.Clear();
		Contacts.All.AddRange([
			new Contact { Email = "bo@example.com", Phone = "0100" },
			new Contact { Name = "Smith, Jane", Email = "jane@example.com", Phone = "+1 555 0100", Notes = "Says \"hi\", often" },
			new Contact { Name = "Team", Members = { "jane@example.com" } }]);
		// The group is left out of the comparison; only people round-trip.
		var people = Contacts.All.Where(c => !c.IsGroup).Select(c => (c.Name, c.Email, c.Phone, c.Notes)).ToList();
		string csv = Path.Combine(dir, "c.csv"), vcf = Path.Combine(dir, "c.vcf");
		Contacts.Export(csv, vcard: false);
		Contacts.Export(vcf, vcard: true);
		Contacts.All.Clear();
		// Importing the same CSV a second time adds nothing, because duplicates are skipped.
		Assert.Equal((2, 0), (Contacts.Import(csv), Contacts.Import(csv)));
		// Quotes and commas inside the name and notes survive the CSV round trip.
		Assert.Equal(people, Contacts.All.Select(c => (c.Name, c.Email, c.Phone, c.Notes)));
		Contacts.All.Clear();
		Assert.Equal(2, Contacts.Import(vcf));
		// The contact with no name comes back with an empty name, hence the leading space.
		Assert.Equal(new[] { " bo@example.com 0100", "Smith, Jane jane@example.com +1 555 0100" }, Contacts.All.Select(c => $"{c.Name} {c.Email} {c.Phone}"));
		// Without a header the cell with an @ is the address, the first other cell the name.
		File.WriteAllText(csv, "Cy Young,cy@example.com\r\n");
		Assert.Equal(1, Contacts.Import(csv));
		Assert.Equal("Cy Young", Contacts.All.Single(c => c.Email == "cy@example.com").Name);
	}

	[Fact]
	public void BackupAndRestore()
	{
		// The data folder is a "Data" subfolder, so the zip and other files can sit beside it
		// rather than inside it.
		string data = Fresh("Data"), root = Path.GetDirectoryName(data)!;
		var s = Settings.Load(); s.Signature = "before"; s.Save();
		string mail = LocalStore.Save(LocalStore.Inbox, Mail("Kept"), MessageFlags.Seen);
		// The token cache and the .tmp file must both be left out of the backup.
		File.WriteAllText(Path.Combine(data, "msal-cache.bin"), "token");
		File.WriteAllText(Path.Combine(data, "half.tmp"), "");
		string zip = Path.Combine(root, "backup.zip");
		int count = Backup.Create(zip);
		List<string> names;
		using (var z = ZipFile.OpenRead(zip)) names = z.Entries.Select(e => e.FullName).ToList();
		// The count leaves out one entry, the "TalkMail backup.txt" marker.
		Assert.Equal(names.Count - 1, count);
		Assert.Contains("settings.json", names);
		Assert.Contains("TalkMail backup.txt", names);
		Assert.Contains("Local Folders/Inbox/" + mail, names);
		Assert.DoesNotContain("msal-cache.bin", names);
		Assert.DoesNotContain("half.tmp", names);

		s.Signature = "after"; s.Save();
		// PrepareRestore leaves the live data untouched; FinishPendingRestore swaps the backup in
		// and returns the folder holding the data it replaced.
		Backup.PrepareRestore(zip);
		Assert.Equal("after", Settings.Load().Signature);
		string retired = Backup.FinishPendingRestore();
		Assert.Equal(("before", "Kept"), (Settings.Load().Signature, LocalStore.Load(LocalStore.Inbox, mail).Subject));
		Assert.Contains("\"after\"", File.ReadAllText(Path.Combine(retired, "settings.json")));
		Assert.False(File.Exists(Path.Combine(data, "TalkMail backup.txt")));
		// A second finish finds nothing pending and returns null.
		Assert.Null(Backup.FinishPendingRestore());

		File.WriteAllText(Path.Combine(root, "x.txt"), "");
		using (var z = ZipFile.Open(Path.Combine(root, "other.zip"), ZipArchiveMode.Create)) z.CreateEntryFromFile(Path.Combine(root, "x.txt"), "x.txt");
		// A zip without the marker is refused with InvalidDataException.
		Assert.Throws<InvalidDataException>(() => Backup.PrepareRestore(Path.Combine(root, "other.zip")));
	}

	[Fact]
	public void IdentitiesKeepSeparateData()
	{
		string dir = Fresh();
		// Creating "Work" twice gives one entry. The main identity "" comes first, and "alpha"
		// sorts before "Work", which is not ordinal order.
		Identities.Create("Work"); Identities.Create("alpha"); Identities.Create("Work");
		Assert.Equal(new[] { "", "alpha", "Work" }, Identities.All());
		// s stays in memory, and each Save writes to whichever Settings.Dir is current at that
		// moment, so the later s.Save writes into Work's folder.
		var s = Settings.Load(); s.Signature = "main"; s.Save();
		Settings.Identity = "Work";
		Assert.Equal(Path.Combine(dir, "Identities", "Work"), Settings.Dir);
		Assert.Equal("", Settings.Load().Signature);
		s.Signature = "work"; s.Save();
		Settings.Identity = "";
		Assert.Equal("main", Settings.Load().Signature);

		Identities.SetCurrent("Work");
		Assert.Equal("Work", Identities.Current());
		// Renaming the current identity carries the current pointer to the new name.
		Identities.Rename("Work", "Job");
		Assert.Equal("Job", Identities.Current());
		Settings.Identity = "Job";
		Assert.Equal("work", Settings.Load().Signature);
		Settings.Identity = "";
		Identities.SetCurrent("Job");
		// Removing the current identity puts Current back to the main one. Removing "" does not
		// take the main identity out of the list.
		Identities.Remove("Job");
		Identities.Remove("");
		Assert.Equal("", Identities.Current());
		Assert.Equal(new[] { "", "alpha" }, Identities.All());
		Identities.AskAtStart = true;
		Assert.True(Identities.AskAtStart);
		Identities.AskAtStart = false;
		Assert.False(Identities.AskAtStart);
	}
}

using System.Reflection;
using TalkMail;

namespace TalkMail.Tests;

/// <summary>J10 (contacts) and J11 (calendar), run from MainForm's own menu items and methods.</summary>
[Collection("data")]
public class Jobs11Tests
{
	// The address book and the calendar are read once a process; each test has its own data folder.
	// Each test closes its window (Close, not only Dispose, lets go of its mail connections: the server allows ten a user).
	private static MainForm Start(Action<Settings>? setUp = null)
	{
		foreach (var t in new[] { typeof(Contacts), typeof(Calendar) })
			t.GetField("_all", BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, null);
		return MainFormTests.Start(setUp);
	}

	private static ToolStripMenuItem Menu(Form form, params string[] path) => MainFormTests.Menu(form, path);

	/// <summary>Runs <paramref name="act"/> on the first shown form of type T, once it is up.</summary>
	private static void WhenShown<T>(Action<T> act) where T : Form => MainFormTests.WhenShown(f => f is T, f => act((T)f));

	[Fact]
	public void AddressBookAddsFindsEditsAndWritesToAContact()
	{
		// contacts.json was cut short (a save that never finished): the book starts empty, and adding to it leaves the file as it is.
		const string halfWritten = "[{\"Name\": \"Bob Builder\", \"Email\": \"bob@";
		var form = Start(_ => File.WriteAllText(Path.Combine(Settings.Dir, "contacts.json"), halfWritten));
		WhenShown<ContactsDialog>(book =>
		{
			WhenShown<NewContactDialog>(d =>
			{
				var boxes = MainFormTests.AllControls(d).OfType<TextBox>().ToList();
				(boxes[0].Text, boxes[1].Text, boxes[2].Text, boxes[3].Text) = ("Bob Builder", "bob@localhost", "555-0100", "Met at the fair");
				MainFormTests.ButtonOf(d, "Add contact").PerformClick();
			});
			MainFormTests.ButtonOf(book, "New contact...").PerformClick();
			MainFormTests.ButtonOf(book, "Write a message").PerformClick();
		});
		Menu(form, "Tools", "Address Book...").PerformClick();

		var c = Contacts.All.Single();
		Assert.Equal(("Bob Builder", "bob@localhost", "555-0100", "Met at the fair"), (c.Name, c.Email, c.Phone, c.Notes));
		Assert.Equal(halfWritten, File.ReadAllText(Path.Combine(Settings.Dir, "contacts.json")));
		MainFormTests.Pump(() => Application.OpenForms.OfType<ComposeForm>().Any());
		using var compose = Application.OpenForms.OfType<ComposeForm>().Single();
		Assert.Contains("bob@localhost", MainFormTests.Field<TextBox>(compose, "_to").Text);

		// Edit › Find › People opens the book on its Find box: what is typed there narrows the list.
		WhenShown<ContactsDialog>(book =>
		{
			MainFormTests.Field<TextBox>(book, "_find").Text = "nobody";
			Assert.Equal("(nobody matches)", MainFormTests.Field<ListBox>(book, "_list").Items[0]);
			MainFormTests.Field<TextBox>(book, "_find").Text = "build";
			Assert.Same(c, MainFormTests.Field<ListBox>(book, "_list").Items[0]);
			book.Close();
		});
		Menu(form, "Edit", "Find", "People...").PerformClick();
		form.Close();
	}

	[Fact]
	public void AddressBookExportsAndImportsBackEveryField()
	{
		var form = Start();
		Contacts.All.Add(new Contact { Name = "Builder, Bob", Email = "bob@localhost", Phone = "555-0100", Notes = "Says \"hi\"" });
		Contacts.All.Add(new Contact { Name = "Team", Members = { "bob@localhost" } });
		string file = Path.Combine(Settings.Dir, "book.csv");
		Contacts.Export(file, vcard: false);
		Contacts.All.Clear();
		Assert.Equal(1, Contacts.Import(file));
		var c = Contacts.All.Single();
		Assert.Equal(("Builder, Bob", "bob@localhost", "555-0100", "Says \"hi\""), (c.Name, c.Email, c.Phone, c.Notes));
		Assert.Equal(0, Contacts.Import(file));   // an address already in the book is not added twice
		form.Close();
	}

	[Fact]
	public void GroupPropertiesCheckOnlyTheGroupsOwnContactsAndKeepOtherAddressesWhole()
	{
		var form = Start();
		Contacts.All.Add(new Contact { Name = "Jo", Email = "jo@localhost" });
		var team = new Contact { Name = "Team", Members = { "bobjo@localhost", "\"Smith, John\" <john@localhost>" } };
		Contacts.All.Add(team);
		WhenShown<ContactsDialog>(book =>
		{
			WhenShown<GroupMembersDialog>(d => MainFormTests.ButtonOf(d, "OK").PerformClick());
			MainFormTests.Field<TextBox>(book, "_find").Text = "Team";
			MainFormTests.ButtonOf(book, "Properties...").PerformClick();
			book.Close();
		});
		Menu(form, "Tools", "Address Book...").PerformClick();
		Assert.Equal(new[] { "bobjo@localhost", "\"Smith, John\" <john@localhost>" }, team.Members);
		form.Close();
	}

	[Fact]
	public void RemindersComeDueAndAreSnoozedOrDismissed()
	{
		var form = Start();
		var dentist = new Appointment { Title = "Dentist", Start = DateTime.Now.AddMinutes(10), End = DateTime.Now.AddMinutes(40), ReminderMinutes = 15 };
		var call = new Appointment { Title = "Call", Start = DateTime.Now.AddMinutes(20), End = DateTime.Now.AddMinutes(30), ReminderMinutes = 30 };
		Calendar.Save(dentist);
		Calendar.Save(call);
		MainFormTests.Pump(() => Application.OpenForms.OfType<ReminderForm>().Any(f => f.Visible), 30);
		var reminders = Application.OpenForms.OfType<ReminderForm>().Single();
		var list = MainFormTests.Field<ListBox>(reminders, "_list");
		MainFormTests.Pump(() => list.Items.Count == 2);

		list.SelectedIndex = list.Items.Cast<string>().ToList().FindIndex(l => l.StartsWith("Dentist"));
		MainFormTests.ButtonOf(reminders, "Snooze").PerformClick();
		Assert.True(Calendar.Find(dentist.Uid)!.SnoozeUntil > DateTime.Now);
		Assert.StartsWith("Call", list.Items.Cast<string>().Single());
		list.SelectedIndex = 0;
		MainFormTests.ButtonOf(reminders, "Dismiss").PerformClick();
		Assert.False(reminders.Visible);
		Assert.Empty(Calendar.DueReminders(DateTime.Now));
		Assert.Equal(new[] { "Dentist" }, Calendar.DueReminders(DateTime.Now.AddMinutes(6)).Select(o => o.Item.Title));
		form.Close();
	}
}

/*
 * Drives MainForm's private async commands by reflection against local mail users alice, bob and
 * carol, answering each modal dialog from a timer. Answer must queue its steps before Run, because
 * the command opens its dialogs modally while Run pumps messages until the task completes. Start
 * waits for the folder tree, and Search and Off check server state over separate connections.
 */
using System.Reflection;
using MailKit;
using MailKit.Search;
using MimeKit;
using TalkMail;

namespace TalkMail.Tests;

/// <summary>J8 folders and J9 rules, run through MainForm's own commands, its dialogs answered as a user would.</summary>
[Collection("data")]
public class Jobs10Tests
{
	/// <summary>Answers the next modal windows in turn, each with one of the steps.</summary>
	static void Answer(params Action<Form>[] steps)
	{
		// Steps are used strictly in order, one per new modal form.
		var queue = new Queue<Action<Form>>(steps);
		// A form already answered is remembered, so a later tick skips it even while it is still
		// closing.
		var done = new HashSet<Form>();
		var timer = new System.Windows.Forms.Timer { Interval = 150 };
		timer.Tick += (_, _) =>
		{
			// LastOrDefault takes the most recently opened modal form that is visible.
			var f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal && x.Visible && !done.Contains(x));
			if (f == null) return;
			done.Add(f);
			queue.Dequeue()(f);
			// The timer is disposed once the last step has run.
			if (queue.Count == 0) timer.Dispose();
		};
		timer.Start();
	}


	/// <summary>Types into the dialog's first text box (or picks the list entry holding the text) and presses OK.</summary>
	static Action<Form> Say(string text) => f =>
	{
		// A list box takes priority: its entry containing the text is selected, and a text box is
		// used only when the form has no list.
		if (MainFormTests.AllControls(f).OfType<ListBox>().FirstOrDefault() is { } list)
			list.SelectedIndex = list.Items.Cast<object>().ToList().FindIndex(i => i.ToString()!.Contains(text));
		else MainFormTests.AllControls(f).OfType<TextBox>().First().Text = text;
		f.DialogResult = DialogResult.OK;
	};

	static readonly Action<Form> Yes = f => f.DialogResult = DialogResult.Yes;

	static void Run(MainForm form, string method, params object[] args)
	{
		// The command is looked up by name among non-public instance methods, and its result must
		// be a Task.
		var task = (Task)typeof(MainForm).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, args)!;
		MainFormTests.Pump(() => task.IsCompleted, 30);
		// GetResult rethrows the command's own exception rather than wrapping it in an
		// AggregateException.
		task.GetAwaiter().GetResult();
	}

	/// <summary>
	/// The search is depth-first with each parent before its children, and it takes the first node
	/// whose text contains the given text.
	/// </summary>
	static TreeNode Node(MainForm form, string text) => All(MainFormTests.Field<TreeView>(form, "_tree").Nodes.Cast<TreeNode>())
		.First(n => n.Text.Contains(text));
	static IEnumerable<TreeNode> All(IEnumerable<TreeNode> nodes) => nodes.SelectMany(n => All(n.Nodes.Cast<TreeNode>()).Prepend(n));
	static void Select(MainForm form, string text) => MainFormTests.Field<TreeView>(form, "_tree").SelectedNode = Node(form, text);

	[Fact]
	public void FoldersAreMadeRenamedCopiedMovedAndDeleted()
	{
		using var form = Start();
		string a = "A" + Guid.NewGuid().ToString("N")[..8], b = "B" + Guid.NewGuid().ToString("N")[..8];
		// Local Folders: two folders, a message in the first; the first copied into the second, renamed, then deleted.
		Answer(Say(a), Say("Local Folders (the top)"), Say(b), Say("Local Folders (the top)"));
		Run(form, "NewFolderAsync", form);
		Run(form, "NewFolderAsync", form);
		// The message is saved directly into the store, not through the form.
		LocalStore.Save(a, new MimeMessage { Subject = "kept" }, MessageFlags.None);
		Select(form, a);
		Answer(Say(b));
		// true copies: afterwards b holds a copy of a, and a itself is still there to be selected.
		Run(form, "MoveOrCopyFolderAsync", true);
		Assert.Equal(1, LocalStore.Count(Path.Combine(b, a)));
		Select(form, a);
		Answer(Say(a + "x"));
		Run(form, "RenameFolderAsync");
		Select(form, a + "x");
		Answer(Yes);
		Run(form, "DeleteFolderAsync");
		Assert.False(Directory.Exists(LocalStore.DirOf(a + "x")));
		// The deleted folder's message ends up in Deleted Items.
		Assert.Contains(LocalStore.List("Deleted Items"), i => LocalStore.Load("Deleted Items", i.File).Subject == "kept");
		// TalkMail's own folders are refused.
		Select(form, "Inbox");
		// Whatever dialog renaming Inbox opens is answered with plain OK, and the Inbox folder
		// must still exist afterwards.
		Answer(f => f.DialogResult = DialogResult.OK);
		Run(form, "RenameFolderAsync");
		Assert.True(Directory.Exists(LocalStore.DirOf("Inbox")));
		// On the server: made at the top of the account, moved into another, deleted.
		string c = "C" + Guid.NewGuid().ToString("N")[..8], d = "D" + Guid.NewGuid().ToString("N")[..8];
		Answer(Say(c), Say("alice (the top)"), Say(d), Say("alice (the top)"));
		Run(form, "NewFolderAsync", form);
		Run(form, "NewFolderAsync", form);
		Select(form, c);
		Answer(Say(d));
		// false moves c into d; Node still finds c, because the search goes into child nodes.
		Run(form, "MoveOrCopyFolderAsync", false);
		Select(form, d);
		// The first delete, of d while it holds c, is answered with OK rather than Yes; c and then
		// d are deleted with Yes after it.
		Answer(f => f.DialogResult = DialogResult.OK);
		Run(form, "DeleteFolderAsync");
		Select(form, c);
		Answer(Yes);
		Run(form, "DeleteFolderAsync");
		Select(form, d);
		Answer(Yes);
		Run(form, "DeleteFolderAsync");
		Assert.DoesNotContain(All(MainFormTests.Field<TreeView>(form, "_tree").Nodes.Cast<TreeNode>()), n => n.Text.Contains(c) || n.Text.Contains(d));
	}

	/// <summary>Fills Find Message's boxes (From, To, Subject, Message), looks everywhere and presses Find Now.</summary>
	static Action<Form> Find(params string[] boxes) => f =>
	{
		// The text boxes are filled in control order, and only as many as the values given.
		var texts = MainFormTests.AllControls(f).OfType<TextBox>().ToList();
		for (int i = 0; i < boxes.Length; i++) texts[i].Text = boxes[i];
		// Index 0 of the first combo box is the choice to look everywhere.
		MainFormTests.AllControls(f).OfType<ComboBox>().First().SelectedIndex = 0;
		MainFormTests.AllControls(f).OfType<Button>().First(x => x.Text == "F&ind Now").PerformClick();
	};

	static string Selected(MainForm form) => MainFormTests.Field<ListView>(form, "_list").Items.Cast<ListViewItem>().SingleOrDefault(i => i.Selected)?.Text ?? "";

	[Fact]
	public void FindMessageFindsBySenderSubjectAndTextAcrossFoldersAndOpensIt()
	{
		string subject = "Find " + Guid.NewGuid().ToString("N"), word = "w" + Guid.NewGuid().ToString("N");
		using (var bob = new MailConnection(MailServerTests.LocalAccount("bob"), new Settings()))
			bob.SendAsync(new MimeMessage(new[] { MailboxAddress.Parse("bob@localhost") }, new[] { MailboxAddress.Parse("alice@localhost") },
				"Server " + subject, new TextPart("plain") { Text = "Hello" })).Wait();
		using var form = Start();
		LocalStore.Save("Drafts", new MimeMessage(new[] { MailboxAddress.Parse("carol@localhost") }, new[] { MailboxAddress.Parse("alice@localhost") },
			"Local " + subject, new TextPart("plain") { Text = "It says " + word }), MessageFlags.None);
		// Each Find is followed by a Say that picks the result containing the subject from the
		// list, which opens it.
		Answer(Find("bob@localhost", "", subject), Say("Server " + subject));
		Run(form, "FindMessageAsync");
		Assert.Contains("Server " + subject, Selected(form));
		Answer(Find("", "", "", word), Say("Local " + subject));
		Run(form, "FindMessageAsync");
		Assert.Contains("Local " + subject, Selected(form));
	}

	/// <summary>In Message Rules, makes a rule with New, filled in the RuleEditor by <paramref name="fill"/>, then OK.</summary>
	static Action<Form> NewRules(params Action<RuleEditor>[] fills) => f => f.BeginInvoke(() =>
	{
		foreach (var fill in fills)
		{
			Answer(e => { fill((RuleEditor)e); MainFormTests.AllControls(e).OfType<Button>().First(b => b.Text == "OK").PerformClick(); });
			MainFormTests.AllControls(f).OfType<Button>().First(b => b.Text == "&New...").PerformClick();
		}
		f.DialogResult = DialogResult.OK;
	});

	// Each field is one the user can reach in the shown editor.
	static void Set<T>(RuleEditor e, string field, Action<T> set) where T : Control
	{
		var control = MainFormTests.Field<T>(e, field);
		// A hidden field fails the test, so every value is set where a user could set it.
		Assert.True(control.Visible, field);
		set(control);
	}
	/// <summary>
	/// Matches the entry by how it ends, e.g. "Local Folders: Drafts".
	/// </summary>
	static Action<ComboBox> Choose(string text) => c => c.SelectedIndex = c.Items.Cast<object>().ToList().FindIndex(i => i.ToString()!.EndsWith(text));

	/// <summary>Runs server work off the window's thread, pumping its messages meanwhile.</summary>
	static T Off<T>(Func<Task<T>> work)
	{
		// Running the work on the thread pool keeps its continuations off the window's thread, so
		// Result is read only after the task has completed.
		var task = Task.Run(work);
		MainFormTests.Pump(() => task.IsCompleted, 30);
		return task.Result;
	}

	static List<IMessageSummary> Search(string user, string folder, string subject)
	{
		using var conn = new MailConnection(MailServerTests.LocalAccount(user), new Settings());
		return Off(() => conn.RunAsync(async imap =>
		{
			var f = await imap.GetFolderAsync(folder);
			await f.OpenAsync(FolderAccess.ReadOnly);
			// Only flags are fetched, for the messages whose subject contains the text.
			return (await f.FetchAsync(await f.SearchAsync(SearchQuery.SubjectContains(subject)), MessageSummaryItems.Flags)).ToList();
		}));
	}

	[Fact]
	public void RulesMadeInTheEditorActOnTheNextSendAndReceive()
	{
		string s = Guid.NewGuid().ToString("N");
		using var form = Start();
		Answer(NewRules(
			e => { Set<TextBox>(e, "_subject", t => t.Text = "Mark " + s); Set<CheckBox>(e, "_read", c => c.Checked = true); Set<CheckBox>(e, "_flag", c => c.Checked = true);
				Set<ComboBox>(e, "_copy", Choose("Local Folders: Drafts")); Set<TextBox>(e, "_forward", t => t.Text = "bob@localhost"); },
			e => { Set<TextBox>(e, "_subject", t => t.Text = "Delete " + s); Set<CheckBox>(e, "_delete", c => c.Checked = true); },
			e => { Set<TextBox>(e, "_subject", t => t.Text = "Move " + s); Set<ComboBox>(e, "_move", Choose("Local Folders: Sent Items")); }));
		// The null is wrapped in an array, so reflection passes one null argument rather than
		// receiving a null argument list.
		Run(form, "MessageRulesAsync", new object?[] { null });
		Assert.Equal(3, MainFormTests.Field<Settings>(form, "_settings").Rules.Count);
		// One Send and Receive runs before the mail is sent and another after it.
		Run(form, "CheckMailAsync", true, true, true, null!);
		using (var bob = new MailConnection(MailServerTests.LocalAccount("bob"), new Settings()))
			foreach (var what in new[] { "Mark ", "Delete ", "Move " })
				Off(async () => { await bob.SendAsync(new MimeMessage(new[] { MailboxAddress.Parse("bob@localhost") }, new[] { MailboxAddress.Parse("alice@localhost") },
					what + s, new TextPart("plain") { Text = "Hello" })); return 0; });
		Run(form, "CheckMailAsync", true, true, true, null!);
		var marked = Assert.Single(Search("alice", "INBOX", "Mark " + s));
		// Masking ignores any other flags the server sets.
		Assert.Equal(MessageFlags.Seen | MessageFlags.Flagged, marked.Flags & (MessageFlags.Seen | MessageFlags.Flagged));
		Assert.Contains(LocalStore.List("Drafts"), i => LocalStore.Load("Drafts", i.File).Subject == "Mark " + s);
		// The forwarded copy reaches bob with "Fw: " in front of the subject.
		Assert.Single(Search("bob", "INBOX", "Fw: Mark " + s));
		Assert.Empty(Search("alice", "INBOX", "Delete " + s));
		Assert.Single(Search("alice", "Trash", "Delete " + s));
		Assert.Empty(Search("alice", "INBOX", "Move " + s));
		Assert.Contains(LocalStore.List("Sent Items"), i => LocalStore.Load("Sent Items", i.File).Subject == "Move " + s);
	}

	[Fact]
	public void MailARuleFilesInAnotherFolderIsShownInAToastThatOpensTheFolder()
	{
		string s = Guid.NewGuid().ToString("N");
		// A local target is written as "local:" plus the folder name; a server folder uses "imap:"
		// with the account id and folder, as in the rule doctor test.
		using var form = Start(x => x.Rules.Add(new MailRule { SubjectContains = "Filed " + s, MoveTo = "local:Sent Items" }));
		Run(form, "CheckMailAsync", true, true, true, null!);
		using (var bob = new MailConnection(MailServerTests.LocalAccount("bob"), new Settings()))
			Off(async () => { await bob.SendAsync(Mail("bob@localhost", "Filed " + s)); return 0; });
		Run(form, "CheckMailAsync", true, true, true, null!);
		Form? toast = null;
		// Waits for the Notification window whose text names the folder the rule filed into.
		MainFormTests.Pump(() => (toast = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Notification"
			&& MainFormTests.AllControls(f).Any(c => c.Text == "New mail in Sent Items"))) != null);
		// The protected OnClick is called by reflection to act as a click on the toast.
		typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(toast, new object[] { EventArgs.Empty });
		MainFormTests.Pump(() => MainFormTests.Field<TreeView>(form, "_tree").SelectedNode == Node(form, "Sent Items"));
	}

	static MimeMessage Mail(string from, string subject) =>
		new(new[] { MailboxAddress.Parse(from) }, new[] { MailboxAddress.Parse("alice@localhost") }, subject, new TextPart("plain") { Text = "Hello" });

	[Fact]
	public void BlockedSendersAndRulesAppliedToTheOpenFolderNow()
	{
		string s = Guid.NewGuid().ToString("N");
		using var form = Start();
		Run(form, "CheckMailAsync", true, true, true, null!);
		// Block Sender on a message in Drafts, then Apply Now a new rule to Drafts.
		LocalStore.Save("Drafts", Mail("carol@localhost", "Apply " + s), MessageFlags.None);
		Select(form, "Drafts");
		Run(form, "OpenSelectedFolderAsync");
		var item = MainFormTests.Field<ListView>(form, "_list").Items.Cast<ListViewItem>().First(i => i.Text.Contains(s));
		item.Selected = item.Focused = true;
		// The Block Sender prompt is answered No, and the address is still added to
		// BlockedSenders.
		Answer(f => f.DialogResult = DialogResult.No);
		Run(form, "BlockSenderAsync");
		Assert.Contains("carol@localhost", MainFormTests.Field<Settings>(form, "_settings").BlockedSenders);
		Answer(f => f.BeginInvoke(() =>
		{
			Answer(e => { Set<TextBox>((RuleEditor)e, "_subject", t => t.Text = "Apply " + s); Set<ComboBox>((RuleEditor)e, "_move", Choose("Local Folders: Sent Items"));
				MainFormTests.AllControls(e).OfType<Button>().First(b => b.Text == "OK").PerformClick(); });
			MainFormTests.AllControls(f).OfType<Button>().First(b => b.Text == "&New...").PerformClick();
			// Apply Now runs the rules on the open Drafts folder at once, without a Send and
			// Receive.
			MainFormTests.AllControls(f).OfType<Button>().First(b => b.Text.StartsWith("&Apply Now")).PerformClick();
		}));
		Run(form, "MessageRulesAsync", new object?[] { null });
		Assert.Contains(LocalStore.List("Sent Items"), i => LocalStore.Load("Sent Items", i.File).Subject == "Apply " + s);
		Assert.DoesNotContain(LocalStore.List("Drafts"), i => LocalStore.Load("Drafts", i.File).Subject == "Apply " + s);
		// The blocked sender's next mail goes to Trash on the next Send and Receive.
		using (var carol = new MailConnection(MailServerTests.LocalAccount("carol"), new Settings()))
			Off(async () => { await carol.SendAsync(Mail("carol@localhost", "Blocked " + s)); return 0; });
		Run(form, "CheckMailAsync", true, true, true, null!);
		Assert.Empty(Search("alice", "INBOX", "Blocked " + s));
		Assert.Single(Search("alice", "Trash", "Blocked " + s));
	}

	[Fact]
	public void RuleDoctorFindsARuleThatCantWorkAndMisfiledMailAndFixesThem()
	{
		string s = Guid.NewGuid().ToString("N"), folder = "Doc" + s[..8];
		using (var conn = new MailConnection(MailServerTests.LocalAccount("alice"), new Settings()))
			conn.RunAsync(async imap => await (await imap.GetFolder(imap.PersonalNamespaces[0]).CreateAsync(folder, true)).AppendAsync(Mail("carol@localhost", "Misfiled " + s))).Wait();
		using var form = Start(settings => settings.Rules.AddRange(new[]
		{
			new MailRule { Name = "Everything", SubjectContains = "re", Delete = true },
			new MailRule { Name = "Doc", FromContains = "nobody" + s, MoveTo = "imap:" + settings.Accounts[0].Id + ":" + folder },
		}));
		MainFormTests.Pump(() => All(MainFormTests.Field<TreeView>(form, "_tree").Nodes.Cast<TreeNode>()).Any(n => n.Text.Contains(folder)));
		var found = new List<string>();
		Answer(f => { found.AddRange(MainFormTests.AllControls(f).OfType<CheckedListBox>().Single().Items.Cast<string>()); MainFormTests.AllControls(f).OfType<Button>().First(b => b.Text == "&Fix the Checked Ones").PerformClick(); });
		// The one misfiled message is moved back to the Inbox, leaving the rule's folder empty.
		Run(form, "CheckRules", false);
		Assert.Contains(found, p => p.Contains("\"Everything\""));
		Assert.Contains(found, p => p.Contains("1 message") && p.Contains("\"Doc\""));
		Assert.False(MainFormTests.Field<Settings>(form, "_settings").Rules[0].Enabled);
		Assert.Single(Search("alice", "INBOX", "Misfiled " + s));
		Assert.Empty(Search("alice", folder, "Misfiled " + s));
		using var c = new MailConnection(MailServerTests.LocalAccount("alice"), new Settings());
		// The folder this test made on the server is removed at the end.
		Off(() => c.RunAsync(async imap => { await (await imap.GetFolderAsync(folder)).DeleteAsync(); return 0; }));
	}

	/// <summary>Answers Mono's file or folder dialog: the path is chosen and OK pressed.</summary>
	static Action<Form> ChoosePath(string path) => f =>
	{
		// Base types are walked up until one declares a private "owner" field, which holds the
		// dialog component that opened the form.
		var t = f.GetType();
		while (t.GetField("owner", BindingFlags.Instance | BindingFlags.NonPublic) == null) t = t.BaseType!;
		var dialog = t.GetField("owner", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(f);
		if (dialog is FolderBrowserDialog folder) { folder.SelectedPath = path; f.DialogResult = DialogResult.OK; return; }
		// File dialogs are answered through private FileDialog fields: the path goes in the name
		// box and the open or save button is pressed.
		object Of(string name) => typeof(FileDialog).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(dialog)!;
		((ComboBox)Of("fileNameComboBox")).Text = path;
		((Button)Of("openSaveButton")).PerformClick();
	};

	[Fact]
	public void MessagesAreExportedToFilesAndImportedBack()
	{
		string s = Guid.NewGuid().ToString("N"), dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), s)).FullName;
		using var form = Start();
		LocalStore.Save("Drafts", Mail("carol@localhost", "Export " + s), MessageFlags.None);
		Select(form, "Drafts");
		Run(form, "OpenSelectedFolderAsync");
		// The path chooser comes first, then one more dialog answered with OK.
		Answer(ChoosePath(dir), f => f.DialogResult = DialogResult.OK);
		Run(form, "ExportMessagesAsync");
		var file = Assert.Single(Directory.GetFiles(dir), f => MimeMessage.Load(f).Subject == "Export " + s);
		Select(form, "Sent Items");
		Run(form, "OpenSelectedFolderAsync");
		Answer(ChoosePath(file), f => f.DialogResult = DialogResult.OK);
		Run(form, "ImportMessagesAsync");
		Assert.Contains(LocalStore.List("Sent Items"), i => LocalStore.Load("Sent Items", i.File).Subject == "Export " + s);
	}

	static MainForm Start(Action<Settings>? setUp = null)
	{
		var form = MainFormTests.Start(setUp);
		// Disposing the window doesn't close it, so its connections are let go here, within the server's limit per user.
		form.Disposed += (_, _) => MainFormTests.Field<List<MailConnection>>(form, "_connections").ForEach(c => c.Dispose());
		// Start returns only after the first top node's second child has child nodes of its own.
		MainFormTests.Pump(() => MainFormTests.Field<TreeView>(form, "_tree").Nodes[0].Nodes[1].Nodes.Count > 0);
		return form;
	}
}

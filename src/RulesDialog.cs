/*
 * Dialogs for editing mail rules, the blocked-senders list and single strings, each laid out
 * through FieldDialog's AddField, AddRow and AddButtons. RulesDialog works on clones of the given
 * rules and rebuilds its checked list from that backing list after every change, so list positions
 * and rule indexes stay aligned. It opens RuleEditor on a further clone of one rule and puts the
 * edited rule into the list only when the editor returns OK. BlockedSendersDialog asks for new
 * entries through InputDialog.Ask, which returns null on cancel.
 */
namespace TalkMail;

/// <summary>The mail rules editor: the list, with New, Modify, Copy, Remove, Apply Now and priority</summary>
public class RulesDialog : FieldDialog
{
	/// <summary>
	/// Backing list for the checked list; after each Fill, item i shows rule i, which the handlers
	/// rely on when they index by SelectedIndex or e.Index.
	/// </summary>
	private readonly List<MailRule> _rules;
	private readonly Func<string, string> _folderName;
	private readonly IReadOnlyList<(string code, string name)> _folders;
	private readonly IReadOnlyList<Account> _accounts;
	private readonly CheckedListBox _list = new() { Height = 240, CheckOnClick = false, HorizontalScrollbar = true };

	/// <summary>The rules, in order; OK saves them</summary>
	public List<MailRule> Rules => _rules;

	/// <summary>Rules to run against the open folder right now (Apply Now); null if the button wasn't used</summary>
	public List<MailRule>? ApplyNow { get; private set; }

	public RulesDialog(IEnumerable<MailRule> rules, IReadOnlyList<(string code, string name)> folders,
	                   IReadOnlyList<Account> accounts, MailRule? start = null)
		: base("Message Rules")
	{
		// Clones each rule, so edits, reordering and enabling here change separate instances that
		// the caller sees only through Rules.
		_rules = rules.Select(r => r.Clone()).ToList();
		_folders = folders;
		_accounts = accounts;
		// FirstOrDefault yields a default tuple with a null name when no folder has the code, so
		// the code itself is shown instead.
		_folderName = code => folders.FirstOrDefault(f => f.code == code).name ?? code;

		AddField("&Mail rules (space bar turns a rule on or off; rules run from top to bottom):", _list, width: 560);
		var add = AddRow(new Button { Text = "&New..." });
		add.Click += delegate { Edit(null); };
		var modify = AddRow(new Button { Text = "M&odify..." });
		// Modify does nothing when no rule is selected.
		modify.Click += delegate { if (_list.SelectedIndex >= 0) Edit(_rules[_list.SelectedIndex]); };
		var copy = AddRow(new Button { Text = "&Copy" });
		copy.Click += delegate { CopySelected(); };
		var remove = AddRow(new Button { Text = "&Remove" });
		remove.Click += delegate { RemoveSelected(); };
		var apply = AddRow(new Button { Text = "&Apply Now (to the open folder)" });
		apply.Click += delegate
		{
			// With no selection, every enabled rule is applied in list order; with a selection,
			// only that rule is applied, even if it is turned off. Setting DialogResult then
			// closes the dialog with OK.
			ApplyNow = _list.SelectedIndex < 0 ? _rules.Where(r => r.Enabled).ToList() : [_rules[_list.SelectedIndex]];
			DialogResult = DialogResult.OK;
		};
		var up = AddRow(new Button { Text = "Move &Up" });
		up.Click += delegate { MoveSelected(-1); };
		var down = AddRow(new Button { Text = "Move Do&wn" });
		down.Click += delegate { MoveSelected(1); };
		AddButtons("OK", true);

		// ItemCheck fires before the check state changes, so the new state comes from NewValue
		// rather than the item.
		_list.ItemCheck += delegate (object? _, ItemCheckEventArgs e) { _rules[e.Index].Enabled = e.NewValue == CheckState.Checked; };
		_list.KeyDown += delegate (object? _, KeyEventArgs e)
		{
			// SuppressKeyPress stops the Delete key from also reaching the list.
			if (e.KeyCode == Keys.Delete) { e.SuppressKeyPress = true; RemoveSelected(); }
		};
		Fill(0);
		Shown += delegate
		{
			// Edit appends start as a new rule unless it equals a rule already in the list.
			if (start != null) Edit(start);
			else _list.Focus();
		};
	}

	/// <summary>
	/// The select index is clamped; for example, removing the last of three rules calls Fill(2),
	/// which selects index 1. An empty list selects nothing.
	/// </summary>
	private void Fill(int select)
	{
		_list.BeginUpdate();
		_list.Items.Clear();
		foreach (var rule in _rules) _list.Items.Add(rule.Describe(_folderName), rule.Enabled);
		_list.EndUpdate();
		if (_list.Items.Count > 0) _list.SelectedIndex = Math.Clamp(select, 0, _list.Items.Count - 1);
	}

	private void Edit(MailRule? rule)
	{
		// With four rules, a new rule starts out named "New Mail Rule #5".
		var model = rule ?? new MailRule { Name = $"New Mail Rule #{_rules.Count + 1}" };
		// The editor gets a clone, so Cancel leaves the model untouched; false means it does not
		// require a move folder.
		using var editor = new RuleEditor(model.Clone(), _folders, _accounts, false);
		if (editor.ShowDialog(this) != DialogResult.OK)
		{
			_list.Focus();
			return;
		}
		int at;
		// A rule that is not in the list is appended. An existing rule is replaced at its own
		// index, so the order is kept.
		if (rule == null || !_rules.Contains(rule)) { _rules.Add(editor.Rule); at = _rules.Count - 1; }
		else { at = _rules.IndexOf(rule); _rules[at] = editor.Rule; }
		Fill(at);
		_list.Focus();
	}

	private void CopySelected()
	{
		if (_list.SelectedIndex < 0) return;
		var copy = _rules[_list.SelectedIndex].Clone();
		copy.Name = "Copy of " + copy.Name;
		// The copy goes directly below the original; with index 2 selected, it is inserted at 3
		// and Fill(3) selects it.
		_rules.Insert(_list.SelectedIndex + 1, copy);
		Fill(_list.SelectedIndex + 1);
		_list.Focus();
	}

	private void RemoveSelected()
	{
		var at = _list.SelectedIndex;
		if (at < 0) return;
		// Button2 is the default, so pressing Enter answers No.
		if (MessageBox.Show(this, $"Remove the rule {_rules[at].Name}?", Text,
			MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
		_rules.RemoveAt(at);
		// Selects the rule that moved into the emptied slot, or the new last rule.
		Fill(at);
		_list.Focus();
	}

	private void MoveSelected(int step)
	{
		var at = _list.SelectedIndex;
		var to = at + step;
		// Ignores a move past either end; for example, Move Up at index 0 gives to = -1 and
		// returns.
		if (at < 0 || to < 0 || to >= _rules.Count) return;
		(_rules[at], _rules[to]) = (_rules[to], _rules[at]);
		Fill(to);
		_list.Focus();
		// Announces the move through the screen reader and interrupts any current speech.
		ScreenReader.Speak(this, step < 0 ? "Moved up." : "Moved down.", interrupt: true);
	}
}

/// <summary>Editing one rule: its name, whether it applies to every message, the conditions matched Any/All,
///  and what it does</summary>
public class RuleEditor : FieldDialog
{
	private readonly TextBox _name = new();
	private readonly CheckBox _all = new();
	private readonly ComboBox _matchAny = new();
	private readonly TextBox _from, _to, _cc, _subject, _body, _forward;
	private readonly ComboBox _account;
	private readonly NumericUpDown _larger;
	private readonly CheckBox _attach, _priority;
	private readonly ComboBox _move, _copy;
	private readonly CheckBox _delete, _read, _flag, _watch, _ignore, _stop, _server;
	/// <summary>
	/// Folder codes parallel to the move and copy combo items: index 0 is "" for the "(don't ...)"
	/// entry, and index i+1 is the code of folders[i].
	/// </summary>
	private readonly List<string> _codes;

	/// <summary>The rule being edited (valid after OK)</summary>
	public MailRule Rule { get; }

	/// <summary>
	/// When filing is true, OK is refused until a move folder is chosen.
	/// </summary>
	public RuleEditor(MailRule rule, IReadOnlyList<(string code, string name)> folders, IReadOnlyList<Account> accounts,
	                  bool filing)
		: base(rule.Name == "" ? "New Rule" : "Edit Rule: " + rule.Name)
	{
		Rule = rule;
		_codes = folders.Select(f => f.code).Prepend("").ToList(); // "" = don't move/copy

		AddField("Rule &name:", _name, width: 480);
		var conditionsBox = new GroupBox { Text = "Apply this rule" };
		AddField("", conditionsBox).Visible = false; // spacing only
		_all.Text = "&For all messages (rules conditions are ignored)";
		AddRow(_all);
		_from = new TextBox();
		_to = new TextBox();
		_cc = new TextBox();
		_subject = new TextBox();
		_body = new TextBox();
		_forward = new TextBox();
		_matchAny.DropDownStyle = ComboBoxStyle.DropDownList;
		_matchAny.Items.AddRange(["All of the following (AND)", "Any of the following (OR)"]);

		AddField("&Condition: the message matches", _matchAny);
		AddField("From &contains:", _from, width: 440);
		AddField("To c&ontains:", _to, width: 440);
		AddField("C&c contains:", _cc, width: 440);
		AddField("S&ubject contains:", _subject, width: 440);
		AddField("&Body contains:", _body, width: 440);
		_account = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
		_account.Items.Add("(any account)");
		foreach (var account in accounts) _account.Items.Add(account.DisplayName);
		AddField("Which &account:", _account);
		_larger = new NumericUpDown { Minimum = 0, Maximum = 1000000, ThousandsSeparator = true };
		AddField("Message is &larger than (KB):", _larger);
		_attach = new CheckBox { Text = "Message has an attac&hment" };
		AddField("", _attach);
		_priority = new CheckBox { Text = "Message is &high priority" };
		AddField("", _priority);

		var actionsBox = new GroupBox { Text = "Do the following" };
		AddField("", actionsBox).Visible = false; // spacing only
		_delete = new CheckBox { Text = "Move it to &Deleted Items" };
		AddRow(_delete);
		_read = new CheckBox { Text = "Mark it as &read" };
		AddRow(_read);
		_flag = new CheckBox { Text = "&Flag it for follow-up" };
		AddRow(_flag);
		_watch = new CheckBox { Text = "Mark it as high pri&ority" };
		AddRow(_watch);
		_ignore = new CheckBox { Text = "Mark the &conversation ignored" };
		AddRow(_ignore);
		_server = new CheckBox { Text = "Delete it from the e&mail server" };
		AddRow(_server);
		_stop = new CheckBox { Text = "Sto&p processing more rules" };
		AddRow(_stop);
		_move = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
		_copy = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
		_move.Items.AddRange(new[] { "(don't move)" }.Concat(folders.Select(f => f.name)).ToArray());
		_copy.Items.AddRange(new[] { "(don't copy)" }.Concat(folders.Select(f => f.name)).ToArray());
		AddField("Move it to:", _move);
		AddField("Copy it to:", _copy);
		AddField("&Forward a copy to:", _forward, width: 440);

		_name.Text = rule.Name;
		_all.Checked = rule.AllMessages;
		_matchAny.SelectedIndex = rule.MatchAny ? 1 : 0;
		_from.Text = rule.FromContains;
		_to.Text = rule.ToContains;
		_cc.Text = rule.CcContains;
		_subject.Text = rule.SubjectContains;
		_body.Text = rule.BodyContains;
		// Index 0 means any account; otherwise the index is the account's position plus one. An
		// unknown id gives IndexOf -1, plus one, which is 0.
		_account.SelectedIndex = rule.AccountId == "" ? 0 : accounts.Select(a => a.Id).ToList().IndexOf(rule.AccountId) + 1;
		// NumericUpDown throws if the value is outside 0 to 1000000.
		_larger.Value = rule.LargerThanKB;
		_attach.Checked = rule.HasAttachment;
		_priority.Checked = rule.HighPriority;
		// An unknown folder code gives -1, which Math.Max turns into 0, the "(don't move)" entry.
		_move.SelectedIndex = Math.Max(0, _codes.IndexOf(rule.MoveTo));
		_copy.SelectedIndex = Math.Max(0, _codes.IndexOf(rule.CopyTo));
		_delete.Checked = rule.Delete;
		_forward.Text = rule.ForwardTo;
		_read.Checked = rule.MarkRead;
		_flag.Checked = rule.Flag;
		_watch.Checked = rule.Watch;
		_ignore.Checked = rule.Ignore;
		_server.Checked = rule.DeleteFromServer;
		_stop.Checked = rule.StopProcessing;

		AddButtons();
		// Clearing AcceptButton means Enter in a text box doesn't submit; Enter submits only while
		// the OK button has focus.
		AcceptButton = null;
		Ok.KeyDown += delegate (object? _, KeyEventArgs e)
		{
			if (e.KeyCode != Keys.Enter) return;
			e.SuppressKeyPress = true;
			Ok.PerformClick();
		};
		Ok.Click += delegate
		{
			// A blank or whitespace-only name becomes "Mail Rule".
			Rule.Name = _name.Text.Trim().Length > 0 ? _name.Text.Trim() : "Mail Rule";
			Rule.AllMessages = _all.Checked;
			Rule.MatchAny = _matchAny.SelectedIndex == 1;
			Rule.FromContains = _from.Text.Trim();
			Rule.ToContains = _to.Text.Trim();
			Rule.CcContains = _cc.Text.Trim();
			Rule.SubjectContains = _subject.Text.Trim();
			Rule.BodyContains = _body.Text.Trim();
			// Reverses the mapping used when loading: combo index minus one is the account
			// position, and 0 stores "".
			Rule.AccountId = _account.SelectedIndex > 0 ? accounts[_account.SelectedIndex - 1].Id : "";
			Rule.LargerThanKB = (int)_larger.Value;
			Rule.HasAttachment = _attach.Checked;
			Rule.HighPriority = _priority.Checked;
			// Math.Max guards against a -1 selection by mapping it to "".
			Rule.MoveTo = _codes[Math.Max(0, _move.SelectedIndex)];
			Rule.CopyTo = _codes[Math.Max(0, _copy.SelectedIndex)];
			Rule.Delete = _delete.Checked;
			Rule.ForwardTo = _forward.Text.Trim();
			Rule.MarkRead = _read.Checked;
			Rule.Flag = _flag.Checked;
			Rule.Watch = _watch.Checked;
			Rule.Ignore = _ignore.Checked;
			Rule.DeleteFromServer = _server.Checked;
			Rule.StopProcessing = _stop.Checked;
			// When the rule reports conditions, For all messages is turned off, so the conditions
			// win.
			if (Rule.AllMessages && Rule.HasConditions) Rule.AllMessages = false;
			// Resetting DialogResult to None stops the dialog from closing with OK; Rule has
			// already been overwritten with the entered values.
			if (filing && Rule.MoveTo.Length == 0)
			{
				DialogResult = DialogResult.None;
				Fail(_move, "Choose a folder to move matching messages to.");
				return;
			}
			// A rule with no query and no account counts as having no condition and is refused.
			if (Rule.Query() == null && Rule.AccountId.Length == 0)
			{
				DialogResult = DialogResult.None;
				Fail(_from, "Choose at least one condition, or For all messages.");
			}
		};
		Shown += delegate
		{
			_name.Focus();
			_name.SelectAll();
		};
	}
}

/// <summary>The blocked-senders list: add and remove addresses or whole domains</summary>
public class BlockedSendersDialog : FieldDialog
{
	/// <summary>
	/// MultiExtended lets several entries be removed at once.
	/// </summary>
	private readonly ListBox _list = new() { Height = 220, SelectionMode = SelectionMode.MultiExtended };

	/// <summary>The blocked addresses and @domain entries; OK saves them</summary>
	public List<string> Blocked { get; }

	public BlockedSendersDialog(IEnumerable<string> blocked)
		: base("Blocked Senders")
	{
		Blocked = blocked.ToList();
		AddField("&Blocked senders (mail from them goes to Deleted Items):", _list, width: 420);
		var add = AddRow(new Button { Text = "&Add..." });
		add.Click += delegate { AddSender(); };
		var remove = AddRow(new Button { Text = "&Remove" });
		remove.Click += delegate { RemoveSelected(); };
		AddButtons("OK", true);
		_list.KeyDown += delegate (object? _, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Delete) { e.SuppressKeyPress = true; RemoveSelected(); }
		};
		Fill(0);
	}

	private void Fill(int select)
	{
		_list.Items.Clear();
		foreach (var entry in Blocked) _list.Items.Add(entry);
		// The placeholder is not in Blocked, so RemoveSelected filters it out and never removes
		// it.
		if (_list.Items.Count == 0) _list.Items.Add("(nobody is blocked)");
		_list.SelectedIndex = Math.Clamp(select, 0, _list.Items.Count - 1);
	}

	private void AddSender()
	{
		var sender = InputDialog.Ask(this, "Add Sender", "&Address or domain name to block (for example jane@example.com or example.com):");
		if (string.IsNullOrWhiteSpace(sender)) return;
		sender = sender.Trim();
		// The duplicate check ignores case; an existing entry keeps its original case and is
		// selected instead.
		if (!Blocked.Contains(sender, StringComparer.OrdinalIgnoreCase)) Blocked.Add(sender);
		Fill(Blocked.FindIndex(b => b.Equals(sender, StringComparison.OrdinalIgnoreCase)));
		_list.Focus();
	}

	private void RemoveSelected()
	{
		// Only selected strings that are in Blocked, compared exactly, are removed.
		var chosen = _list.SelectedItems.Cast<object>().Select(o => o.ToString()!).Where(Blocked.Contains).ToList();
		if (chosen.Count == 0) return;
		// SelectedIndex is the first selected item; after removal, Fill selects whatever now sits
		// at that position.
		var at = _list.SelectedIndex;
		foreach (var entry in chosen) Blocked.Remove(entry);
		Fill(at);
		ScreenReader.Speak(this, "Removed.", interrupt: true);
		_list.Focus();
	}
}

/// <summary>One string from the user: a folder name, account label, and so on</summary>
public class InputDialog : FieldDialog
{
	private readonly TextBox _box = new();

	private InputDialog(string title, string label, string text)
		: base(title)
	{
		AddField(label, _box, width: 420).Text = text;
		AddButtons();
		Shown += delegate
		{
			_box.Focus();
			_box.SelectAll();
		};
	}

	/// <summary>Shows a prompt with a label; returns the input, or null if the user cancelled</summary>
	public static string? Ask(IWin32Window owner, string title, string label, string text = "")
	{
		using var dialog = new InputDialog(title, label, text);
		// The text is read before the using block disposes the dialog.
		return dialog.ShowDialog(owner) == DialogResult.OK ? dialog._box.Text : null;
	}
}

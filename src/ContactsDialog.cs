namespace TalkMail;

/// <summary>
/// Contacts, and how to use them. One list of names and addresses with two modes:
///
/// <para><b>Pick</b>: the selected contacts are added to the To, Cc or Bcc field,
/// reported through <see cref="Chosen"/> and <see cref="ChosenField"/>.</para>
///
/// <para><b>Manage</b>: write a message to the selected contacts, reported through
/// <see cref="WriteTo"/>, add a contact, or delete contacts.</para>
/// </summary>
public class ContactsDialog : FieldDialog
{
	/// <summary>
	/// Fixed at construction. It also decides what Enter and Delete do in the list.
	/// </summary>
	private readonly bool _picking;
	private readonly ListBox _list = new()
	{
		Height = 260,
		SelectionMode = SelectionMode.MultiExtended
	};

	/// <summary>Whom to put in the composer, for which field, in Pick mode.</summary>
	public List<Contact> Chosen { get; } = [];
	public string ChosenField { get; private set; } = "To";

	/// <summary>Whom to write to, in Manage mode: all of them if several are selected.</summary>
	public List<Contact> WriteTo { get; } = [];

	public ContactsDialog(bool picking) : base(picking ? "Choose from contacts" : "Contacts")
	{
		_picking = picking;
		AddField("&Contacts:", _list, 420);

		if (picking)
		{
			var to = AddRow(new Button { Text = "Add to &To" });
			to.Click += (_, _) => Pick("To");
			var cc = AddRow(new Button { Text = "Add to &Cc" });
			cc.Click += (_, _) => Pick("Cc");
			// Bcc is how to mail to everybody without putting their addresses in
			// each other's hands.
			var bcc = AddRow(new Button { Text = "Add to &Bcc" });
			bcc.Click += (_, _) => Pick("Bcc");
		}
		else
		{
			var write = AddRow(new Button { Text = "&Write a message" });
			write.Click += (_, _) => Write();

			var add = AddRow(new Button { Text = "&New contact..." });
			add.Click += (_, _) => NewContact();

			var delete = AddRow(new Button { Text = "&Delete contact" });
			delete.Click += (_, _) => DeleteSelected();

		}

		AddButtons("Close", false);
		Fill();

		// Enter belongs to the list, so it acts on the selected contacts.
		_list.PreviewKeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) e.IsInputKey = true; };
		_list.KeyDown += (_, e) =>
		{
			// Enter adds to To when picking, and writes a message otherwise.
			if (e.KeyCode == Keys.Enter)
			{
				e.SuppressKeyPress = true;
				if (_picking)
					Pick("To");
				else
					Write();
			}
			else if (e.KeyCode == Keys.Delete && !_picking)
			{
				e.SuppressKeyPress = true;
				DeleteSelected();
			}
		};
	}

	/// <summary>Refill, and select something sensible.</summary>
	private void Fill(int select = 0)
	{
		_list.Items.Clear();
		foreach (Contact c in Contacts.All)
			_list.Items.Add(c);

		if (_list.Items.Count == 0)
			_list.Items.Add("(no contacts yet)");

		// Keeps the index in range after deletions: a keep of 5 with three contacts left selects
		// index 2. The list always holds at least one item here.
		_list.SelectedIndex = Math.Clamp(select, 0, _list.Items.Count - 1);
	}

	private List<Contact> Selected() => _list.SelectedItems.OfType<Contact>().ToList();

	private void Pick(string to)
	{
		List<Contact> people = Selected();
		if (people.Count == 0)
			return;

		Chosen.AddRange(people);
		ChosenField = to;
		// Setting DialogResult closes the modal dialog, and the caller then reads Chosen and
		// ChosenField.
		DialogResult = DialogResult.OK;
	}

	private void Write()
	{
		List<Contact> people = Selected();
		if (people.Count == 0)
			return;

		WriteTo.AddRange(people);
		DialogResult = DialogResult.OK;
	}

	private void NewContact()
	{
		using var dlg = new NewContactDialog();
		if (dlg.ShowDialog(this) != DialogResult.OK)
			return;

		Contacts.Add(dlg.ContactName, dlg.ContactEmail);
		// Saving re-sorts the list, so the new contact's position is looked up by address. A miss
		// gives -1, which Fill clamps to 0.
		Fill(Contacts.All.FindIndex(c => c.Email.Equals(dlg.ContactEmail, StringComparison.OrdinalIgnoreCase)));
		ScreenReader.Speak(this, "Contact added.", true);
		_list.Focus();
	}

	private void DeleteSelected()
	{
		List<Contact> picked = Selected();
		if (picked.Count == 0)
			return;

		string noun = picked.Count == 1
			? picked[0].ToString()
			: $"{picked.Count} contacts";

		// No is the default, so pressing Enter on the prompt keeps the contacts.
		if (MessageBox.Show(this, "Delete " + noun + " from your contacts?", Text, MessageBoxButtons.YesNo,
				MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
			return;

		// Keep the selection where the first deletion was, instead of jumping to the
		// top, so deleting several does not lose its place.
		int keep = _list.SelectedIndex;
		foreach (Contact c in picked)
			Contacts.Remove(c); // writes after each one
		Fill(keep);
		ScreenReader.Speak(this, "Deleted.", true);
		_list.Focus();
	}
}

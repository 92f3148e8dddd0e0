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
public partial class ContactsDialog : FieldDialog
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

	public ContactsDialog(bool selecting, bool find = false) : base(selecting ? "Choose from contacts" : "Contacts")
	{
		_picking = selecting;
		AddField("&Find:", _find, 420).TextChanged += (_, _) => Fill();
		AddField("&Contacts:", _list, 420);

		if (selecting)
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
			AddRow(new Button { Text = "New &group..." }).Click += (_, _) => NewGroup();
			AddRow(new Button { Text = "&Properties..." }).Click += (_, _) => EditSelected();
		}

		AddButtons("Close", false);
		Fill();
		ActiveControl = find ? _find : _list;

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
}

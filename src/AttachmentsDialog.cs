using MimeKit;

namespace TalkMail;

/// <summary>The attachments on a message, with Open, Save and Save all.</summary>
public class AttachmentsDialog : FieldDialog
{
	private readonly List<(string Name, MimeEntity Part)> _items;
	private readonly ListBox _list = new() { Height = 160 };

	public AttachmentsDialog(IEnumerable<(string Name, MimeEntity Part)> items) : base("Attachments")
	{
		_items = items.ToList();
		foreach (var (name, _) in _items) _list.Items.Add(name);
		AddField("&Attachments:", _list, 360);
		if (_list.Items.Count > 0) _list.SelectedIndex = 0;

		AddRow(new Button { Text = "&Open" }).Click += (_, _) => OpenSelected();
		AddRow(new Button { Text = "&Save..." }).Click += (_, _) => SaveSelected();
		AddRow(new Button { Text = "Save a&ll to a folder..." }).Click += (_, _) => SaveAll();
		AddButtons("Close", false);

		// Enter opens the one you've selected. Grabbing it as a key, like the mailbox list, and a
		// default button would close the whole form instead, which isn't what anybody asked for.
		_list.PreviewKeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) e.IsInputKey = true; };
		_list.KeyDown += (_, e) =>
		{
			if (e.KeyCode != Keys.Enter) return;
			e.SuppressKeyPress = true;
			OpenSelected();
		};
	}

	private (string Name, MimeEntity Part)? Selected =>
		_list.SelectedIndex >= 0 ? _items[_list.SelectedIndex] : null;

	private static string SafeName(string name)
	{
		// Invalid file name characters are dropped, not replaced; a name made of nothing else
		// becomes "attachment".
		string n = string.Concat(name.Split(Path.GetInvalidFileNameChars())).Trim();
		return n.Length > 0 ? n : "attachment";
	}

	/// <summary>Writes an attached message or file to disk.</summary>
	private static void Write(MimeEntity entity, string path)
	{
		// File.Create truncates any existing file; a part with no content leaves an empty file.
		using var stream = File.Create(path);
		if (entity is MimePart part)
			part.Content?.DecodeTo(stream);
		else if (entity is MessagePart msg && msg.Message != null)
			msg.Message.WriteTo(stream);
	}

	private void OpenSelected()
	{
		if (Selected is not { } pair) return;
		try
		{
			// Keep the attachment's own name, so the program that opens it knows what it is.
			string dir = Path.Combine(Path.GetTempPath(), "TalkMail", Guid.NewGuid().ToString("N")[..8]);
			Directory.CreateDirectory(dir);
			string path = Path.Combine(dir, SafeName(pair.Name));
			Write(pair.Part, path);
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
		}
		catch (Exception ex) { MessageBox.Show(this, "Couldn't open it: " + ex.Message, Text); }
	}

	private void SaveSelected()
	{
		if (Selected is not { } pair) return;
		using var dlg = new SaveFileDialog { FileName = SafeName(pair.Name), Title = "Save attachment" };
		if (dlg.ShowDialog(this) != DialogResult.OK) return;
		try
		{
			Write(pair.Part, dlg.FileName);
			ScreenReader.Speak(this, "Saved.", true);
		}
		catch (Exception ex) { MessageBox.Show(this, "Couldn't save it: " + ex.Message, Text); }
	}

	private void SaveAll()
	{
		using var dlg = new FolderBrowserDialog
		{
			Description = "Choose a folder for the attachments",
		};
		if (dlg.ShowDialog(this) != DialogResult.OK) return;
		try
		{
			foreach (var (name, part) in _items)
			{
				// Two attachments can share a name, so don't let one overwrite the other.
				string path = Path.Combine(dlg.SelectedPath, SafeName(name));
				string stem = Path.GetFileNameWithoutExtension(path);
				// Numbering starts at 2, so "a.pdf" then becomes "a (2).pdf", "a (3).pdf" and so
				// on until a free name is found.
				for (int i = 2; File.Exists(path); i++)
					path = Path.Combine(dlg.SelectedPath, $"{stem} ({i}){Path.GetExtension(path)}");
				Write(part, path);
			}
			// The count spoken is every item, including any renamed to avoid an overwrite.
			ScreenReader.Speak(this, $"Saved {_items.Count} attachments.", true);
		}
		catch (Exception ex) { MessageBox.Show(this, "Couldn't save them: " + ex.Message, Text); }
	}
}

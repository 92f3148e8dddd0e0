using System.Text.Json;

namespace TalkMail;

/// <summary>
/// Saved email addresses.
/// </summary>
public static class Contacts
{
	/// <summary>Where contacts are kept. JSON, next to the settings file.</summary>
	private static string FilePath => Path.Combine(Settings.Dir, "contacts.json");

	/// <summary>
	/// Null until All is first read.
	/// </summary>
	private static List<Contact>? _all;

	/// <summary>Every contact, loaded on first use.</summary>
	public static List<Contact> All
	{
		get
		{
			if (_all is not null)
				return _all;

			try
			{
				if (File.Exists(FilePath))
					_all = JsonSerializer.Deserialize<List<Contact>>(File.ReadAllText(FilePath));
			}
			catch (Exception ex)
			{
				Log.Error(ex, nameof(All));
			}
			// A missing, unreadable or null file leaves an empty list cached here, so the file is
			// not read again this session.
			return _all ?? (_all = []);
		}
	}

	/// <summary>True if an address is already known.</summary>
	public static bool Contains(string email) =>
		All.Any(c => c.Email.Equals(email, StringComparison.OrdinalIgnoreCase));

	/// <summary>
	/// Remember a contact. A known address gets its name updated rather than being
	/// duplicated, and the list is written out straight away.
	/// </summary>
	public static void Add(string name, string email)
	{
		Contact? existing = All.FirstOrDefault(c => c.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
		if (existing is not null)
		{
			// An empty name keeps the stored one, so re-adding a known address without a name
			// never blanks it.
			if (name.Length > 0)
				existing.Name = name;
		}
		else
			All.Add(new Contact { Name = name, Email = email });

		Save();
	}

	/// <summary>Forget a contact, and write the list out straight away.</summary>
	public static void Remove(Contact c)
	{
		All.Remove(c);
		Save();
	}

	/// <summary>Write the list to disk, sorted by name. Never throws.</summary>
	public static void Save()
	{
		try
		{
			// Sorts in place, so positions in All change after every save. Unnamed contacts sort
			// by their address among the names.
			All.Sort((a, b) => string.Compare(
				a.Name.Length > 0 ? a.Name : a.Email,
				b.Name.Length > 0 ? b.Name : b.Email, StringComparison.CurrentCultureIgnoreCase));
			Directory.CreateDirectory(Settings.Dir);
			File.WriteAllText(FilePath, JsonSerializer.Serialize(All, new JsonSerializerOptions { WriteIndented = true }));
		}
		catch (Exception ex)
		{
			Log.Error(ex, nameof(Save));
		}
	}

	/// <summary>A contact as a mail address, with its name if it has one.</summary>
	public static string Format(Contact c) => new MimeKit.MailboxAddress(c.Name, c.Email).ToString();
}

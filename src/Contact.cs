/*
 * Keeps an address book of people and groups as a JSON list, loaded lazily into one shared static
 * list that every caller reads and changes in place, then writes back whole, sorted, after each
 * change. Import reads vCard or CSV files, skips addresses already in the book and saves only when
 * something was added. Export writes individuals back out in either format. The dialogs change
 * Contacts.All directly, call Save, then refill their lists from it. A group keeps its members as
 * address strings, which Format joins for a To box.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using MimeKit;

namespace TalkMail;

/// <summary>One person, stored in contacts.json.</summary>
public class Contact
{
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Notes { get; set; } = "";

    /// <summary>If this entry is a group, the display names or email addresses of its members.</summary>
    public List<string> Members { get; set; } = [];

    /// <summary>
    /// Any entry with at least one member counts as a group, and Contains and Add skip groups, so a
    /// group never matches an address lookup.
    /// </summary>
    public bool IsGroup => Members.Count > 0;

    public override string ToString()
        => IsGroup ? $"{Name} (group of {Members.Count}: {string.Join(", ", Members)})"
        : Name.Length > 0 ? $"{Name} <{Email}>" : Email;
}

/// <summary>The address book, kept in contacts.json in the settings folder.</summary>
public static class Contacts
{
    /// <summary>
    /// Stays null until All is first read; after that it is never null, because a failed Load still
    /// caches an empty list.
    /// </summary>
    private static List<Contact>? _all;

    /// <summary>
    /// Loaded once and cached. A missing file, a read or parse error, or a file holding JSON null
    /// all give an empty book. After a read or parse error, Save leaves the file as it is.
    /// </summary>
    public static List<Contact> All =>
        _all ??= Load() ?? [];

    /// <summary>
    /// Set by Load, which runs at most once, so once it is true Save refuses to write for the rest
    /// of the process.
    /// </summary>
    private static bool _unreadable;

    private static string FilePath => Path.Combine(Settings.Dir, "contacts.json");

    private static List<Contact>? Load()
    {
        // A missing file gives null without setting _unreadable, so the first Save creates the
        // file.
        try { _unreadable = false; return File.Exists(FilePath) ? JsonSerializer.Deserialize<List<Contact>>(File.ReadAllText(FilePath)) : null; }
        catch (Exception ex) { Log.Error(ex, nameof(All)); _unreadable = true; return null; }
    }

    /// <summary>
    /// Exact address match, ignoring case, against individuals only.
    /// </summary>
    public static bool Contains(string email)
        => All.Any(c => !c.IsGroup && c.Email.Equals(email, StringComparison.OrdinalIgnoreCase));

    public static void Add(string name, string email)
    {
        // If the address is already stored, only a non-empty name replaces the old one and no
        // duplicate is added. Either way the book is saved.
        Contact? existing = All.FirstOrDefault(c => !c.IsGroup && c.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
        if (existing is not null) { if (name.Length > 0) existing.Name = name; }
        else All.Add(new Contact { Name = name, Email = email });
        Save();
    }

    public static void Remove(Contact c)
    {
        // Removes by reference; addresses listed inside groups are left as they are.
        All.Remove(c);
        Save();
    }

    public static void Save()
    {
        try
        {
            // The book in memory is empty when the file couldn't be read, so writing it would lose every contact.
            if (_unreadable) throw new IOException(FilePath + " couldn't be read, so it is not written over.");
            All.Sort((a, b)
                => string.Compare(a.Name.Length > 0 ? a.Name : a.Email,
                    b.Name.Length > 0 ? b.Name : b.Email,
                    StringComparison.CurrentCultureIgnoreCase));
            Directory.CreateDirectory(Settings.Dir);
            // Every failure is logged and swallowed, so callers are not told when a save fails.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(All, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { Log.Error(ex, nameof(Save)); }
    }

    /// <summary>The address line for one contact as it should appear in a To box.</summary>
    public static string Format(Contact c) => c.IsGroup
        ? string.Join("; ", c.Members)
        : new MailboxAddress(c.Name, c.Email).ToString();

    /// <summary>Imports contacts from a .vcf or Outlook/Google CSV file. Returns how many were added.</summary>
    public static int Import(string file)
    {
        int added = 0;
        try
        {
            // Only the extension picks the format; any other file is read as CSV.
            if (file.EndsWith(".vcf", StringComparison.OrdinalIgnoreCase))
            {
                string name = "", email = "", phone = "";
                foreach (string raw in File.ReadAllLines(file))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("BEGIN:VCARD", StringComparison.OrdinalIgnoreCase)) { name = email = phone = ""; }
                    else if (line.StartsWith("FN", StringComparison.OrdinalIgnoreCase) && line.Contains(':')) name = line[(line.IndexOf(':') + 1)..].Trim();
                    else if (line.StartsWith("EMAIL", StringComparison.OrdinalIgnoreCase) && line.Contains(':') && email.Length == 0) email = line[(line.IndexOf(':') + 1)..].Trim();
                    else if (line.StartsWith("TEL", StringComparison.OrdinalIgnoreCase) && line.Contains(':') && phone.Length == 0) phone = line[(line.IndexOf(':') + 1)..].Trim();
                    else if (line.StartsWith("END:VCARD", StringComparison.OrdinalIgnoreCase) && email.Contains('@') && !Contains(email))
                    { All.Add(new() { Name = name, Email = email, Phone = phone }); added++; }
                }
            }
            else
            {
                string[] rows = File.ReadAllLines(file);
                // An empty file returns 0 without saving.
                if (rows.Length == 0) return 0;
                List<string> header = SplitCsv(rows[0]);

                int nameCol = header.FindIndex(h => h.Equals("Name", StringComparison.OrdinalIgnoreCase)
                    || h.Equals("Display Name", StringComparison.OrdinalIgnoreCase));
                // Hyphens and spaces are removed before the prefix test, so "E-mail Address"
                // becomes "EmailAddress" and matches.
                int mailCol = header.FindIndex(h => h.Replace("-", "").Replace(" ", "").StartsWith("EmailAddress", StringComparison.OrdinalIgnoreCase)
                    || h.Equals("E-mail", StringComparison.OrdinalIgnoreCase) || h.Equals("Email", StringComparison.OrdinalIgnoreCase));

                // If we don't see an e-mail-address-ish column in line one, it is probably *not* a header,
                // so don't skip it.
                int first = mailCol >= 0 ? 1 : 0;

                // Google: "First Name" + "Last Name"; Outlook: "Display Name".
                int firstCol = header.FindIndex(h => h.Equals("First Name", StringComparison.OrdinalIgnoreCase));
                int lastCol = header.FindIndex(h => h.Equals("Last Name", StringComparison.OrdinalIgnoreCase));
                int phoneCol = header.FindIndex(h => h.Equals("Phone", StringComparison.OrdinalIgnoreCase));
                int notesCol = header.FindIndex(h => h.Equals("Notes", StringComparison.OrdinalIgnoreCase));

                // The first row is skipped only when it was taken as a header.
                foreach (string row in rows.Skip(first))
                {
                    List<string> cells = SplitCsv(row);
                    // Gives "" for a column that was not found (-1) or is past the end of a short
                    // row.
                    string Cell(int i) => i < 0 || i >= cells.Count ? "" : cells[i].Trim();

                    // With nobody to tell us which column is which, assume e-mail is the only cell with an @ in it.
                    string email = mailCol >= 0 ? Cell(mailCol) : cells.FirstOrDefault(c => c.Contains('@'))?.Trim() ?? "";
                    // Without a header, the name is the first cell with no @. With a header, a
                    // Name or Display Name column wins; otherwise first and last names are joined
                    // and trimmed, so "Ann" and "Lee" give "Ann Lee", and a lone "Lee" gives "Lee"
                    // with no stray space.
                    string name = mailCol < 0 ? cells.FirstOrDefault(c => !c.Contains('@'))?.Trim() ?? ""
                        : nameCol >= 0 ? Cell(nameCol) : (Cell(firstCol) + " " + Cell(lastCol)).Trim();

                    // Rows with no @ in the address are dropped.
                    if (email.Contains('@') && !Contains(email))
                    { All.Add(new() { Name = name, Email = email, Phone = Cell(phoneCol), Notes = Cell(notesCol) }); added++; }
                }
            }
        }
        catch (Exception ex) { Log.Error(ex, nameof(Import)); }

        // Runs after the catch as well, so contacts added before an error part way through are
        // still saved.
        if (added > 0) Save();
        return added;
    }

    /// <summary>One line of a CSV: fields are separated by commas, and any field in double quotes may contain a comma.</summary>
    private static List<string> SplitCsv(string line)
    {
        List<string> fields = [];
        StringBuilder current = new();
        bool inQuotes = false;

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '"')
            {
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; }
                else inQuotes = !inQuotes;
            }
            else if (c == ',' && !inQuotes) { fields.Add(current.ToString()); current.Clear(); }
            else current.Append(c);
        }
        // The field after the last comma is always added, so a trailing comma yields an empty last
        // field and an empty line yields one empty field.
        fields.Add(current.ToString());
        return fields;
    }

    /// <summary>Exports every real contact (not groups) to .vcf or Outlook-shaped CSV.</summary>
    public static void Export(string file, bool vcard)
    {
        // Wraps every value in quotes and doubles any quote inside, the form SplitCsv reads back.
        static string Q(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";

        StringBuilder sb = new();
        if (vcard)
        {
            foreach (Contact c in All.Where(c => !c.IsGroup))
                sb.Append($"BEGIN:VCARD\r\nVERSION:3.0\r\nFN:{c.Name}\r\nEMAIL;TYPE=INTERNET:{c.Email}\r\n"
                    + (c.Phone.Length > 0 ? $"TEL:{c.Phone}\r\n" : "") + "END:VCARD\r\n");
        }
        else
        {
            // These headings are the ones Import recognises ("Name", "E-mail Address", "Phone",
            // "Notes"), so an exported CSV imports with its columns mapped.
            sb.Append("Name,E-mail Address,Phone,Notes\r\n");
            foreach (Contact c in All.Where(c => !c.IsGroup))
                sb.Append($"{Q(c.Name)},{Q(c.Email)},{Q(c.Phone)},{Q(c.Notes)}\r\n");
        }
        // UTF-8 without a byte order mark. Write errors are not caught here and reach the caller.
        File.WriteAllText(file, sb.ToString(), new UTF8Encoding(false));
    }
}

/// <summary>The address book dialog: pick To, Cc or Bcc recipients, write to people, and add, group, edit or delete contacts.</summary>
public partial class ContactsDialog : FieldDialog
{
    private readonly TextBox _find = new();
    /// <summary>
    /// Holds the Contact items now in the list in the same order, so an index into it is also a
    /// list index whenever something matches.
    /// </summary>
    private List<Contact> _shown = [];

    private void Fill(int select = 0)
    {
        string find = _find.Text.Trim();
        _shown = Contacts.All.Where(c => find.Length == 0
            || c.Name.Contains(find, StringComparison.CurrentCultureIgnoreCase)
            || c.Email.Contains(find, StringComparison.CurrentCultureIgnoreCase)).ToList();

        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (Contact c in _shown) _list.Items.Add(c);
        // The placeholder is a plain string, so Selected, which keeps only Contact items, never
        // returns it.
        if (_list.Items.Count == 0) _list.Items.Add(find.Length > 0 ? "(nobody matches)" : "(no contacts yet)");
        // Clamping turns a -1 from FindIndex or IndexOf into 0. The list always holds at least one
        // item here, so the upper bound is never negative.
        _list.SelectedIndex = Math.Clamp(select, 0, _list.Items.Count - 1);
        _list.EndUpdate();
    }

    private List<Contact> Selected() => _list.SelectedItems.OfType<Contact>().ToList();

    private void Pick(string field)
    {
        List<Contact> chosen = Selected();
        if (chosen.Count == 0) return;
        Chosen.AddRange(chosen);
        ChosenField = field;
        // Setting DialogResult on a modal form closes it.
        DialogResult = DialogResult.OK;
    }

    private void Write()
    {
        List<Contact> chosen = Selected();
        if (chosen.Count == 0) return;
        WriteTo.AddRange(chosen);
        DialogResult = DialogResult.OK;
    }

    private void NewContact()
    {
        using NewContactDialog d = new(null);
        if (d.ShowDialog(this) != DialogResult.OK) return;
        Contacts.All.Add(new() { Name = d.ContactName, Email = d.ContactEmail, Phone = d.ContactPhone, Notes = d.ContactNotes });
        Contacts.Save();
        _find.Text = "";
        Fill();
        // The first Fill rebuilds _shown from the newly saved, re-sorted book with the filter
        // cleared; only then can the new contact's index be found and selected.
        Fill(_shown.FindIndex(c => c.Email.Equals(d.ContactEmail, StringComparison.OrdinalIgnoreCase)));
        ScreenReader.Speak(this, "Contact added.", interrupt: true);
        _list.Focus();
    }

    private void NewGroup()
    {
        string? name = InputDialog.Ask(this, "New Group", "Group &name:", "");
        if (string.IsNullOrWhiteSpace(name)) return;

        List<Contact> people = Contacts.All.Where(c => !c.IsGroup).ToList();
        using GroupMembersDialog d = new(name.Trim(), people, []);
        // A group with no members would count as an individual with no address, so none is
        // created.
        if (d.ShowDialog(this) != DialogResult.OK || d.Members.Count == 0) return;
        Contacts.All.Add(new() { Name = name.Trim(), Members = d.Members });
        Contacts.Save();
        _find.Text = "";
        Fill();
        // Finds the group by exact name; with duplicate names the first one is selected.
        Fill(_shown.FindIndex(c => c.Name == name.Trim()));
        ScreenReader.Speak(this, "Group added.", interrupt: true);
        _list.Focus();
    }

    private void EditSelected()
    {
        // Only the first selected entry is edited.
        Contact? c = Selected().FirstOrDefault();
        if (c is null) return;

        if (c.IsGroup)
        {
            List<Contact> people = Contacts.All.Where(x => !x.IsGroup).ToList();
            using GroupMembersDialog d = new(c.Name, people, c.Members);
            if (d.ShowDialog(this) != DialogResult.OK) return;
            c.Members = d.Members;
        }
        else
        {
            using NewContactDialog d = new(c);
            if (d.ShowDialog(this) != DialogResult.OK) return;
            (c.Name, c.Email, c.Phone, c.Notes) = (d.ContactName, d.ContactEmail, d.ContactPhone, d.ContactNotes);
        }
        Contacts.Save();
        Fill();
        // IndexOf compares references; the edited object is still in the book after Save sorts it,
        // so it is found at its new position.
        Fill(_shown.IndexOf(c));
        _list.Focus();
    }

    private void DeleteSelected()
    {
        List<Contact> chosen = Selected();
        if (chosen.Count == 0) return;
        string what = chosen.Count == 1 ? chosen[0].Name.Length > 0 ? chosen[0].Name : chosen[0].Email : $"{chosen.Count} contacts";
        if (MessageBox.Show(this, $"Are you sure you want to delete {what}?", Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;

        // The old index is reused after deletion, and Fill clamps it if the list is now shorter.
        int keep = _list.SelectedIndex;
        foreach (Contact c in chosen) Contacts.Remove(c);
        Fill(keep);
        ScreenReader.Speak(this, "Deleted.", interrupt: true);
        _list.Focus();
    }
}

/// <summary>A single new (or existing) individual: name, email address, phone and notes.</summary>
public class NewContactDialog : FieldDialog
{
    public string ContactName => _name.Text.Trim();
    public string ContactEmail => _email.Text.Trim();
    public string ContactPhone => _phone.Text.Trim();
    public string ContactNotes => _notes.Text.Trim();

    private readonly TextBox _name = new();
    private readonly TextBox _email = new();
    private readonly TextBox _phone = new();
    private readonly TextBox _notes = new();

    public NewContactDialog(Contact? existing = null) : base(existing is null ? "New Contact" : "Properties")
    {
        AddField("&Name:", _name, 320).Text = existing?.Name ?? "";
        AddField("&E-mail address:", _email, 320).Text = existing?.Email ?? "";
        AddField("&Phone:", _phone, 320).Text = existing?.Phone ?? "";
        AddField("N&otes:", _notes, 320).Text = existing?.Notes ?? "";
        AddButtons(existing is null ? "&Add contact" : "OK", true);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Checked only when closing with OK. The text must both parse as a mailbox and contain an
        // @; otherwise closing is cancelled and the dialog stays open on the e-mail box.
        if (DialogResult == DialogResult.OK && (!MailboxAddress.TryParse(ContactEmail, out _) || !ContactEmail.Contains('@')))
        {
            e.Cancel = true;
            Fail(_email, "Please type an email address, like jane@example.com.");
            return;
        }
        base.OnFormClosing(e);
    }
}

/// <summary>Checkboxes of your existing contacts, plus a place to type extra addresses, for making a group from.</summary>
public class GroupMembersDialog : FieldDialog
{
    public List<string> Members { get; private set; } = [];

    private readonly List<Contact> _all;
    private readonly CheckedListBox _people = new() { Height = 220 };
    private readonly TextBox _others = new();

    public GroupMembersDialog(string name, List<Contact> people, List<string> members) : base(name + " Properties")
    {
        _all = people;
        AddField("&Members (space bar checks):", _people, 420);
        // A member is a contact when its address is the contact's, so bjo@example.com is not jo@example.com.
        static bool Matches(string m, Contact p) => MailboxAddress.TryParse(m, out MailboxAddress a) && a.Address.Equals(p.Email, StringComparison.OrdinalIgnoreCase);
        // A contact is pre-checked when any current member's address matches its email.
        foreach (Contact p in people)
            _people.Items.Add(p, members.Any(m => Matches(m, p)));

        // Members that match no contact, such as typed addresses or ones whose contact was
        // deleted, go into the text box joined with "; ".
        IEnumerable<string> extra = members.Where(m => !people.Any(p => Matches(m, p)));
        AddField("&Other addresses (separate with semicolons):", _others, 420).Text = string.Join("; ", extra);

        AddButtons("OK", true).Click += (_, _) =>
        {
            // Members is rebuilt only on OK and stays empty otherwise. Typed entries are split on
            // semicolons or commas outside quotes, and only those containing an @ are kept.
            Members = [.. _people.CheckedItems.Cast<Contact>().Select(Contacts.Format),
                .. ComposeForm.Entries(_others.Text).Where(c => c.Contains('@'))];
        };
    }
}

/*
 * Collects search criteria for one folder and uses them in two ways: Query builds a MailKit
 * SearchQuery for the server from every filled box and checked option, and Matches tests a loaded
 * MimeMessage against the criteria it can check locally. Description gives the same criteria as a
 * sentence. The Find Now handler keeps the dialog open while nothing is filled in or checked.
 */
using MailKit;
using MailKit.Search;
using MimeKit;


namespace TalkMail;

/// <summary>Find messages. Each box you fill in narrows the search; where to look is a list.</summary>
public class FindMessageDialog : FieldDialog
{
    /// <summary>Which folder to look in, as a position in FolderNames.</summary>
    public int FolderIndex => _folder.SelectedIndex;
    /// <summary>
    /// Holds the folder names in the order given, so its selected index is the position that
    /// FolderIndex reports.
    /// </summary>
    private readonly ComboBox _folder = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _from = new(), _to = new(), _subject = new(), _body = new();
    private readonly CheckBox _after = new() { Text = "Received a&fter:" };
    private readonly DateTimePicker _afterDate = new() { Format = DateTimePickerFormat.Short };
    private readonly CheckBox _before = new() { Text = "Received b&efore:" };
    private readonly DateTimePicker _beforeDate = new() { Format = DateTimePickerFormat.Short };
    private readonly CheckBox _attach = new() { Text = "Message has a&ttachment(s)" };
    private readonly CheckBox _flagged = new() { Text = "Message is f&lagged" };
    private readonly CheckBox _unread = new() { Text = "Message is u&nread" };

    public FindMessageDialog(List<string> folders, int current) : base("Find Message")
    {
        foreach (var f in folders)
        {
            _folder.Items.Add(f);
        }
        // Clamp keeps an out-of-range current index inside the list: with 5 folders, 9 becomes 4
        // and -1 becomes 0.
        AddField("&Look in:", _folder, 360).SelectedIndex = Math.Clamp(current, 0, folders.Count - 1);
        AddField("Fr&om:", _from, 320);
        AddField("&To:", _to, 320);
        AddField("&Subject:", _subject, 320);
        AddField("&Message:", _body, 320);
        AddRow(_after);
        // The defaults are a week ago for after and tomorrow for before, so checking both covers
        // the last seven days up to and including today.
        AddField("Date after:", _afterDate, 160).Value = DateTime.Today.AddDays(-7);
        AddRow(_before);
        AddField("Date before:", _beforeDate, 160).Value = DateTime.Today.AddDays(1);
        AddRow(_attach);
        AddRow(_flagged);
        AddRow(_unread);
        AddButtons("F&ind Now", true).Click += (_, _) =>
        {
            // Setting DialogResult to None stops the OK button from closing the dialog, so Fail
            // can point at the From box instead.
            if (Query() == SearchQuery.All && !_after.Checked && !_before.Checked)
            {
                DialogResult = DialogResult.None;
                Fail(_from, "Type something to look for, or check one of the boxes.");
            }
        };
    }

    /// <summary>The search for the criteria that can be asked on the server; the rest are checked afterwards, message by message.</summary>
    public SearchQuery Query()
    {
        // Each filled box or checked option becomes one part, and the parts are joined with And so
        // that every one must hold; From plus Unread, for example, gives
        // FromContains(...).And(NotSeen).
        var parts = new List<SearchQuery>();
        if (_from.Text.Trim().Length > 0)
        {
            parts.Add(SearchQuery.FromContains(_from.Text.Trim()));
        }
        if (_to.Text.Trim().Length > 0)
        {
            // The To box matches either the To or the Cc header.
            parts.Add(SearchQuery.ToContains(_to.Text.Trim()).Or(SearchQuery.CcContains(_to.Text.Trim())));
        }
        if (_subject.Text.Trim().Length > 0)
        {
            parts.Add(SearchQuery.SubjectContains(_subject.Text.Trim()));
        }
        if (_body.Text.Trim().Length > 0)
        {
            parts.Add(SearchQuery.BodyContains(_body.Text.Trim()));
        }
        if (_after.Checked)
        {
            parts.Add(SearchQuery.DeliveredAfter(_afterDate.Value.Date));
        }
        if (_before.Checked)
        {
            parts.Add(SearchQuery.DeliveredBefore(_beforeDate.Value.Date));
        }
        if (_attach.Checked)
        {
            // On the server, having attachments is judged by a multipart/mixed Content-Type
            // header.
            parts.Add(SearchQuery.HeaderContains("Content-Type", "multipart/mixed"));
        }
        if (_flagged.Checked)
        {
            parts.Add(SearchQuery.Flagged);
        }
        if (_unread.Checked)
        {
            parts.Add(SearchQuery.NotSeen);
        }
        return parts.Count == 0
            ? SearchQuery.All
            : parts.Aggregate((a, b) => a.And(b));
    }

    /// <summary>Whether a loaded message is one of the found ones.</summary>
    public bool Matches(MimeMessage m)
    {
        // An empty box matches anything; otherwise the trimmed text must appear in the field,
        // ignoring case under the current culture.
        bool Has(string what, string inWhat) =>
            what.Trim().Length == 0
            || inWhat.Contains(what.Trim(), StringComparison.CurrentCultureIgnoreCase);
        if (!Has(_from.Text, m.From.ToString())) { return false; }
        if (!Has(_to.Text, m.To?.ToString() + " " + m.Cc?.ToString())) { return false; }
        if (!Has(_subject.Text, m.Subject ?? "")) { return false; }
        // The body text is only extracted when the Message box has text, since Has would pass an
        // empty box anyway.
        if (_body.Text.Trim().Length > 0 && !Has(_body.Text, MessageText.Body(m))) { return false; }
        // Both bounds compare local time with midnight of the chosen day, so "after" includes that
        // day and "before" excludes it.
        if (_after.Checked && m.Date.LocalDateTime < _afterDate.Value.Date) { return false; }
        if (_before.Checked && m.Date.LocalDateTime >= _beforeDate.Value.Date) { return false; }
        if (_attach.Checked && !MessageText.AttachmentsOf(m).Any()) { return false; }
        return true;
    }

    /// <summary>A plain sentence about what's being looked for, for laying out the results.</summary>
    public string Description
    {
        get
        {
            var parts = new List<string>();
            if (_from.Text.Trim().Length > 0) { parts.Add("from " + _from.Text.Trim()); }
            if (_to.Text.Trim().Length > 0) { parts.Add("to " + _to.Text.Trim()); }
            if (_subject.Text.Trim().Length > 0) { parts.Add("subject " + _subject.Text.Trim()); }
            if (_body.Text.Trim().Length > 0) { parts.Add("message " + _body.Text.Trim()); }
            if (_after.Checked) { parts.Add($"after {_afterDate.Value:d}"); }
            if (_before.Checked) { parts.Add($"before {_beforeDate.Value:d}"); }
            if (_attach.Checked) { parts.Add("with attachments"); }
            if (_flagged.Checked) { parts.Add("flagged"); }
            if (_unread.Checked) { parts.Add("unread"); }
            // The sentence at the end tells the user how to leave the search results.
            return string.Join(", ", parts) + ". Choose the folder again to see all its messages";
        }
    }
}

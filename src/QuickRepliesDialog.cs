/*
 * Shows the quick replies from Settings by name, so list position equals position in
 * Settings.QuickReplies. Add and Change open QuickReplyEditor, and Delete asks first. After each
 * change the list is sorted, saved and refilled. When there are no replies, a placeholder line
 * fills the list.
 */
namespace TalkMail;

/// <summary>The quick replies window: a list of the templates with Add and Change.</summary>
public class QuickRepliesDialog : FieldDialog
{
    private readonly Settings _settings;
    private readonly ListBox _list = new() { Height = 220, IntegralHeight = false };

    public QuickRepliesDialog(Settings settings) : base("Quick Replies")
    {
        _settings = settings;
        AddField("&Quick replies:", _list, 440);

        Button add = AddRow(new Button { Text = "&Add..." });
        add.Click += (_, _) => Edit(null);

        Button change = AddRow(new Button { Text = "&Change..." });
        change.Click += (_, _) => Edit(Selected);

        Button delete = AddRow(new Button { Text = "&Delete" });
        delete.Click += (_, _) => Delete();

        _list.KeyDown += (_, e) =>
        {
            // SuppressKeyPress keeps the list box from also handling the key.
            if (e.KeyCode == Keys.Delete) { e.SuppressKeyPress = true; Delete(); }
            else if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Edit(Selected); }
        };

        AddButtons("Close", false);
        Fill(0);
        Shown += (_, _) => _list.Focus();
    }

    /// <summary>
    /// Returns null when the placeholder is selected, since index 0 is then beyond the zero-length
    /// list.
    /// </summary>
    private QuickReply Selected =>
        _list.SelectedIndex < 0 || _list.SelectedIndex >= _settings.QuickReplies.Count
            ? null : _settings.QuickReplies[_list.SelectedIndex];

    /// <summary>
    /// Clamps the requested index. For example, deleting the last of 3 replies calls Fill(2) with 2
    /// items, which selects index 1, and an IndexOf result of -1 becomes 0.
    /// </summary>
    private void Fill(int select)
    {
        _list.Items.Clear();
        foreach (QuickReply q in _settings.QuickReplies) _list.Items.Add(q.Name);
        if (_list.Items.Count == 0)
        {
            _list.Items.Add("No quick replies yet. Press Alt+A to add one.");
            _list.SelectedIndex = 0;
            return;
        }
        _list.SelectedIndex = Math.Clamp(select, 0, _list.Items.Count - 1);
    }

    private void Edit(QuickReply reply)
    {
        bool added = reply == null;
        using var dialog = new QuickReplyEditor(reply ?? new QuickReply());
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Only a new reply is appended. A changed one gets no new entry here.
        if (added) _settings.QuickReplies.Add(dialog.Reply);
        // Sorting happens after the add, so a new reply lands in name order. Fill then selects it
        // wherever it ends up.
        _settings.QuickReplies.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
        _settings.Save();
        Fill(_settings.QuickReplies.IndexOf(dialog.Reply));
        _list.Focus();
    }

    private void Delete()
    {
        QuickReply reply = Selected;
        if (reply == null) return;
        if (MessageBox.Show(this, "Delete the quick reply " + reply.Name + "?", Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // The index is read before removal so that the selection stays at the same position.
        int index = _list.SelectedIndex;
        _settings.QuickReplies.Remove(reply);
        _settings.Save();
        Fill(index);
        _list.Focus();
    }
}

namespace TalkMail;

/// <summary>View, Columns: which of MainForm.AllColumns the message list shows, in what order, and whether it shows columns at all.</summary>
public class ColumnsDialog : FieldDialog
{
    private readonly CheckedListBox _list = new() { Height = 200, CheckOnClick = true };
    private readonly CheckBox _show = new() { Text = "Show colum&ns in the message list (off: one line per message)" };

    public List<string> Columns => _list.CheckedItems.Cast<string>().ToList();
    public bool ShowColumns => _show.Checked;

    public ColumnsDialog(List<string> columns, bool showColumns) : base("Columns")
    {
        AddRow(_show).Checked = showColumns;
        AddField("&Columns (Space shows or hides one):", _list);
        // The columns shown come first, in their order, then the rest.
        foreach (var c in columns.Concat(MainForm.AllColumns.Except(columns))) _list.Items.Add(c, columns.Contains(c));
        AddRow(new Button { Text = "Move &Up" }).Click += (_, _) => MoveBy(-1);
        AddRow(new Button { Text = "Move &Down" }).Click += (_, _) => MoveBy(1);
        AddButtons();
    }

    private void MoveBy(int by)
    {
        int i = _list.SelectedIndex, to = i + by;
        if (i < 0 || to < 0 || to >= _list.Items.Count) return;
        var item = _list.Items[i];
        bool on = _list.GetItemChecked(i);
        _list.Items.RemoveAt(i);
        _list.Items.Insert(to, item);
        _list.SetItemChecked(to, on);
        _list.SelectedIndex = to;
    }
}

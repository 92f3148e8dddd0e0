namespace TalkMail;

/// <summary>A list to choose one entry from: Enter (or the OK button) takes the selected one.</summary>
public class PickDialog : FieldDialog
{
    private readonly ListBox _list = new() { Height = 260 };

    private PickDialog(string title, string label, IList<string> items, int start, string okText, int width) : base(title)
    {
        AddField(label, _list, width);
        _list.Items.AddRange(items.ToArray<object>());
        if (_list.Items.Count > 0) _list.SelectedIndex = Math.Min(start, _list.Items.Count - 1);
        AddButtons(okText);
        _list.DoubleClick += (_, _) => { if (_list.SelectedIndex >= 0) DialogResult = DialogResult.OK; };
    }

    /// <summary>Returns the index of the entry chosen, or -1 if the user cancelled.</summary>
    public static int Pick(IWin32Window owner, string title, string label, IList<string> items, int start = 0, string okText = "OK", int width = 420)
    {
        using var dialog = new PickDialog(title, label, items, start, okText, width);
        return dialog.ShowDialog(owner) == DialogResult.OK ? dialog._list.SelectedIndex : -1;
    }

    /// <summary>
    /// The same list with a New Folder button: makeNew creates one and gives the entry to add and
    /// select, or null. Returns the entry chosen, or null if the user cancelled.
    /// </summary>
    public static string? PickWithNew(IWin32Window owner, string title, string label, IList<string> items, int start, string okText,
        Func<IWin32Window, Task<string?>> makeNew)
    {
        using var dialog = new PickDialog(title, label, items, start, okText, 420);
        dialog.AddRow(new Button { Text = "&New Folder..." }).Click += async (_, _) =>
        {
            if (await makeNew(dialog) is { } made) dialog._list.SelectedIndex = dialog._list.Items.Add(made);
            dialog._list.Focus();
        };
        return dialog.ShowDialog(owner) == DialogResult.OK ? dialog._list.SelectedItem as string : null;
    }
}

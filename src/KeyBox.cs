namespace TalkMail;

/// <summary>A box that takes a key combination: press the keys in it and it shows them; Backspace for none.</summary>
public class KeyBox : TextBox
{
    private Keys _keys;

    public Keys Keys
    {
        get => _keys;
        set { _keys = value; Text = HideKey.Name(value); }
    }

    public KeyBox()
    {
        ReadOnly = true;
        BackColor = SystemColors.Window;
        ShortcutsEnabled = false;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        e.Handled = e.SuppressKeyPress = true;
        // A modifier alone is not a key yet: the combination is taken when its last key goes down.
        if (e.KeyCode == Keys.Back) Keys = Keys.None;
        else if (e.KeyCode is not (Keys.ShiftKey or Keys.ControlKey or Keys.Menu or Keys.LWin or Keys.RWin)) Keys = e.KeyData;
        base.OnKeyDown(e);
    }
}

/// <summary>Chooses another hide-and-show key when the one set is taken.</summary>
public class HideKeyDialog : FieldDialog
{
    private readonly KeyBox _box = new();

    public Keys Keys => _box.Keys;

    public HideKeyDialog(Keys keys) : base("Hide and show key")
    {
        AddField("&Key that hides and shows TalkMail from any program (press the keys here; Backspace for none):", _box).Keys = keys;
        AddButtons();
    }
}

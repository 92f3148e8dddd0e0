namespace TalkMail;

/// <summary>Properties of an account, a message or a contact: the details as text you can read.</summary>
public class PropertiesDialog : FieldDialog
{
    private PropertiesDialog(string title, string general, string details) : base(title)
    {
        // With no headers, General gets the full 420 height. Otherwise the two boxes share it, at
        // 200 and 220.
        var g = AddText("General", general, details.Length > 0 ? 200 : 420);
        g.Width = 640;
        if (details.Length > 0)
        {
            AddText("Details (all the message's headers)", details, 220).Width = 640;
        }
        AddButtons("Close", false);
        // Focus and the caret go to the start of General, so reading begins at the top.
        Shown += (_, _) =>
        {
            g.Focus();
            g.Select(0, 0);
        };
    }

    public static void Show(IWin32Window owner, string title, string general, string details)
    {
        using var d = new PropertiesDialog(title, general, details);
        d.ShowDialog(owner);
    }
}

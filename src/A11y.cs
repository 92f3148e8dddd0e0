using System.Runtime.InteropServices;

namespace TalkMail;

/// <summary>
/// Raises the accessibility state-change event for check boxes, radio buttons and
/// checked list items so that screen readers announce their new state.
/// </summary>
public static class A11y
{
    private const uint EVENT_OBJECT_STATECHANGE = 0x800A;
    private const int OBJID_CLIENT = -4, CHILDID_SELF = 0;

    [DllImport("user32.dll")]
    private static extern void NotifyWinEvent(uint ev, nint hwnd, int objectId, int childId);

    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Control, object?> Seen = new();

    private static void StateChanged(Control c, int child = CHILDID_SELF)
    {
        // Reading Handle would create the window handle, so controls without one are skipped.
        if (!c.IsHandleCreated) return;
        NotifyWinEvent(EVENT_OBJECT_STATECHANGE, c.Handle, OBJID_CLIENT, child);
    }

    /// <summary>Hook a whole window: every CheckBox/RadioButton and CheckedListBox, now and added later.</summary>
    public static void Watch(Control root)
    {
        // Each control is hooked at most once; a second Watch would add duplicate handlers and
        // double announcements. The weak table does not keep disposed controls alive.
        if (Seen.TryGetValue(root, out _)) return;
        Seen.Add(root, root);
        Hook(root);
        // Controls added later, including their nested children, are hooked as they arrive.
        root.ControlAdded += (_, e) =>
        {
            if (e.Control != null) Watch(e.Control);
        };
        // Recurses so that controls inside containers are hooked as well.
        foreach (Control c in root.Controls) Watch(c);
    }

    private static void Hook(Control c)
    {
        switch (c)
        {
            case CheckBox cb:
                cb.CheckedChanged += (_, _) => StateChanged(cb);
                break;
            case RadioButton rb:
                // Fires on deselect too; only the radio that is checked or focused reports.
                rb.CheckedChanged += (_, _) =>
                {
                    if (rb.Checked || rb.Focused) StateChanged(rb);
                };
                break;
            case CheckedListBox list:
                // ItemCheck fires before the item actually changes, so the report is posted
                // to run afterwards. Child ids are 1-based (0 is the control itself).
                list.ItemCheck += (_, e) =>
                {
                    int check = e.Index;
                    list.BeginInvoke(() => StateChanged(list, check + 1));
                };
                break;
        }
    }
}

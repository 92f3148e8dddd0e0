namespace TalkMail;

/// <summary>"Find" in a multi-line edit box: the same text's next place on each Find Next, ignoring case (like Notepad with Match Case off).</summary>
public static class TextFinder
{
    /// <summary>Selects the next match and scrolls to it; false when there is none. Wraps from the top so "Find Next" works like Notepad.</summary>
    public static bool FindNext(TextBoxBase box, string what)
    {
        if (what.Length == 0)
        {
            return false;
        }
        var text = box.Text;
        // from the end of the selection, or just past the start of a selected match
        var from = Math.Min(box.SelectionStart + Math.Max(box.SelectionLength, 0), text.Length);
        if (box.SelectionLength > 0
            && string.Equals(box.SelectedText, what, StringComparison.CurrentCultureIgnoreCase))
        {
            // Starting one past a selected match finds overlapping ones. With "aaaa" and "aa"
            // selected at 0, the next match is at 1.
            from = box.SelectionStart + 1;
        }
        // This always searches forward first. The wrap below finds the first match from the top.
        var at = text.IndexOf(what, Math.Min(from, text.Length), StringComparison.CurrentCultureIgnoreCase);
        if (at < 0)
        {
            at = text.IndexOf(what, StringComparison.CurrentCultureIgnoreCase);   // wrap round
        }
        if (at < 0)
        {
            return false;
        }
        box.Select(at, what.Length);
        box.ScrollToCaret();
        return true;
    }
}

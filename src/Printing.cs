using System.Drawing.Printing;


namespace TalkMail;

/// <summary>Printing messages, each starting on a new page, on the printer chosen in the print dialog.</summary>
public static class Printing
{
    /// <summary>Prints each of the messages, in order.</summary>
    public static void Print(IWin32Window owner, string title, List<string> messages)
    {
        using var doc = new PrintDocument { DocumentName = title };
        using var dialog = new PrintDialog { Document = doc, UseEXDialog = true };
        if (dialog.ShowDialog(owner) != DialogResult.OK)
        {
            return;
        }
        // One font serves every page. It is disposed in finally, after Print has drawn all pages.
        var font = new Font("Segoe UI", 11f);
        var index = 0;
        // State carried between PrintPage calls: the current message's index and its unprinted
        // rest.
        string remaining = messages.Count > 0 ? messages[0] : "";
        doc.PrintPage += (_, e) =>
        {
            var g = e.Graphics!;
            var area = e.MarginBounds;
            // LineLimit keeps half-shown lines off the page, and word trimming breaks between
            // words.
            var format = new StringFormat(StringFormatFlags.LineLimit) { Trimming = StringTrimming.Word };
            // shown is the number of characters that fit. The rest goes on later pages.
            g.MeasureString(remaining, font, area.Size, format, out int shown, out int _);
            g.DrawString(remaining[..shown], font, Brushes.Black, area, format);
            // Leading line breaks are dropped so the next page doesn't start blank.
            remaining = remaining[shown..].TrimStart('\r', '\n');
            if (remaining.Length > 0)
            {
                e.HasMorePages = true;                    // the rest of the same message, on the next page
                return;
            }
            if (++index < messages.Count)
            {
                remaining = messages[index];
                e.HasMorePages = true;                    // the next message starts on a new page
                return;
            }
            e.HasMorePages = false;
        };
        try
        {
            doc.Print();
            // The owner must be a Control for this cast. Speech follows only a Print that didn't
            // throw.
            ScreenReader.Speak((Control)owner, messages.Count == 1
                ? "Sent to the printer."
                : $"{messages.Count} messages sent to the printer.", interrupt: true);
        }
        catch (Exception e)
        {
            MessageBox.Show(owner, "Couldn't print: " + e.Message, "Print");
        }
        finally
        {
            font.Dispose();
        }
    }
}

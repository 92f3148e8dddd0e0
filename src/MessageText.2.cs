using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using MailKit;
using MimeKit;

namespace TalkMail;

/// <summary>
/// MIME body cleanup and the plain-text layout the message list and the reading
/// view speak. No UI of its own: the rules are here, testable, and the screen-reader
/// order (sender, recipients, date, subject) lives in exactly one place.
/// </summary>
public static partial class MessageText
{
    /// <summary>
    /// The body as one plain-text block ready to show. Plain text wins; otherwise the
    /// HTML is stripped down. Links stay, written as text then (url).
    /// </summary>
    public static string Body(MimeMessage m)
    {
        // A plain-text part wins even when HTML is present; an empty string means neither body had
        // any text.
        if (!string.IsNullOrWhiteSpace(m.TextBody))
            return Normalize(m.TextBody);
        if (!string.IsNullOrWhiteSpace(m.HtmlBody))
            return HtmlToText(m.HtmlBody);
        return "";
    }

    /// <summary>
    /// Every kind of line ending becomes CRLF. CRLF is first folded to LF so it is not doubled:
    /// "a\r\nb\rc" gives "a\r\nb\r\nc". Trailing whitespace is trimmed.
    /// </summary>
    public static string Normalize(string text) =>
        text.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", "\r\n").TrimEnd();

    /// <summary>
    /// HTML to readable text. Newsletters are mostly nested tables with the words in the
    /// middle, so this does not work block by block: the tags only ever turn into line
    /// breaks or disappear, and everything else is removed or decoded.
    /// </summary>
    public static string HtmlToText(string html)
    {
        // Done first so style and script text, and any anchor or break inside a comment, never
        // reach the passes below.
        var s = HiddenParts().Replace(html, "");
        // Runs before Tags strips the anchor, because the href is only there to read while the tag
        // is still whole. Only http or https links get the "(url)" suffix, and a label that equals
        // the href is not said twice.
        s = Links().Replace(s, m =>
        {
            var href = WebUtility.HtmlDecode(m.Groups[1].Value).Trim();
            var label = WebUtility.HtmlDecode(Tags().Replace(m.Groups[2].Value, "")).Trim();
            return href.StartsWith("http", StringComparison.OrdinalIgnoreCase) && label.Length > 0 && label != href
                ? label + " (" + href + ")"
                : label.Length > 0 ? label : href;
        });
        s = LineBreaks().Replace(s, "\n"); // <br> is a newline...
        // Must run after LineBreaks and before Tags: once the tags are stripped there is nothing
        // left to mark a paragraph, and the blank-line pass below squeezes any run of breaks down
        // to one empty line.
        s = BlockEnds().Replace(s, "\n\n"); // ...and a block that ends starts a paragraph
        s = ListItems().Replace(s, "\n- ");
        s = Tags().Replace(s, "");
        // Decoding comes after tag removal, so an encoded "&lt;b&gt;" stays visible as "<b>" text
        // and is not taken for a tag.
        s = WebUtility.HtmlDecode(s).Replace('\u00A0', ' '); // non-breaking space is just a space
        var lines = s.Replace("\r", "").Split('\n').Select(l => Spaces().Replace(l, " ").Trim());
        var sb = new StringBuilder();
        int blank = 0;
        foreach (var l in lines)
        {
            // Leading blank lines are dropped and any run of blanks keeps only the first, so
            // "a\n\n\n\nb" comes out as "a", one empty line, "b".
            if (l.Length == 0 && (++blank > 1 || sb.Length == 0))
                continue;
            if (l.Length > 0)
                blank = 0;
            sb.Append(l).Append("\r\n");
        }
        return sb.ToString().TrimEnd();
    }

    public static string Addresses(InternetAddressList list) =>
        string.Join("; ", list.Mailboxes.Select(a =>
            string.IsNullOrWhiteSpace(a.Name) ? a.Address : a.Name + " <" + a.Address + ">"));

    /// <summary>The addressees as just their names, for a "To:" line that will be spoken.</summary>
    public static string ShortAddresses(InternetAddressList? list) =>
        list == null ? "" : string.Join(", ", list.Mailboxes.Select(a => string.IsNullOrWhiteSpace(a.Name) ? a.Address : a.Name));

    /// <summary>
    /// Today shows the time only, yesterday shows a word and the time, this year drops the year and
    /// anything older drops the time.
    /// </summary>
    public static string Date(DateTimeOffset date)
    {
        var d = date.ToLocalTime();
        var today = DateTime.Today;
        if (d.Date == today) return d.ToString("t");
        if (d.Date == today.AddDays(-1)) return "Yesterday " + d.ToString("t");
        // Formats ending in "t" follow the current culture; the literal patterns use fixed month
        // and time forms.
        return d.Year == today.Year ? d.ToString("MMM d, h:mm tt") : d.ToString("MMM d, yyyy");
    }

    /// <summary>
    /// The files that count as attachments: parts marked as attachments, plus parts with
    /// a file name that are not text.
    /// </summary>
    public static IEnumerable<MimeEntity> AttachmentsOf(MimeMessage m) =>
        m.BodyParts.Where(p => p.IsAttachment || p is MimePart mp && !string.IsNullOrEmpty(mp.FileName)
            && p.ContentType.MediaType != "text");

    /// <summary>
    /// index is the part's position in the attachment list, so an unnamed third part is read as
    /// "attachment 3".
    /// </summary>
    public static string AttachmentName(MimeEntity e, int index) => e switch
    {
        MimePart part when !string.IsNullOrWhiteSpace(part.FileName) => part.FileName!,
        MessagePart msg => (msg.Message?.Subject is {Length: > 0} s ? s : "attached message") + ".eml",
        _ => $"attachment {index + 1}",
    };

    /// <summary>
    /// "From: name, address" or just the one there is when the other is missing or the
    /// same, so there is exactly one place that says it.
    /// </summary>
    public static string FromLine(string name, string address) =>
        "From: " + (name.Length > 0 && address.Length > 0 && name != address ? name + ", " + address
            : name.Length > 0 ? name : address);

    /// <summary>
    /// The message for the reading view: the headers and the body as one block of text,
    /// because the body edit is the only thing there to read and the screen reader has to
    /// hear the sender before it hears the first line.
    /// </summary>
    public static string ForReading(MessageView v, bool showRecipients, bool hideQuoteMarks)
    {
        var sb = new StringBuilder();
        sb.Append(FromLine(v.FromName, v.FromAddress)).Append("\r\n");
        if (showRecipients && v.To.Length > 0) sb.Append("To: ").Append(v.To).Append("\r\n");
        if (showRecipients && v.Cc.Length > 0) sb.Append("Cc: ").Append(v.Cc).Append("\r\n");
        if (v.Date.Length > 0) sb.Append("Date: ").Append(v.Date).Append("\r\n");
        sb.Append("Subject: ").Append(v.Subject.Length > 0 ? v.Subject : "(no subject)").Append("\r\n");
        if (v.Attachments.Count > 0)
            sb.Append(v.Attachments.Count == 1 ? "1 attachment: " : $"{v.Attachments.Count} attachments: ")
                .Append(string.Join(", ", v.Attachments)).Append(" (Ctrl+S to open or save)\r\n");
        // The empty line keeps the headers apart from the first line of the body.
        sb.Append("\r\n");
        // Quote marks are removed per line, because the pattern is anchored to the start of a
        // line.
        foreach (var text in v.Text.Split("\r\n"))
            sb.Append(hideQuoteMarks ? QuoteMarks().Replace(text, "") : text).Append("\r\n");
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// The URL on this line that column falls inside, or the first one there is. Open and
    /// copy both act on a whole line, which is wrong on a line with several links in a row.
    /// </summary>
    public static string? LinkAt(string line, int column)
    {
        var found = Url().Matches(line);
        // The end bound is inclusive, so a caret just past the last character still counts as on
        // the link. If no link spans the column, the first one on the line is used; null is
        // returned only when the line has none.
        return found.FirstOrDefault(u => column >= u.Index && column <= u.Index + u.Length)?.Value
            ?? found.FirstOrDefault()?.Value;
    }

    /// <summary>
    /// The message as a quote block: a blank line, who wrote it and when, then every line
    /// of it in quote marks. Used for replying and forwarding, which mean the same thing
    /// to a screen reader: give me the words with where they came from on them.
    /// </summary>
    public static string Quote(MimeMessage m, bool marks)
    {
        var who = m.From.Mailboxes.FirstOrDefault() is { } f
            ? string.IsNullOrWhiteSpace(f.Name) ? f.Address : f.Name
            : "someone";
        var sb = new StringBuilder("\r\n\r\nOn ")
            .Append(m.Date.ToLocalTime().ToString("f")).Append(", ").Append(who).Append(" wrote:\r\n");
        // Without marks, existing quote marks are also stripped, so nested replies read as plain
        // lines.
        foreach (var text in Body(m).Split("\r\n"))
            sb.Append(marks ? "> " + text : QuoteMarks().Replace(text, "")).Append("\r\n");
        return sb.ToString();
    }

    /// <summary>The quote marks at the start of a line, so they can be taken back out again.</summary>
    [GeneratedRegex(@"^(\s*>)+ ?")]
    private static partial Regex QuoteMarks();

    public static string ForwardHeader(MimeMessage m) =>
        "\r\n\r\n---------- Forwarded message ----------\r\n" +
        "From: " + Addresses(m.From) + "\r\n" +
        $"Date: {m.Date.ToLocalTime():f}\r\n" +
        "Subject: " + m.Subject + "\r\n" +
        (m.To.Count > 0 ? "To: " + Addresses(m.To) + "\r\n" : "") +
        (m.Cc.Count > 0 ? "Cc: " + Addresses(m.Cc) + "\r\n" : "") +
        "\r\n" + Body(m) + "\r\n";

    /// <summary>
    /// The check ignores case, so "RE: hi" is left alone for "Re". A null or empty subject gives
    /// just the prefix, with no trailing space.
    /// </summary>
    public static string WithPrefix(string prefix, string? subject) =>
        (subject ?? "").StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? subject ?? "" : (prefix + " " + subject).TrimEnd();

    /// <summary>
    /// A folder's name for the Go menu, with the server's prefixes taken off.
    /// </summary>
    public static string FolderName(IMailFolder f)
    {
        // The bare inbox is matched by itself because the loop below only removes "INBOX" when a
        // separator follows it.
        if (f.FullName.Equals("INBOX", StringComparison.OrdinalIgnoreCase))
            return "Inbox";
        var name = f.FullName;
        // Each prefix is taken off at most once, in this order, so "[Gmail]/Sent Mail" becomes
        // "Sent Mail" and "INBOX.Work" with "." as separator becomes "Work".
        foreach (var prefix in new[] { "[Gmail]", "[Google Mail]", "INBOX" })
            if (name.StartsWith(prefix + f.DirectorySeparator, StringComparison.OrdinalIgnoreCase))
                name = name[(prefix.Length + 1)..];

        return name.Replace(f.DirectorySeparator.ToString(), " / ");
    }

    /// <summary>Whole elements that carry no readable text, to be dropped before anything else looks at the tags.</summary>
    [GeneratedRegex(@"<(head|style|script|title)\b[^>]*>.*?</\1\s*>|<!--.*?-->", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex HiddenParts();
    [GeneratedRegex(@"<a\b[^>]*?href\s*=\s*[""']([^""']*)[""'][^>]*>(.*?)</a\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex Links();
    [GeneratedRegex(@"<br\s*/?>", RegexOptions.IgnoreCase)] private static partial Regex LineBreaks();
    [GeneratedRegex(@"</(p|div|h[1-6]|tr|table|ul|ol|blockquote)\s*>", RegexOptions.IgnoreCase)] private static partial Regex BlockEnds();
    [GeneratedRegex(@"<li\b[^>]*>", RegexOptions.IgnoreCase)] private static partial Regex ListItems();
    [GeneratedRegex(@"<[^>]+>")] private static partial Regex Tags();
    [GeneratedRegex(@"[ \t]+")] private static partial Regex Spaces();
    /// <summary>
    /// The final class stops trailing sentence punctuation and a closing bracket from being taken
    /// as part of the URL.
    /// </summary>
    [GeneratedRegex(@"\bhttps?://[^\s<>""'()]+[^\s<>""'.,;:!?()\]]", RegexOptions.IgnoreCase)]
    private static partial Regex Url();
}

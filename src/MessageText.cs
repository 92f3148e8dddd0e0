using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using MimeKit;

namespace TalkMail;

/// <summary>
/// Converts MIME messages into the plain text the reading view shows.  A message is
/// a structure of parts; the reading view wants text.  TextBody is used where it exists;
/// otherwise the HTML body is flattened: block breaks as line breaks, links kept as text
/// with their targets, every tag removed and the entities decoded.
/// </summary>
public static partial class MessageText
{
    public static string Body(MimeMessage m)
    {
        // Plain text wins even when an HTML body exists; both empty or whitespace give "".
        if (!string.IsNullOrWhiteSpace(m.TextBody))
            return Normalize(m.TextBody);
        if (!string.IsNullOrWhiteSpace(m.HtmlBody))
            return HtmlToText(m.HtmlBody);
        return "";
    }

    // The reading text box shows CR LF lines; decoded plain-text bodies often have bare
    // LF endings, which show as running onto the next line.
    public static string Normalize(string text) =>
        text.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", "\r\n").TrimEnd();

    public static string HtmlToText(string html)
    {
        // Hidden parts go first, or the text of style sheets and scripts would survive tag removal
        // as body text.
        string text = HiddenParts().Replace(html, "");
        // Links keep their target: a message showing "click here" and nothing else is of
        // no use.  Where the target is no web address, or the text is empty or the same
        // as the target, only one of them stays.
        text = Links().Replace(text, m =>
        {
            string target = WebUtility.HtmlDecode(m.Groups[1].Value).Trim();
            string shown = WebUtility.HtmlDecode(Tags().Replace(m.Groups[2].Value, "")).Trim();
            // Only web targets are shown in brackets; for mailto: and the like the text alone
            // stays. Text "Offer" with a web target gives "Offer (target)"; empty text gives the
            // bare target.
            if (!target.StartsWith("http", StringComparison.OrdinalIgnoreCase) || shown.Length == 0 || shown == target)
                return shown.Length > 0 ? shown : target;
            return shown + " (" + target + ")";
        });
        // Line breaks and block ends become newlines before Tags strips every tag; after that no
        // structure is left.
        text = LineBreaks().Replace(text, "\n");
        // List items are indented two spaces per nesting level, written as \u0001 until the lines
        // below have been trimmed. The lists' end tags are still there, so each nested list ends
        // where it should.
        text = NumberLists(text, (number, depth) =>
            "\n" + new string('\u0001', 2 * depth) + (number ?? "-") + " ");
        text = BlockEnds().Replace(text, "\n\n");
        // Entities are decoded only after the tags are gone, so an encoded "&lt;b&gt;" comes out
        // as a literal "<b>" rather than being stripped.
        text = Tags().Replace(text, "");
        // No-break spaces become ordinary spaces so the Spaces pass can collapse and trim them.
        text = WebUtility.HtmlDecode(text).Replace('\u00A0', ' ');
        var sb = new StringBuilder();
        int blanks = 0;
        foreach (string line in text.Replace("\r", "").Split('\n').Select(l => Spaces().Replace(l, " ").Trim()))
        {
            if (line.Length == 0)
            {
                // A run of blank lines becomes one, and blank lines before the first text line are
                // dropped.
                if (++blanks <= 1 && sb.Length > 0) sb.Append("\r\n");
                continue;
            }
            blanks = 0;
            sb.Append(line).Append("\r\n");
        }
        return sb.ToString().TrimEnd().Replace('\u0001', ' ');
    }

    public static string Addresses(InternetAddressList list) =>
        string.Join("; ", list.Mailboxes.Select(a =>
            string.IsNullOrWhiteSpace(a.Name) ? a.Address : a.Name + " <" + a.Address + ">"));

    public static string ShortAddresses(InternetAddressList? list) =>
        list == null ? "" : string.Join(", ", list.Mailboxes.Select(a =>
            string.IsNullOrWhiteSpace(a.Name) ? a.Address : a.Name));

    public static string Date(DateTimeOffset date)
    {
        // Compared on local calendar dates: today shows the time only, yesterday "Yesterday" and
        // the time, earlier this year month, day and time, older mail month, day and year.
        DateTimeOffset local = date.ToLocalTime();
        DateTime today = DateTime.Today;
        if (local.Date == today) return local.ToString("t");
        if (local.Date == today.AddDays(-1)) return "Yesterday " + local.ToString("t");
        if (local.Year == today.Year) return local.ToString("MMM d, h:mm tt");
        return local.ToString("MMM d, yyyy");
    }

    // Parts with a file name count as well as those marked as attachments.
    public static IEnumerable<MimeEntity> AttachmentsOf(MimeMessage m) =>
        m.BodyParts.Where(p => p.IsAttachment || (p is MimePart part && !string.IsNullOrEmpty(part.FileName)
                                                  && p.ContentType.MediaType != "text"));

    /// <summary>
    /// index is zero-based: the third unnamed part is "attachment 3". An attached message is named
    /// by its subject plus ".eml".
    /// </summary>
    public static string AttachmentName(MimeEntity e, int index) =>
        e is MimePart part && !string.IsNullOrWhiteSpace(part.FileName)
            ? part.FileName
            : (e is MessagePart mp ? (mp.Message?.Subject is { Length: > 0 } s ? s : "attached message") + ".eml"
                                   : $"attachment {index + 1}");

    // The address follows the name, separated by a comma.
    public static string FromLine(string name, string address) =>
        "From: " + (name.Length > 0 && address.Length > 0 && name != address ? name + ", " + address
                    : name.Length > 0 ? name : address);

    // What the message window shows in place of the header boxes.  The text is taken as
    // it is: reading it must show what the sender sent, unlike the safer web rendering.
    public static string ForReading(MessageView v, bool showRecipients, bool hideQuoteMarks)
    {
        var sb = new StringBuilder();
        sb.Append(FromLine(v.FromName, v.FromAddress)).Append("\r\n");
        if (showRecipients && v.To.Length > 0) sb.Append("To: ").Append(v.To).Append("\r\n");
        if (showRecipients && v.Cc.Length > 0) sb.Append("Cc: ").Append(v.Cc).Append("\r\n");
        if (v.Date.Length > 0) sb.Append("Date: ").Append(v.Date).Append("\r\n");
        sb.Append("Subject: ").Append(v.Subject.Length > 0 ? v.Subject : "(no subject)").Append("\r\n");
        if (v.Attachments.Count > 0)
            sb.Append(v.Attachments.Count == 1 ? "1 attachment: "
                                               : $"{v.Attachments.Count} attachments: ")
              .Append(string.Join(", ", v.Attachments))
              .Append(" (Ctrl+Shift+S to open or save)\r\n");
        sb.Append("\r\n");
        foreach (string line in v.Text.Split("\r\n"))
            sb.Append(hideQuoteMarks ? QuoteMarks().Replace(line, "") : line).Append("\r\n");
        return sb.ToString().TrimEnd();
    }

    // The link at a column of a line, else the first link on the line: web addresses and
    // email addresses (as mailto:) in the order they appear.  An email inside a web
    // address is part of that address.
    public static string? LinkAt(string line, int column)
    {
        var links = Url().Matches(line).Cast<Match>().Select(m => (Start: m.Index, Length: m.Length, Target: m.Value))
            .Concat(Email().Matches(line).Cast<Match>()
                .Where(m => !Url().Matches(line).Cast<Match>().Any(u => m.Index >= u.Index && m.Index < u.Index + u.Length))
                .Select(m => (Start: m.Index, Length: m.Length, Target: "mailto:" + m.Value)))
            .OrderBy(l => l.Start)
            .ToList();
        if (links.Count == 0) return null;
        // A default tuple has a null Target, so a column on no link falls through to the first
        // link. The end is inclusive: a caret just after a link's last character still counts as
        // on it.
        return links.FirstOrDefault(l => column >= l.Start && column <= l.Start + l.Length).Target ?? links[0].Target;
    }

    private static readonly Regex UrlRegex = new(@"\bhttps?://[^\s<>""'()]+[^\s<>""'.,;:!?()\]]", RegexOptions.IgnoreCase);
    private static Regex Url() => UrlRegex;
    private static readonly Regex EmailRegex = new(@"\b[A-Za-z0-9._%+'\-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}\b");
    private static Regex Email() => EmailRegex;

    // Follows every bare email address in the page with a mailto: link labelled "Send mail
    // to <address>".  Addresses already inside a link are left as the sender wrote them.
    private static string SendMailLinks(string html)
    {
        var sb = new StringBuilder();
        int insideLink = 0;
        // The capturing group makes Split keep the tags as tokens, so tags and text alternate.
        // Tags are copied whole, so addresses inside attributes are never linked.
        foreach (string token in Regex.Split(html, @"(<[^>]*>)"))
        {
            if (token.StartsWith('<'))
            {
                if (Regex.IsMatch(token, @"^<a\b", RegexOptions.IgnoreCase)) insideLink++;
                else if (Regex.IsMatch(token, @"^</a\s*>", RegexOptions.IgnoreCase))
                    insideLink = Math.Max(0, insideLink - 1);
                sb.Append(token);
            }
            else if (insideLink > 0)
                sb.Append(token);
            else
                sb.Append(Email().Replace(token,
                    m => $"{m.Value} (<a href=\"mailto:{m.Value}\">Send mail to {m.Value}</a>)"));
        }
        return sb.ToString();
    }

    // New-message templates: a marked quote for replies — every line beginning with "> "
    // — and the original header block for forwarding.
    public static string Quote(MimeMessage m, bool marks)
    {
        var sb = new StringBuilder();
        sb.Append("\r\n\r\n----- Original Message -----\r\n")
          .Append("From: ").Append(Addresses(m.From)).Append("\r\n")
          .Append("To: ").Append(Addresses(m.To)).Append("\r\n");
        // To is always written, even empty, unlike in ForwardHeader; Cc only when present.
        if (m.Cc.Count > 0) sb.Append("Cc: ").Append(Addresses(m.Cc)).Append("\r\n");
        sb.Append("Sent: ").Append(m.Date.ToLocalTime().ToString("F")).Append("\r\n")
          .Append("Subject: ").Append(m.Subject).Append("\r\n\r\n");
        foreach (string line in Body(m).Split("\r\n"))
            sb.Append(marks ? "> " + line : QuoteMarks().Replace(line, "")).Append("\r\n");
        return sb.ToString();
    }

    // The leading quote marks of a line, every level of them: mail that replies to mail
    // arrives with the ancestors quoted, every level adding a ">".
    private static readonly Regex QuoteMarksRegex = new(@"^(\s*>)+ ?");
    private static Regex QuoteMarks() => QuoteMarksRegex;

    public static string ForwardHeader(MimeMessage m) =>
        "\r\n\r\n----- Original Message -----\r\n" +
        $"From: {Addresses(m.From)}\r\n" +
        (m.To.Count > 0 ? $"To: {Addresses(m.To)}\r\n" : "") +
        (m.Cc.Count > 0 ? $"Cc: {Addresses(m.Cc)}\r\n" : "") +
        $"Sent: {m.Date.ToLocalTime():F}\r\n" +
        $"Subject: {m.Subject}\r\n\r\n" + Body(m) + "\r\n";

    /// <summary>
    /// The message as a printer would lay it out: the header block followed by the body, as
    /// a browser (or its print preview) can show.  The header block matches the reading
    /// view — the recipients when they are shown, then Date and the attachment note.  The
    /// body is the sanitised HTML part when there is one (so the layout of an HTML mail,
    /// tables and all, survives), otherwise the plain text in a pre block.  Scripts and
    /// the like are removed by SafeHtml.
    /// </summary>
    public static string ForWebPage(MessageView v, bool showRecipients, bool pictures,
                                    float fontSize, bool sendMailLinks = true)
    {
        static string E(string s) => WebUtility.HtmlEncode(s);

        // Every bare email address gets a "Send mail to <address>" link (links already
        // written in the body are kept).
        string Links(string s) => sendMailLinks ? SendMailLinks(s) : s;
        var sb = new StringBuilder();
        // The X-UA-Compatible meta asks an Internet Explorer based browser control for its newest
        // document mode.
        sb.Append("<!DOCTYPE html><html><head><meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\">" +
                  "<meta charset=\"utf-8\">")
          .Append("<title>").Append(E(v.Subject.Length > 0 ? v.Subject : "(no subject)")).Append("</title>")
          .Append($"<style>body{{font-family:'Segoe UI',Arial,sans-serif;font-size:{fontSize.ToString(CultureInfo.InvariantCulture)}pt;margin:8px}} " +
                  $".tm-head p{{margin:2px 0}} pre{{white-space:pre-wrap;font-family:inherit}}</style>")
          .Append("</head><body><div class=\"tm-head\">")
          .Append("<h1 style=\"font-size:1.25em\">")
          .Append(E(v.Subject.Length > 0 ? v.Subject : "(no subject)")).Append("</h1>")
          .Append("<p>From: ")
          .Append(E(v.FromName.Length > 0 && v.FromAddress.Length > 0 && v.FromName != v.FromAddress
                    ? v.FromName + ", " + v.FromAddress
                    : v.FromName.Length > 0 ? v.FromName : v.FromAddress));
        // The From link needs an "@" in the address; its label is the name when there is one.
        if (sendMailLinks && v.FromAddress.Contains('@'))
            sb.Append(" (<a href=\"mailto:").Append(E(v.FromAddress)).Append("\">Send mail to ")
              .Append(E(v.FromName.Length > 0 ? v.FromName : v.FromAddress)).Append("</a>)");
        sb.Append("</p>");
        // Encoded first, then linked: the markup SendMailLinks adds must not be encoded itself.
        if (showRecipients && v.To.Length > 0) sb.Append("<p>To: ").Append(Links(E(v.To))).Append("</p>");
        if (showRecipients && v.Cc.Length > 0) sb.Append("<p>Cc: ").Append(Links(E(v.Cc))).Append("</p>");
        if (v.Date.Length > 0) sb.Append("<p>Date: ").Append(E(v.Date)).Append("</p>");
        if (v.Attachments.Count > 0)
            sb.Append("<p>").Append(v.Attachments.Count == 1 ? "1 attachment: "
                                                             : $"{v.Attachments.Count} attachments: ")
              .Append(E(string.Join(", ", v.Attachments)))
              .Append(" (Ctrl+Shift+S to open or save)</p>");
        sb.Append("</div><hr>");
        if (v.Html != null)
            sb.Append(Links(SafeHtml(v.Html, pictures)));
        else
            sb.Append("<pre>")
              .Append(Links(Url().Replace(E(v.Text), m => $"<a href=\"{m.Value}\">{m.Value}</a>")))
              .Append("</pre>");
        sb.Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>A plain-text document in the same viewer style as ForWebPage, with the
    /// text shown in a pre block.</summary>
    public static string TextAsWebPage(string text, float fontSize) =>
        "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Preview</title>" +
        $"<style>body{{font-family:'Segoe UI',Arial,sans-serif;font-size:{fontSize.ToString(CultureInfo.InvariantCulture)}pt;margin:8px}} " +
        $"pre{{white-space:pre-wrap;font-family:inherit}}</style></head><body><pre>" +
        WebUtility.HtmlEncode(text) + "</pre></body></html>";

    /// <summary>
    /// Numbers list items by hand.  Every list item is written by <paramref name="item"/>,
    /// given its number ("1.", "b.", ...; null in an unnumbered list) and its nesting depth.
    /// <paramref name="listTag"/>, when given, rewrites the opening and closing tags of the
    /// lists themselves and is told whether the list is ordered.
    /// </summary>
    internal static string NumberLists(string html, Func<string?, int, string> item,
                                       Func<string, bool, string>? listTag = null)
    {
        // Each open list is [ordered, next item number, number type].
        var stack = new List<(bool Ordered, int Next, string Type)>();
        return ListTags().Replace(html, m =>
        {
            bool close = m.Groups[1].Value == "/";
            string tag = m.Groups[2].Value.ToLowerInvariant();
            string attrs = m.Groups[3].Value;
            if (tag is "ol" or "ul")
            {
                // A closing list tag with no open list pops nothing and is passed through.
                if (close) { if (stack.Count > 0) stack.RemoveAt(stack.Count - 1); return listTag?.Invoke(m.Value, false) ?? m.Value; }
                int start = int.TryParse(Attr(attrs, "start"), out var s) ? s : 1;
                string type = Attr(attrs, "type") ?? "1";
                stack.Add((tag == "ol", start, type));
                return listTag?.Invoke(m.Value, tag == "ol") ?? m.Value;
            }
            if (close) return m.Value;
            // An item outside any list is still written, unnumbered at depth 0.
            if (stack.Count == 0) return item(null, 0);
            var top = stack[^1];
            // Depth counts enclosing lists from 0, so in the text view top-level items get no
            // indent and each nested level two more spaces.
            if (!top.Ordered) return item(null, stack.Count - 1);
            // An explicit value="n" on an item sets the number; otherwise the list carries on.
            int n = int.TryParse(Attr(attrs, "value"), out var v) ? v : top.Next;
            // The list carries on from the item just written: value="5" followed by a bare item
            // gives 5, then 6.
            stack[^1] = top with { Next = n + 1 };
            return item(ListNumber(n, top.Type) + ".", stack.Count - 1);
        });
    }

    // One attribute's value out of a tag's attributes, whichever quotes or none it is written with.
    private static string? Attr(string attrs, string name)
    {
        var m = Regex.Match(attrs, @"\b" + name + @"\s*=\s*(""([^""]*)""|'([^']*)'|([^\s>]+))", RegexOptions.IgnoreCase);
        return m.Success ? (m.Groups[2].Success ? m.Groups[2].Value
                          : m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Value).Trim() : null;
    }

    // n in the list's numbering style; the number types the clients produce (1, a, A, i, I) only.
    private static string ListNumber(int n, string type)
    {
        // Letters and Roman numerals have no zero or negatives, so such numbers (from start="0",
        // say) stay as digits.
        if (n < 1 || type == "1") return n.ToString();
        if (type == "a" || type == "A")
        {
            string letters = "";
            // Bijective base 26, not plain base 26: 1 gives a, 26 z, 27 aa, 52 az, 53 ba.
            for (int x = n; x > 0; x = (x - 1) / 26) letters = (char)('a' + (x - 1) % 26) + letters;
            return type == "A" ? letters.ToUpperInvariant() : letters;
        }
        if (type == "i" || type == "I")
        {
            (int, string)[] roman = { (1000, "m"), (900, "cm"), (500, "d"), (400, "cd"), (100, "c"), (90, "xc"),
                                      (50, "l"), (40, "xl"), (10, "x"), (9, "ix"), (5, "v"), (4, "iv"), (1, "i") };
            string r = "";
            int m = n;
            // Greedy over descending values, subtractive pairs included: 14 gives xiv, 1994
            // mcmxciv.
            foreach (var (v, c) in roman)
                while (m >= v) { r += c; m -= v; }
            return type == "I" ? r.ToUpperInvariant() : r;
        }
        return n.ToString();
    }

    /// <summary>
    /// Ordered lists lose the browser's own markers because their numbers are written into the
    /// items; unordered lists keep their bullets.
    /// </summary>
    private static string NumberListsForWeb(string html) =>
        NumberLists(html,
            (number, _) => number == null ? "<li>" : "<li><span class=\"tm-num\">" + number + "</span> ",
            (tag, ordered) => ordered ? AddStyle(tag, "list-style-type:none") : tag);

    // Adds a style declaration to a tag that may already carry a style attribute.
    private static string AddStyle(string tag, string css)
    {
        // An existing style has trailing spaces and semicolons trimmed before the new declaration:
        // "color:red; " becomes "color:red;list-style-type:none". Without one, the attribute goes
        // at the tag's end, a closing "/>" becoming ">".
        var m = Regex.Match(tag, @"\bstyle\s*=\s*([""'])(.*?)\1", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        return m.Success
            ? tag.Remove(m.Groups[2].Index, m.Groups[2].Length).Insert(m.Groups[2].Index, m.Groups[2].Value.TrimEnd(' ', ';') + ";" + css)
            : Regex.Replace(tag, @"\s*/?>$", " style=\"" + css + "\">");
    }

    // HTML mail carries a complete document; the part worth showing is its body, with the
    // active content removed: scripts, frames, forms and embedded objects, event-handler
    // attributes and script links.  Pictures from the web stay behind the Show pictures
    // switch.
    private static string SafeHtml(string html, bool pictures)
    {
        // Greedy: from the first body tag to the last closing body tag. Without a body tag the
        // whole input is used.
        var bodyMatch = Regex.Match(html, @"<body\b[^>]*>(.*)</body\s*>",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        string body = bodyMatch.Success ? bodyMatch.Groups[1].Value : html;
        // Paired elements go with their content, then single tags; the filtering converter catches
        // what these patterns miss.
        body = Regex.Replace(body, @"<(script|iframe|frame|frameset|object|embed|applet|form|style|head|title|base|meta|link)\b[^>]*>.*?</\1\s*>",
            "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        body = Regex.Replace(body, @"<(script|iframe|frame|object|embed|applet|base|meta|link|input|button|select|textarea)\b[^>]*/?>",
            "", RegexOptions.IgnoreCase);
        // Event-handler attributes and script links, and whatever of the above the patterns
        // miss, go in a pass over the parsed markup:
        var converter = new MimeKit.Text.HtmlToHtml
        {
            FilterHtml = true,
            FilterComments = true,
            HtmlTagCallback = FilterTag
        };
        body = converter.Convert(body);
        // And no target="_top" (or any other): the document is already at the top, and a
        // message that claims it is not gets to navigate the whole application frame away.
        body = Regex.Replace(body, @"(<(?:a|area)\b[^>]*?)\s+target\s*=\s*(""[^""]*""|'[^']*'|[^\s>]+)", "$1",
            RegexOptions.IgnoreCase);
        if (!pictures)
        {
            // Only the web's pictures: the message's own pictures are kept.
            body = Regex.Replace(body, @"(?<=<img\b[^>]*)\s(src|srcset)\s*=\s*([""'])\s*https?:[^""']*\2",
                "", RegexOptions.IgnoreCase);
            // Web url(...) references in CSS become none, so style values load nothing from the
            // web.
            body = Regex.Replace(body, @"url\(\s*['""]?https?:[^)]*\)", "none", RegexOptions.IgnoreCase);
            body = Regex.Replace(body, @"\sbackground\s*=\s*([""'])\s*https?:[^""']*\1", "",
                RegexOptions.IgnoreCase);
        }
        // Numbering runs on the filtered markup, so the spans and styles it adds never pass
        // through the filter.
        return NumberListsForWeb(body);
    }

    // Writes a parsed tag without active content: the tags above go (those with content
    // along with it), event-handler attributes are dropped and script links become "#".
    private static void FilterTag(MimeKit.Text.HtmlTagContext ctx, MimeKit.Text.HtmlWriter writer)
    {
        string name = ctx.TagName.ToLowerInvariant();
        if (name is "script" or "style" or "iframe" or "frameset" or "object" or "applet" or "form" or "head" or "title")
        {
            ctx.DeleteTag = true;
            ctx.DeleteEndTag = true;
            // Only the start tag sets SuppressInnerContent, so everything up to the matching end
            // tag goes with it; DeleteEndTag removes the end tag itself.
            if (!ctx.IsEndTag) ctx.SuppressInnerContent = true;
            return;
        }
        if (name is "frame" or "embed" or "base" or "meta" or "link" or "input" or "button" or "select" or "textarea")
        {
            ctx.DeleteTag = true;
            ctx.DeleteEndTag = true;
            return;
        }
        if (ctx.IsEndTag)
        {
            // End tags are written without attributes.
            ctx.WriteTag(writer, true);
            return;
        }
        ctx.WriteTag(writer, false);
        foreach (var attr in ctx.Attributes)
        {
            // Every attribute starting with "on" is dropped, whatever follows.
            if (attr.Name.StartsWith("on", StringComparison.OrdinalIgnoreCase)) continue;
            // Whitespace and control characters are stripped before the scheme test, so a value
            // with a tab or newline inside "javascript:" is still caught. Otherwise the attribute
            // is written as parsed, not as this stripped copy.
            string value = Regex.Replace(attr.Value ?? "", @"[\x00-\x20]+", "");
            bool urlAttr = attr.Name.Equals("href", StringComparison.OrdinalIgnoreCase)
                           || attr.Name.Equals("src", StringComparison.OrdinalIgnoreCase);
            // data: is refused only in href and src.
            if (Regex.IsMatch(value, @"^(javascript|vbscript):", RegexOptions.IgnoreCase)
                || (urlAttr && value.StartsWith("data:", StringComparison.OrdinalIgnoreCase)))
                writer.WriteAttribute(attr.Name, "#");
            else
                writer.WriteAttribute(attr);
        }
    }

    /// <summary>
    /// "Re: Fwd[2]: Lunch" gives "lunch", so a reply groups with its original. A null subject gives
    /// "".
    /// </summary>
    public static string ConversationKey(string subject) =>
        ReplyPrefix().Replace(subject ?? "", "").Trim().ToLowerInvariant();

    private static readonly Regex ReplyPrefixRegex = new(@"^\s*((re|fwd?|aw|sv|antw)(\[\d+\])?\s*:\s*)+", RegexOptions.IgnoreCase);
    private static Regex ReplyPrefix() => ReplyPrefixRegex;

    /// <summary>The message text read from its text parts in the given character set.</summary>
    public static string Body(MimeMessage m, Encoding encoding)
    {
        var parts = m.BodyParts.OfType<TextPart>().Where(p => !p.IsAttachment).ToList();
        // Plain before HTML, attachments excluded. With no text part, Body(m) decodes as it would
        // without a given encoding, and this one is unused.
        TextPart? text = parts.FirstOrDefault(p => p.IsPlain) ?? parts.FirstOrDefault(p => p.IsHtml);
        if (text == null) return Body(m);
        return text.IsHtml ? HtmlToText(text.GetText(encoding)) : Normalize(text.GetText(encoding));
    }

    // The prefix only when the subject does not already carry it (case-insensitive,
    // since servers say Re, RE and re alike).
    public static string WithPrefix(string prefix, string subject)
    {
        subject ??= "";
        // Case-insensitive: prefix "Re:" leaves "RE: Lunch" as it is. An empty subject gives the
        // prefix alone.
        return subject.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? subject
            : (prefix + " " + subject).TrimEnd();
    }

    // Gmail and its relatives give their folders full paths under odd names: "INBOX",
    // "[Gmail]/Drafts", "[Gmail]/Sent Mail" (and the localised "[Google Mail]" variant).
    // The list shows the path with " / " between its levels and those prefixes stripped.
    public static string FolderName(MailKit.IMailFolder f)
    {
        // INBOX itself is named Inbox; folders under it lose the prefix in the loop below.
        if (f.FullName.Equals("INBOX", StringComparison.OrdinalIgnoreCase))
            return "Inbox";
        string name = f.FullName;
        // Each prefix is stripped at most once, in this order. With "/" as separator,
        // "[Gmail]/Sent Mail" gives "Sent Mail" and "INBOX/Work/Old" gives "Work / Old".
        foreach (string ns in new[] { "[Gmail]", "[Google Mail]", "INBOX" })
            if (name.StartsWith(ns + f.DirectorySeparator, StringComparison.OrdinalIgnoreCase))
                name = name[(ns.Length + 1)..];
        return name.Replace(f.DirectorySeparator.ToString(), " / ");
    }

    private static readonly Regex HiddenPartsRegex = new(@"<(head|style|script|title)\b[^>]*>.*?</\1\s*>|<!--.*?-->", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    private static Regex HiddenParts() => HiddenPartsRegex;
    // Links keep their targets: the reading view shows them next to the text.
    private static readonly Regex LinksRegex = new(@"<a\b[^>]*?href\s*=\s*[""']([^""']*)[""'][^>]*>(.*?)</a\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    private static Regex Links() => LinksRegex;
    private static readonly Regex LineBreaksRegex = new(@"<br\s*/?>", RegexOptions.IgnoreCase);
    private static Regex LineBreaks() => LineBreaksRegex;
    private static readonly Regex BlockEndsRegex = new(@"</(p|div|h[1-6]|tr|table|ul|ol|blockquote)\s*>", RegexOptions.IgnoreCase);
    private static Regex BlockEnds() => BlockEndsRegex;
    // A list's own opening and closing tags and its items.
    private static readonly Regex ListTagsRegex = new(@"<(/?)(ol|ul|li)\b([^>]*)>", RegexOptions.IgnoreCase);
    private static Regex ListTags() => ListTagsRegex;
    private static readonly Regex TagsRegex = new(@"<[^>]+>");
    private static Regex Tags() => TagsRegex;
    private static readonly Regex SpacesRegex = new(@"[ \t]+");
    private static Regex Spaces() => SpacesRegex;
}

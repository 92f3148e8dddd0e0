using MailKit;
using MimeKit;

namespace TalkMail;

/// <summary>
/// A message read into plain values, so the screen never touches MailKit's objects again.
/// </summary>
public record MessageView(
    string FromName, string FromAddress, string To, string Cc, string Date, string Subject,
    List<string> Attachments, string Text)
{
    /// <summary>Nothing shown yet.</summary>
    public static readonly MessageView Empty = new("", "", "", "", "", "", new(), "");

    /// <summary>The HTML body, when the message has one: the web-page preview shows it.</summary>
    public string? Html { get; init; }

    /// <summary>Set once the message has been marked read while it is shown.</summary>
    public bool WasRead { get; set; }

    /// <summary>
    /// A whole message, already parsed.
    /// </summary>
    public static MessageView From(MimeMessage m)
    {
        var from = m.From.Mailboxes.FirstOrDefault();
        return new MessageView(
            from?.Name ?? "", from?.Address ?? "",
            MessageText.Addresses(m.To), MessageText.Addresses(m.Cc),
            // A message with no Date header has MinValue; its date is empty, as in the overload below.
            m.Date == DateTimeOffset.MinValue ? "" : m.Date.ToLocalTime().ToString("f"),
            m.Subject ?? "",
            MessageText.AttachmentsOf(m).Select(MessageText.AttachmentName).ToList(),
            (Calendar.NoteFor(m) is { } note ? note + "\r\n\r\n" : "") + MessageText.Body(m)) { Html = m.HtmlBody };
    }

    /// <summary>
    /// A whole message with its text parts read in the encoding chosen under View, Encoding.
    /// </summary>
    public static MessageView From(MimeMessage m, System.Text.Encoding encoding)
    {
        var parts = m.BodyParts.OfType<TextPart>().Where(p => !p.IsAttachment).ToList();
        var plain = parts.FirstOrDefault(p => p.IsPlain)?.GetText(encoding);
        var html = parts.FirstOrDefault(p => p.IsHtml)?.GetText(encoding);
        return From(m) with
        {
            Html = html,
            Text = !string.IsNullOrWhiteSpace(plain) ? MessageText.Normalize(plain!) : html != null ? MessageText.HtmlToText(html) : "",
        };
    }

    /// <summary>
    /// The envelope plus the body, which is all the list and the reading view have.
    /// </summary>
    public static MessageView From(IMessageSummary s, TextPart body)
    {
        var e = s.Envelope;
        var from = e?.From.Mailboxes.FirstOrDefault();
        // The envelope date is preferred and the server's received date is the fallback; with
        // neither, the date is empty and ForReading leaves out the Date line.
        var date = (e?.Date ?? s.InternalDate)?.ToLocalTime().ToString("f") ?? "";
        return new MessageView(
            from?.Name ?? "", from?.Address ?? "",
            e?.To is { } to ? MessageText.Addresses(to) : "",
            e?.Cc is { } cc ? MessageText.Addresses(cc) : "",
            date,
            e?.Subject ?? "",
            s.Attachments.Select((a, i) => string.IsNullOrWhiteSpace(a.FileName) ? $"attachment {i + 1}" : a.FileName).ToList(),
            body == null ? "" : body.IsHtml ? MessageText.HtmlToText(body.Text) : MessageText.Normalize(body.Text))
        { Html = body?.IsHtml == true ? body.Text : null };
    }
}

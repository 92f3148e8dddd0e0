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
    /// <summary>
    /// A whole message, already parsed.
    /// </summary>
    public static MessageView From(MimeMessage m)
    {
        var from = m.From.Mailboxes.FirstOrDefault();
        return new MessageView(
            from?.Name ?? "", from?.Address ?? "",
            MessageText.Addresses(m.To), MessageText.Addresses(m.Cc),
            m.Date.ToLocalTime().ToString("f"),
            m.Subject ?? "",
            MessageText.AttachmentsOf(m).Select(MessageText.AttachmentName).ToList(),
            MessageText.Body(m));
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
            body == null ? "" : body.IsHtml ? MessageText.HtmlToText(body.Text) : MessageText.Normalize(body.Text));
    }
}

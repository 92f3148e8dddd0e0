using System.Text.Json.Serialization;

namespace TalkMail;

/// <summary>
/// How the connection to the outgoing mail server is secured.
/// </summary>
public enum SmtpSecurity
{
    /// <summary>
    /// The ports noted here are what ForGmail and ForICloud pass in; nothing in this enum enforces
    /// them.
    /// </summary>
    SslTls,      // encrypted from the first byte, port 465 (Gmail)
    StartTls,    // plain first, then upgraded, port 587 (iCloud)
    None,        // no TLS
}

/// <summary>
/// One mail account. The password is not kept here but under <see cref="PasswordTarget"/>.
/// </summary>
public class Account
{
    /// <summary>
    /// Generated once and then saved, so the credential names stay the same as long as the account
    /// lasts.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public AccountKind Kind { get; set; } = AccountKind.Imap;

    public string Name { get; set; } = "";            // what the Account menu calls it
    public string DisplayName { get; set; } = "";     // the From: name
    public string Email { get; set; } = "";           // the From: address
    public string UserName { get; set; } = "";        // the login

    public string ImapHost { get; set; } = "";
    public int ImapPort { get; set; } = 993;
    public bool ImapSsl { get; set; } = true;

    public string SmtpHost { get; set; } = "";
    public int SmtpPort { get; set; } = 465;
    public SmtpSecurity SmtpSecurity { get; set; } = SmtpSecurity.SslTls;
    /// <summary>
    /// Built from Id and not from the address, so editing Email or UserName keeps the stored
    /// password.
    /// </summary>
    [JsonIgnore] public string PasswordTarget => "TalkMail:" + Id + ":password";
    /// <summary>
    /// The credential earlier builds wrote for Gmail.
    /// </summary>
    [JsonIgnore] public string OldGoogleTarget => "TalkMail:" + Id + ":google";
    /// <summary>
    /// Provider checks compare only the IMAP host without regard to case; an account set up by hand
    /// against the same host counts too.
    /// </summary>
    [JsonIgnore] public bool IsGmail => ImapHost.Equals("imap.gmail.com", StringComparison.OrdinalIgnoreCase);
    [JsonIgnore] public bool IsICloud => ImapHost.Equals("imap.mail.me.com", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// iCloud Mail's servers.
    /// </summary>
    public static Account ForICloud() => new()
    {
        Kind = AccountKind.Imap, Name = "iCloud",
        ImapHost = "imap.mail.me.com", ImapPort = 993, ImapSsl = true,
        SmtpHost = "smtp.mail.me.com", SmtpPort = 587, SmtpSecurity = SmtpSecurity.StartTls,
    };

    /// <summary>
    /// Gmail's servers.
    /// </summary>
    public static Account ForGmail() => new()
    {
        Kind = AccountKind.Imap, Name = "Gmail",
        ImapHost = "imap.gmail.com", ImapPort = 993, ImapSsl = true,
        SmtpHost = "smtp.gmail.com", SmtpPort = 465, SmtpSecurity = SmtpSecurity.SslTls,
    };
}

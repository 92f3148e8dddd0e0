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
/// A mail account. What lives in settings is not the password — that sits in Windows’ credential
/// store. We keep the target name so that we can find it, and the username used to log in.
///
/// Two kinds: IMAP, which is what runs the desktop mail programs of the world with Gmail, iCloud,
/// Fastmail and everything else behind port 993; and Microsoft, which logs in the way Microsoft’s
/// own software does — OAuth, by browser — because Microsoft no longer lets anything else near
/// Outlook at all. A Google account from an earlier version of the program finds out it has become
/// IMAP, which is what Google was asking people to set it up as all along.
/// </summary>
public class Account
{
    /// <summary>
    /// Both credential targets below are built from this Id, so changing it on an existing account
    /// loses track of its stored password. An account read from the file keeps its saved Id; the
    /// fresh GUID, 32 hex digits without hyphens, only matters for a new account.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public AccountKind Kind { get; set; } = AccountKind.Imap;

    // What the account is called and what it says when it sends.
    public string Name { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Email { get; set; } = "";
    public string UserName { get; set; } = "";        // what you type to log in — usually the email
    public string ImapHost { get; set; } = "";
    /// <summary>
    /// Port 993 with ImapSsl true means TLS from the first byte, which is what every preset below
    /// uses.
    /// </summary>
    public int ImapPort { get; set; } = 993;
    public bool ImapSsl { get; set; } = true;
    public string SmtpHost { get; set; } = "";
    public int SmtpPort { get; set; } = 465;

    /// <summary>
    /// Keep this in step with SmtpPort: the presets pair 465 with SslTls and 587 with StartTls.
    /// </summary>
    public SmtpSecurity SmtpSecurity { get; set; } = SmtpSecurity.SslTls;

    public bool LeaveOnServer { get; set; } = true;   // POP before it deletes

    /// <summary>
    /// POP remembers what it has already downloaded rather than deleting as it goes; this is the
    /// when, per message, so that “remove after N days” has something to count from.
    /// </summary>
    public Dictionary<string, DateTime> PopDownloaded { get; set; } = new();

    // Things accounts didn’t have, but wanted: turning off Send/Receive for one, and the reply
    // address and organization a client writes into every message by default.
    public bool IncludeInSendReceive { get; set; } = true;
    public string ReplyTo { get; set; } = "";       // Options, Advanced, Send
    public string Organization { get; set; } = "";  // Options, Advanced, Send

    /// <summary>
    /// LeaveOnServer, PopDownloaded and RemoveAfterDays only come into play when this is true.
    /// </summary>
    public bool Pop3 { get; set; }                    // POP3 instead of IMAP

    /// <summary>Remove what has stayed on the server this many days. Zero keeps everything.</summary>
    public int RemoveAfterDays { get; set; }          // Tools, Options, Accounts
    /// <summary>
    /// Worked out from Id and never written to the settings file, so nothing here has to be kept in
    /// sync on load.
    /// </summary>
    [JsonIgnore]
    public string PasswordTarget => "TalkMail:" + Id + ":password";
    // What a Google account was called before — kept so that it can be tidied away.
    [JsonIgnore]
    public string OldGoogleTarget => "TalkMail:" + Id + ":google";

    /// <summary>
    /// Gmail and iCloud are recognised by host name, not by Kind. Only an exact, case-insensitive
    /// match counts, so the same provider reached under another host name is not treated as one.
    /// </summary>
    [JsonIgnore]
    public bool IsGmail => ImapHost.Equals("imap.gmail.com", StringComparison.OrdinalIgnoreCase);
    [JsonIgnore]
    public bool IsICloud => ImapHost.Equals("imap.mail.me.com", StringComparison.OrdinalIgnoreCase);
    [JsonIgnore]
    public bool IsMicrosoft => Kind == AccountKind.Microsoft;

    /// <summary>Microsoft has one door: outlook.office365.com with OAuth. Nothing else will open it.</summary>
    public static Account ForMicrosoft() => new()
    {
        Kind = AccountKind.Microsoft, Name = "Outlook",
        ImapHost = "outlook.office365.com", ImapPort = 993, ImapSsl = true,
        SmtpHost = "smtp.office365.com", SmtpPort = 587, SmtpSecurity = SmtpSecurity.StartTls,
    };

    /// <summary>
    /// iCloud won’t be argued with: the front door is imap.mail.me.com on port 993, and what it
    /// wants as a password is one made for the purpose — an app-specific password, which you make
    /// at appleid.apple.com rather than typing your Apple password.
    /// </summary>
    public static Account ForICloud() => new()
    {
        Kind = AccountKind.Imap, Name = "iCloud",
        ImapHost = "imap.mail.me.com", ImapPort = 993, ImapSsl = true,
        SmtpHost = "smtp.mail.me.com", SmtpPort = 587, SmtpSecurity = SmtpSecurity.StartTls,
    };

    /// <summary>One of the accounts put together ready for Gmail.</summary>
    public static Account ForGmail() => new()
    {
        Kind = AccountKind.Imap, Name = "Gmail",
        // 993 is Google’s door for IMAP — this and port 465 instead are the settings it asks for.
        ImapHost = "imap.gmail.com", ImapPort = 993, ImapSsl = true,
        SmtpHost = "smtp.gmail.com", SmtpPort = 465, SmtpSecurity = SmtpSecurity.SslTls,
    };
}

/// <summary>One of its quick replies — a name, and the words that go in.</summary>
public class QuickReply
{
    public string Name { get; set; } = "";
    public string Text { get; set; } = "";
}

/// <summary>Remind Me: which message, and when.</summary>
public class MessageReminder
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string AccountId { get; set; } = "";
    public string Folder { get; set; } = "";
    public string MessageId { get; set; } = "";
    public string File { get; set; } = "";      // when it was one of your own, rather than on a server
    public string Subject { get; set; } = "";
    public string From { get; set; } = "";
    public DateTime Due { get; set; }
}

using System.Diagnostics;
using System.Windows.Forms;

namespace TalkMail;

/// <summary>
/// Adding and editing an account, with friendly names instead of IMAP/SMTP settings.
/// </summary>
public class AccountDialog : FieldDialog
{
    public Account Account { get; }
    private readonly Settings _settings;
    private readonly bool _editing;

    private readonly TextBox _accountName = new();
    private readonly TextBox _displayName = new();
    private readonly TextBox _email = new();
    private readonly TextBox _user = new();
    private readonly TextBox _password = new() { UseSystemPasswordChar = true };
    private readonly TextBox _imapHost = new();
    private readonly NumericUpDown _imapPort = new() { Minimum = 1, Maximum = 65535, Value = 993 };
    private readonly CheckBox _imapSsl = new() { Text = "Incoming server uses SS&L", Checked = true };
    private readonly TextBox _smtpHost = new();
    private readonly NumericUpDown _smtpPort = new() { Minimum = 1, Maximum = 65535, Value = 465 };
    private readonly ComboBox _smtpSecurity = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _incomingType = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly CheckBox _leaveOnServer = new() { Text = "Lea&ve a copy of messages on the server" };
    private readonly NumericUpDown _removeDays = new() { Minimum = 0, Maximum = 3650 };
    private readonly TextBox _replyTo = new();
    private readonly TextBox _organization = new();
    private readonly CheckBox _include = new() { Text = "Include this account when receiving mail or synchroni&zing" };

    // How to get an iCloud app-specific password, and where to go for it.
    public const string AppleAccountUrl = "https://account.apple.com/account/manage";

    public const string ICloudSteps =
        "Apple doesn't let email programs other than its own use your normal Apple ID password. " +
        "Instead you make an app-specific password once, and type that here:\r\n\r\n" +
        "1. Press the button below to open your Apple Account page, and sign in.\r\n" +
        "2. Go to Sign-In and Security, then App-Specific Passwords.\r\n" +
        "3. Make a new one called TalkMail. Apple shows a password like abcd-efgh-ijkl-mnop.\r\n" +
        "4. Type or paste it in the password box here. You don't need to remember it; TalkMail keeps it in Credential Manager.\r\n\r\n" +
        "Your Apple ID needs two-factor authentication turned on for this, which most are.";

    // The same walkthrough for Google, which signs in email programs with an app
    // password made on the page linked below.
    public const string GoogleAppPasswordsUrl = "https://myaccount.google.com/apppasswords";
    public const string GoogleSecurityUrl = "https://myaccount.google.com/signinoptions/twosv";

    public const string GmailSteps =
        "Gmail lets email programs sign in with an app password: a separate password just for " +
        "TalkMail, so your Google password stays private and you can take TalkMail's access away " +
        "at any time.\r\n\r\n" +
        "1. Google only offers app passwords when 2-Step Verification is on. If yours is off, " +
        "press the 2-Step Verification button below and turn it on.\r\n" +
        "2. Press the App passwords button below. Sign in to Google if asked.\r\n" +
        "3. In the App name box, type TalkMail, then press Create.\r\n" +
        "4. Google shows a password of 16 letters in four groups. Copy it and paste it in the " +
        "password box here (the spaces don't matter). You don't need to remember it; TalkMail " +
        "keeps it in Credential Manager.\r\n\r\n" +
        "If App passwords says the setting isn't available, 2-Step Verification is off, or (for " +
        "a work or school account) your administrator has turned app passwords off.";

    /// <summary>
    /// An existing account wins over a preset when choosing the title.
    /// </summary>
    public AccountDialog(Settings settings, Account? existing, Account? preset = null)
        : base(existing is not null ? "Account properties" : preset?.IsICloud == true ? "Add an iCloud account" : preset?.IsGmail == true ? "Add a Gmail account" : "Add an email account")
    {
        _settings = settings;
        _editing = existing is not null;
        Account = existing ?? preset ?? new Account();
        bool icloud = Account.IsICloud;
        bool gmail = Account.IsGmail;
        if (icloud)
        {
            // The instructions come first, with the only button on the form that leaves it.
            AddText("How to sign in to iCloud", ICloudSteps, 170);
            Button open = AddRow(new Button { Text = "Open my Apple Account page in the &browser" });
            open.Click += (_, _) => Process.Start(new ProcessStartInfo(AppleAccountUrl) { UseShellExecute = true });
        }
        if (gmail)
        {
            // Google's version of the same two pages: the app password itself, and the
            // 2-Step Verification setting, which Google requires before it will make one.
            AddText("How to sign in to Gmail", GmailSteps, 200);
            Button open = AddRow(new Button { Text = "Open Google's App &passwords page in the browser" });
            open.Click += (_, _) => Process.Start(new ProcessStartInfo(GoogleAppPasswordsUrl) { UseShellExecute = true });
            Button sv = AddRow(new Button { Text = "Open Google's 2-Step &Verification page in the browser" });
            sv.Click += (_, _) => Process.Start(new ProcessStartInfo(GoogleSecurityUrl) { UseShellExecute = true });
        }

        AddField("&Account name (shown in the folder list):", _accountName).Text = Account.Name;
        AddField("&Your name (people see this on your mail):", _displayName).Text = Account.DisplayName;
        AddField(icloud ? "&Email address (your iCloud address):" : gmail ? "&Email address (your Gmail address):" : "&Email address:", _email).Text = Account.Email;
        AddField("&User name (often the email address):", _user).Text = Account.UserName;
        string passLabel = icloud ? "App-specific &password (from Apple, not your Apple ID password)" : gmail ? "App &password (from Google, not your Google password)" : "&Password";
        AddField(passLabel + (_editing ? " (leave empty to keep the saved one):" : ":"), _password);
        AddField("Organi&zation (optional):", _organization).Text = Account.Organization;
        AddField("Reply a&ddress (optional, if replies should go elsewhere):", _replyTo).Text = Account.ReplyTo;

        _incomingType.Items.AddRange(["IMAP (mail stays on the server, folders shared with your phone)", "POP3 (mail is downloaded to Local Folders)"]);
        // Index 1 is POP3; OnTypeChanged and the saved Pop3 flag rely on this order.
        AddField("My incoming mail server is a:", _incomingType, 420).SelectedIndex = Account.Pop3 ? 1 : 0;
        AddField("&Incoming mail (IMAP or POP3) server:", _imapHost).Text = Account.ImapHost;
        AddField("Incoming server p&ort:", _imapPort, 100).Value = Account.ImapPort;
        AddRow(_imapSsl).Checked = Account.ImapSsl;
        AddField("Ou&tgoing mail (SMTP) server:", _smtpHost).Text = Account.SmtpHost;
        AddField("Outgoing server po&rt:", _smtpPort, 100).Value = Account.SmtpPort;
        // The item order must match the SmtpSecurity values, since the index is cast to and from
        // that enum.
        _smtpSecurity.Items.AddRange(["SSL/TLS (usually port 465)", "STARTTLS (usually port 587)", "None (not safe)"]);
        AddField("Outgoing &security:", _smtpSecurity, 320).SelectedIndex = (int)Account.SmtpSecurity;
        AddRow(_leaveOnServer).Checked = Account.LeaveOnServer;
        // NumericUpDown throws if Value is set outside Minimum and Maximum, so the stored days are
        // clamped to 0..3650 first.
        AddField("POP3: remove from the server after this many days (0 = never):", _removeDays, 100).Value = Math.Clamp(Account.RemoveAfterDays, 0, 3650);
        AddRow(_include).Checked = Account.IncludeInSendReceive;

        AddButtons(_editing ? "OK" : "&Add account", true);

        // SelectedIndex was set before the handler below was attached, so OnTypeChanged never ran
        // for the loaded value; the POP3 options get their first state here.
        _leaveOnServer.Enabled = _removeDays.Enabled = Account.Pop3;
        _incomingType.SelectedIndexChanged += (_, _) => OnTypeChanged();
        // The port handlers below are attached after the saved values are loaded, so loading an
        // account never rewrites its ports.
        _email.Leave += (_, _) => GuessServers();
        // The incoming port follows SSL (143/993, 110/995), so the numbers that make
        // sense are never typed by hand.
        _imapSsl.CheckedChanged += (_, _) =>
        {
            // With POP3 and SSL unchecked on port 110, checking SSL gives 995.
            if (_imapSsl.Checked && _imapPort.Value == 143) _imapPort.Value = 993;
            else if (!_imapSsl.Checked && _imapPort.Value == 993) _imapPort.Value = 143;
            if (_imapSsl.Checked && _imapPort.Value == 110) _imapPort.Value = 995;
            else if (!_imapSsl.Checked && _imapPort.Value == 995) _imapPort.Value = 110;
        };
        // Choosing SSL/TLS for the outgoing server switches a default 587 to 465, and
        // STARTTLS back, so the port and the security never disagree.
        _smtpSecurity.SelectedIndexChanged += (_, _) =>
        {
            // Only the usual pair moves; a port such as 2525, or choosing None, leaves the number
            // alone.
            if (_smtpSecurity.SelectedIndex == 0 && _smtpPort.Value == 587) _smtpPort.Value = 465;
            if (_smtpSecurity.SelectedIndex == 1 && _smtpPort.Value == 465) _smtpPort.Value = 587;
        };
    }

    /// <summary>
    /// Fills in the user name, account name and server names from the email address
    /// where they are still empty.
    /// </summary>
    private void GuessServers()
    {
        // The last @ is used, so everything after it is the domain.
        int at = _email.Text.Trim().LastIndexOf('@');
        if (at < 0) return;
        string domain = _email.Text.Trim()[(at + 1)..].ToLowerInvariant();
        // "name@" has an empty domain and changes nothing.
        if (domain.Length == 0) return;
        // Only empty fields are filled, so nothing the user typed is overwritten.
        if (_user.Text.Length == 0) _user.Text = _email.Text.Trim();
        if (_accountName.Text.Length == 0) _accountName.Text = _email.Text.Trim();
        // Some providers have known settings that no guess from the domain name can know:
        // iCloud's IMAP server is not where its SMTP server lives.
        Account? known = domain switch { "icloud.com" or "me.com" or "mac.com" => Account.ForICloud(), "gmail.com" or "googlemail.com" => Account.ForGmail(), _ => null };
        // Known settings apply only when both servers are empty, so a half-filled pair is kept as
        // typed.
        if (known is not null && _imapHost.Text.Length == 0 && _smtpHost.Text.Length == 0)
        {
            _imapHost.Text = known.ImapHost;
            _smtpHost.Text = known.SmtpHost;
            // Setting the security first fires its handler, which may move the port; the known
            // port is set after it so it wins.
            _smtpSecurity.SelectedIndex = (int)known.SmtpSecurity;
            _smtpPort.Value = known.SmtpPort;
        }
        if (_imapHost.Text.Length == 0) _imapHost.Text = "mail." + domain;
        if (_smtpHost.Text.Length == 0) _smtpHost.Text = "mail." + domain;
    }

    /// <remarks>
    /// The account is checked before it is saved; the dialog stays open if the check
    /// fails, so the mistake can be fixed without starting again.
    /// </remarks>
    protected override async void OnFormClosing(FormClosingEventArgs e)
    {
        // Cancel passes straight through, and so does the second close that follows a finished
        // check.
        if (DialogResult != DialogResult.OK || (Tag is string s && s == "checked"))
        {
            base.OnFormClosing(e);
            return;
        }
        // This must be set before the first await: the close is decided when the handler first
        // returns, not when it finishes.
        e.Cancel = true;
        // Filled servers mean the checks below fail only when the address has no domain.
        GuessServers();
        // Gmail shows app passwords in blocks of four: "abcd efgh ijkl mnop". IMAP wants
        // the sixteen letters together, so the spaces are taken out here.
        if (_imapHost.Text.Trim().Equals("imap.gmail.com", StringComparison.OrdinalIgnoreCase))
            _password.Text = _password.Text.Replace(" ", "");
        if (!_email.Text.Contains('@')) { Fail(_email, "Please type your email address."); return; }
        if (_imapHost.Text.Trim().Length == 0) { Fail(_imapHost, "Please type the incoming mail server."); return; }
        if (_smtpHost.Text.Trim().Length == 0) { Fail(_smtpHost, "Please type the outgoing mail server."); return; }
        bool hasOldPassword = CredentialStore.Read(Account.PasswordTarget) is not null;
        if (_password.Text.Length == 0 && !hasOldPassword) { Fail(_password, "Please type your password."); return; }
        // A SelectedIndex of -1 (nothing chosen) is saved as 0, SSL/TLS.
        Account test = new()
        {
            Id = Account.Id,
            Kind = AccountKind.Imap,
            Name = _accountName.Text.Trim().Length > 0 ? _accountName.Text.Trim() : _email.Text.Trim(),
            DisplayName = _displayName.Text.Trim(),
            Email = _email.Text.Trim(),
            UserName = _user.Text.Trim().Length > 0 ? _user.Text.Trim() : _email.Text.Trim(),
            ImapHost = _imapHost.Text.Trim(),
            ImapPort = (int)_imapPort.Value,
            ImapSsl = _imapSsl.Checked,
            SmtpHost = _smtpHost.Text.Trim(),
            SmtpPort = (int)_smtpPort.Value,
            SmtpSecurity = (SmtpSecurity)Math.Max(0, _smtpSecurity.SelectedIndex),
            Pop3 = _incomingType.SelectedIndex == 1
        };
        string? oldPassword = CredentialStore.Read(Account.PasswordTarget);
        // The new password is stored before the check runs; the catch below puts the old one back
        // if the check fails.
        if (_password.Text.Length > 0)
            CredentialStore.Save(test.PasswordTarget, test.UserName, _password.Text);
        try
        {
            await WaitDialog.RunAsync(this, Text, $"Checking that TalkMail can log in to {test.ImapHost} and {test.SmtpHost}...",
                async cancel => { await MailConnection.TestAsync(test, _settings, cancel); return true; });
        }
        catch (Exception ex)
        {
            // The dialog stays open on failure (below), so the password has to go back
            // the way it was: otherwise a mistyped check would have already replaced
            // the password in Credential Manager before anyone pressed OK.
            if (_password.Text.Length > 0)
            {
                if (oldPassword is not null) CredentialStore.Save(test.PasswordTarget, test.UserName, oldPassword);
                else CredentialStore.Delete(test.PasswordTarget);
            }
            // Pressing Cancel or closing the wait dialog surfaces here as
            // OperationCanceledException.
            string message = ex is OperationCanceledException ? "Cancelled." : MainForm.Friendly(ex);
            // No is the default button, so Enter does not save settings that failed to log in.
            if (MessageBox.Show(this, "TalkMail couldn't log in with these settings.\r\n\r\n" + message + "\r\n\r\nSave the account anyway?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
            // The password was rolled back above, so it is written again once the user chooses to
            // save.
            if (_password.Text.Length > 0)
                CredentialStore.Save(test.PasswordTarget, test.UserName, _password.Text);
        }
        // Account can be the caller's own object, so it is changed only here, after the check
        // passed or the user chose to save.
        Account.Kind = test.Kind;
        Account.Name = test.Name;
        Account.DisplayName = test.DisplayName;
        Account.Email = test.Email;
        Account.UserName = test.UserName;
        Account.ImapHost = test.ImapHost;
        Account.ImapPort = test.ImapPort;
        Account.ImapSsl = test.ImapSsl;
        Account.SmtpHost = test.SmtpHost;
        Account.SmtpPort = test.SmtpPort;
        Account.SmtpSecurity = test.SmtpSecurity;
        Account.Pop3 = test.Pop3;
        Account.LeaveOnServer = _leaveOnServer.Checked;
        Account.RemoveAfterDays = (int)_removeDays.Value;
        Account.IncludeInSendReceive = _include.Checked;
        Account.ReplyTo = _replyTo.Text.Trim();
        Account.Organization = _organization.Text.Trim();
        // Setting DialogResult on a modal form closes it again; the tag lets that second
        // OnFormClosing through without another check.
        // Yielding first leaves this closing, which would otherwise refuse the close.
        await Task.Yield();
        Tag = "checked";
        DialogResult = DialogResult.OK;
    }

    /// <summary>
    /// Switching between IMAP and POP3 enables the POP3 options and moves the incoming
    /// port and server name to match.
    /// </summary>
    private void OnTypeChanged()
    {
        bool pop = _incomingType.SelectedIndex == 1;
        _leaveOnServer.Enabled = _removeDays.Enabled = pop;
        // An incoming port left as 143/993 moves to the POP port (995, or 110 without
        // SSL) when POP3 is chosen, and back when IMAP is.
        if (pop && _imapPort.Value == 993) _imapPort.Value = 995;
        // 993 becomes 995 before this line, so the two checks never chain.
        if (pop && _imapPort.Value == 143) _imapPort.Value = 110;
        if (!pop && _imapPort.Value == 995) _imapPort.Value = 993;
        if (!pop && _imapPort.Value == 110) _imapPort.Value = 143;
        // The server names move between the imap.* and pop.* prefixes the same way,
        // but only from one of those two defaults.
        if (pop && _imapHost.Text.StartsWith("imap.", StringComparison.OrdinalIgnoreCase))
            _imapHost.Text = "pop." + _imapHost.Text[5..];
        // imap.example.org becomes pop.example.org and back; a name like mail.example.org stays.
        if (!pop && _imapHost.Text.StartsWith("pop.", StringComparison.OrdinalIgnoreCase))
            _imapHost.Text = "imap." + _imapHost.Text[4..];
    }
}

using MailKit.Net.Imap;

namespace TalkMail;

/// <summary>Adds or edits one email account.</summary>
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

	/// <param name="preset">A template of server settings to fill in for a new account</param>
	public AccountDialog(Settings settings, Account? existing, Account? preset = null)
		: base(existing != null ? "Account properties"
			 : preset?.IsICloud == true ? "Add an iCloud account"
			 : preset?.IsGmail == true ? "Add a Gmail account"
			 : "Add an email account")
	{
		_settings = settings;
		_editing = existing != null;
		// An existing account is edited in place; a preset is used as the new account itself, so
		// the caller gets back the same object it passed.
		Account = existing ?? preset ?? new Account();

		bool icloud = Account.IsICloud;
		bool gmail = Account.IsGmail;
		if (icloud)
		{
			AddText("How to sign in to iCloud", ICloudSteps, 170);
			var open = AddRow(new Button { Text = "Open my Apple Account page in the &browser" });
			open.Click += (_, _) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(AppleAccountUrl) { UseShellExecute = true });
		}
		if (gmail)
		{
			AddText("How to sign in to Gmail", GmailSteps, 200);
			var open = AddRow(new Button { Text = "Open Google's App &passwords page in the browser" });
			open.Click += (_, _) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(GoogleAppPasswordsUrl) { UseShellExecute = true });
			var twostep = AddRow(new Button { Text = "Open Google's 2-Step &Verification page in the browser" });
			twostep.Click += (_, _) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(GoogleSecurityUrl) { UseShellExecute = true });
		}

		AddField("&Account name (shown in the folder list):", _accountName, 320).Text = Account.Name;
		AddField("&Your name (people see this on your mail):", _displayName, 320).Text = Account.DisplayName;
		AddField(icloud ? "&Email address (your iCloud address):"
			   : gmail ? "&Email address (your Gmail address):"
			   : "&Email address:", _email, 320).Text = Account.Email;
		AddField("&User name (often the email address):", _user, 320).Text = Account.UserName;
		string passwordLabel = icloud ? "App-specific &password (from Apple, not your Apple ID password)"
			: gmail ? "App &password (from Google, not your Google password)"
			: "&Password";
		// The box is never filled from the stored password, so editing shows it empty and leaves
		// the saved one alone unless something is typed.
		AddField(passwordLabel + (_editing ? " (leave empty to keep the saved one)" : "") + ":", _password, 320);
		AddField("&Incoming mail (IMAP) server:", _imapHost, 320).Text = Account.ImapHost;
		AddField("Incoming server p&ort:", _imapPort, 100).Value = Account.ImapPort;
		AddRow(_imapSsl).Checked = Account.ImapSsl;
		AddField("Ou&tgoing mail (SMTP) server:", _smtpHost, 320).Text = Account.SmtpHost;
		AddField("Outgoing server po&rt:", _smtpPort, 100).Value = Account.SmtpPort;
		_smtpSecurity.Items.AddRange(["SSL/TLS (usually port 465)", "STARTTLS (usually port 587)", "None (not safe)"]);
		// The item order must match the SmtpSecurity enum values, since the index and the enum are
		// cast to each other.
		AddField("Outgoing &security:", _smtpSecurity, 320).SelectedIndex = (int)Account.SmtpSecurity;

		AddButtons(_editing ? "OK" : "&Add account", true);

		// Guess the servers from the email address once you've finished it.
		_email.Leave += (_, _) => GuessServers();
		// Port 993 usually pairs with SSL, 143 with none; fix the obvious mismatches as you tick boxes.
		_imapSsl.CheckedChanged += (_, _) =>
		{
			if (_imapSsl.Checked && _imapPort.Value == 143) _imapPort.Value = 993;
			else if (!_imapSsl.Checked && _imapPort.Value == 993) _imapPort.Value = 143;
		};
		_smtpSecurity.SelectedIndexChanged += (_, _) =>
		{
			// Only the two standard ports are swapped, so a custom port the person typed is kept
			// when the security choice changes.
			if (_smtpSecurity.SelectedIndex == 0 && _smtpPort.Value == 587) _smtpPort.Value = 465;
			if (_smtpSecurity.SelectedIndex == 1 && _smtpPort.Value == 465) _smtpPort.Value = 587;
		};
	}

	/// <summary>Apple's page where you make an app-specific password; the same page worldwide.</summary>
	public const string AppleAccountUrl = "https://account.apple.com/account/manage";

	public const string ICloudSteps =
		"Apple doesn't let email programs other than its own use your normal Apple ID password. " +
		"Instead you make an app-specific password once, and type that here:\r\n\r\n" +
		"1. Press the button below to open your Apple Account page, and sign in.\r\n" +
		"2. Go to Sign-In and Security, then App-Specific Passwords.\r\n" +
		"3. Make a new one called TalkMail. Apple shows a password like abcd-efgh-ijkl-mnop.\r\n" +
		"4. Type or paste it in the password box here. You don't need to remember it; TalkMail keeps it in Credential Manager.\r\n\r\n" +
		"Your Apple ID needs two-factor authentication turned on for this, which most are.";

	/// <summary>Google's page where you make an app password once 2-Step Verification is on.</summary>
	public const string GoogleAppPasswordsUrl = "https://myaccount.google.com/apppasswords";

	/// <summary>Turning on 2-Step Verification, which app passwords need to exist.</summary>
	public const string GoogleSecurityUrl = "https://myaccount.google.com/signinoptions/twosv";

	public const string GmailSteps =
		"Gmail lets email programs sign in with an app password: a separate password just for TalkMail, " +
		"so your Google password stays private and you can take TalkMail's access away at any time.\r\n\r\n" +
		"1. Google only offers app passwords when 2-Step Verification is on. If yours is off, press the 2-Step Verification button below and turn it on.\r\n" +
		"2. Press the App passwords button below. Sign in to Google if asked.\r\n" +
		"3. In the App name box, type TalkMail, then press Create.\r\n" +
		"4. Google shows a password of 16 letters in four groups. Copy it and paste it in the password box here (the spaces don't matter). You don't need to remember it; TalkMail keeps it in Credential Manager.\r\n\r\n" +
		"If App passwords says the setting isn't available, 2-Step Verification is off, or (for a work or school account) your administrator has turned app passwords off.";

	/// <summary>
	/// async void so the form can await the check; e.Cancel must be set before the first await,
	/// since the close is decided as soon as this returns.
	/// </summary>
	protected override async void OnFormClosing(FormClosingEventArgs e)
	{
		// The closing is cancelled while the login check runs and DialogResult is set again at the
		// end; the "checked" tag lets that second close through instead of starting another check.
		if (DialogResult != DialogResult.OK || Tag as string == "checked")
		{
			base.OnFormClosing(e);
			return;
		}
		// Don't go away until the settings have been proved: a form that asks them
		// and then discards whatever you typed is worse than no check at all.
		e.Cancel = true;
		// Runs again here so a person who never left the email box still gets server guesses
		// before validation.
		GuessServers();

		// Tolerate people reading Google's app password with its spaces: it's sixteen letters in four
		// groups, so stripping them can never mangle a usable one. Gmail accounts only; on anyone
		// else's server the same space is exactly what an unusually strict password looks like.
		if (_imapHost.Text.Trim().Equals("imap.gmail.com", StringComparison.OrdinalIgnoreCase))
			_password.Text = _password.Text.Replace(" ", "");
		if (!_email.Text.Contains('@')) { Fail(_email, "Please type your email address."); return; }
		if (_imapHost.Text.Trim().Length == 0) { Fail(_imapHost, "Please type the incoming mail server."); return; }
		if (_smtpHost.Text.Trim().Length == 0) { Fail(_smtpHost, "Please type the outgoing mail server."); return; }
		// Decides whether an empty password box is allowed: only when a password is already stored
		// under this account's target.
		bool keepSaved = CredentialStore.Read(Account.PasswordTarget) != null;
		if (_password.Text.Length == 0 && !keepSaved) { Fail(_password, "Please type your password."); return; }

		// Blank account and user names fall back to the trimmed email address, and a SelectedIndex
		// of -1 is clamped to 0, the first security choice.
		var test = new Account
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
			SmtpSecurity = (SmtpSecurity)Math.Max(0, _smtpSecurity.SelectedIndex)
		};

		// Try it before saving, so a wrong account isn't stored without asking.
		string oldPassword = CredentialStore.Read(Account.PasswordTarget)!;
		// The new password is written before the check, because the connection test reads it from
		// the credential store; a failed check restores the old one or deletes it.
		if (_password.Text.Length > 0)
			CredentialStore.Save(test.PasswordTarget, test.UserName, _password.Text);
		try
		{
			await WaitDialog.RunAsync(this, Text,
				$"Checking that TalkMail can log in to {test.ImapHost} and {test.SmtpHost}...",
				async cancel =>
				{
					await MailConnection.TestAsync(test, _settings, cancel);
					return true;
				});
		}
		catch (Exception ex)
		{
			// Put the stored password back the way it was.
			if (_password.Text.Length > 0)
			{
				if (oldPassword != null) CredentialStore.Save(test.PasswordTarget, test.UserName, oldPassword);
				else CredentialStore.Delete(test.PasswordTarget);
			}
			string why = ex is OperationCanceledException ? "Cancelled." : MainForm.Friendly(ex);
			if (MessageBox.Show(this,
				"TalkMail couldn't log in with these settings.\r\n\r\n" + why + "\r\n\r\nSave the account anyway?",
				Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
				return;
			// Saving anyway puts the typed password back, since the catch above has just restored
			// the previous one.
			if (_password.Text.Length > 0)
				CredentialStore.Save(test.PasswordTarget, test.UserName, _password.Text);
		}

		// `test` is a throwaway for the connection check, but keeps the id of any account
		// being edited, so copy it onto the one that gets returned.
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

		Tag = "checked";
		DialogResult = DialogResult.OK;
	}

	/// <summary>
	/// Fills in the server boxes from the domain of the email address. Only for boxes left
	/// empty, so whatever's been typed is never overwritten.
	/// </summary>
	private void GuessServers()
	{
		// The last '@' is used, so the domain is whatever follows it; an address ending in '@'
		// gives an empty domain and guesses nothing.
		int at = _email.Text.Trim().LastIndexOf('@');
		if (at < 0) return;
		string domain = _email.Text.Trim()[(at + 1)..].ToLowerInvariant();
		if (domain.Length == 0) return;

		// User and account names are filled only when empty, so typed values survive repeated
		// guesses.
		if (_user.Text.Length == 0) _user.Text = _email.Text.Trim();
		if (_accountName.Text.Length == 0) _accountName.Text = _email.Text.Trim();

		Account? known = domain switch
		{
			"icloud.com" or "me.com" or "mac.com" => Account.ForICloud(),
			"gmail.com" or "googlemail.com" => Account.ForGmail(),
			_ => null
		};
		// The known provider's settings are applied only when both host boxes are empty, so a
		// half-filled form keeps its hosts together.
		if (known != null && _imapHost.Text.Length == 0 && _smtpHost.Text.Length == 0)
		{
			_imapHost.Text = known.ImapHost;
			_smtpHost.Text = known.SmtpHost;
			_smtpSecurity.SelectedIndex = (int)known.SmtpSecurity;
			_smtpPort.Value = known.SmtpPort;
		}

		// Most of the rest are "mail." with the same domain.
		if (_imapHost.Text.Length == 0)
			_imapHost.Text = "mail." + domain;
		if (_smtpHost.Text.Length == 0)
			_smtpHost.Text = "mail." + domain;
	}
}

/*
 * Collects a Microsoft account's name, display name and address, and writes them into Account only
 * after a sign-in for that address succeeds. The button handler first resets DialogResult to None,
 * so a bad address or a failed or cancelled sign-in keeps the dialog open for another try. With no
 * existing account, Account is a new one from Account.ForMicrosoft, and the caller reads it back
 * once the dialog ends with OK.
 */
namespace TalkMail;

/// <summary>
/// Adding a Microsoft account (Outlook.com, Hotmail, Microsoft 365), or its properties: no servers and no
/// password, since Microsoft signs you in (MicrosoftAuth).
/// </summary>
public class MicrosoftAccountDialog : FieldDialog
{
    public Account Account { get; }

    public MicrosoftAccountDialog(Account? existing) : base(existing is null ? "Add a Microsoft account" : "Account properties")
    {
        // An existing account is edited in place, but its fields are only assigned after the
        // sign-in succeeds, so cancelling leaves it as it was.
        Account = existing ?? Account.ForMicrosoft();
        var name = AddField("&Account name (shown in the folder list):", new TextBox { Text = Account.Name });
        var display = AddField("&Your name (people see this on your mail):", new TextBox { Text = Account.DisplayName });
        var email = AddField("&Email address (Outlook.com, Hotmail, Live, MSN, or work or school):", new TextBox { Text = Account.Email });
        AddButtons(existing is null ? "&Sign in with Microsoft" : "OK").Click += async (_, _) =>
        {
            // The dialog stays open until Microsoft has signed the address in.
            DialogResult = DialogResult.None;
            // Only an '@' is required here; the address is trimmed when it is used.
            if (!email.Text.Contains('@')) { Fail(email, "Please type your email address."); return; }
            try
            {
                await WaitDialog.RunAsync(this, Text, "Signing in with Microsoft...", cancel => MicrosoftAuth.GetMailTokenAsync(email.Text.Trim(), cancel));
            }
            catch (Exception ex)
            {
                // A cancelled wait shows "Cancelled." instead of the exception text; returning
                // leaves DialogResult at None, so the dialog stays open.
                MessageBox.Show(this, "TalkMail couldn't sign in with Microsoft.\r\n\r\n" + (ex is OperationCanceledException ? "Cancelled." : ex.Message), Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Account.Name = name.Text.Trim().Length > 0 ? name.Text.Trim() : email.Text.Trim();
            Account.DisplayName = display.Text.Trim();
            // The user name is always the same trimmed address.
            Account.Email = Account.UserName = email.Text.Trim();
            DialogResult = DialogResult.OK;
        };
    }
}

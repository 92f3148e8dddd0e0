/*
 * Shows the accounts from the settings as a list, and each button hands the chosen account to a
 * callback the owner sets, awaits it, then rebuilds the list so it shows whatever the callback
 * changed. Only "Set as Default" is handled here, by writing the settings directly. Rows are built
 * in the same order as Settings.Accounts, so a row's index is also the account's index.
 */
namespace TalkMail;

/// <summary>The Account Settings: the mail accounts, with the same actions as Outlook's Internet Accounts window.</summary>
public class AccountsDialog : FieldDialog
{
    private readonly Settings _settings;
    /// <summary>
    /// Called with a preset account for Gmail, iCloud or Microsoft, or with null for an account set
    /// up by hand; when unset, the buttons still refill the list.
    /// </summary>
    public Func<Account?, Task>? AddRequested;
    public Func<Account, Task>? PropertiesRequested;
    public Func<Account, Task>? RemoveRequested;
    private readonly ListBox _list = new() { Height = 200 };

    public AccountsDialog(Settings settings) : base("Internet Accounts")
    {
        _settings = settings;
        AddField("&Accounts:", _list, 460);
        AddRow(new Button { Text = "Add &Gmail account..." }).Click += async (_, _) =>
        {
            // A missing callback gives a completed task, so the await finishes at once and the
            // list is still refilled.
            await (AddRequested?.Invoke(Account.ForGmail()) ?? Task.CompletedTask);
            Fill();
        };
        AddRow(new Button { Text = "Add &iCloud account..." }).Click += async (_, _) =>
        {
            await (AddRequested?.Invoke(Account.ForICloud()) ?? Task.CompletedTask);
            Fill();
        };
        // The Microsoft button is added only when MicrosoftAuth.Ready is true.
        if (MicrosoftAuth.Ready)
        {
            AddRow(new Button { Text = "Add &Microsoft account (Outlook.com, Hotmail, Microsoft 365)..." })
                .Click += async (_, _) =>
                {
                    await (AddRequested?.Invoke(Account.ForMicrosoft()) ?? Task.CompletedTask);
                    Fill();
                };
        }
        AddRow(new Button { Text = "Add &other mail account (IMAP or POP3)..." }).Click += async (_, _) =>
        {
            await (AddRequested?.Invoke(null) ?? Task.CompletedTask);
            Fill();
        };
        AddRow(new Button { Text = "&Remove" }).Click += async (_, _) =>
        {
            if (Selected is { } a)
            {
                await (RemoveRequested?.Invoke(a) ?? Task.CompletedTask);
                Fill();
            }
        };
        AddRow(new Button { Text = "&Properties" }).Click += async (_, _) =>
        {
            if (Selected is { } a)
            {
                await (PropertiesRequested?.Invoke(a) ?? Task.CompletedTask);
                Fill();
            }
        };
        AddRow(new Button { Text = "Set as &Default" }).Click += (_, _) =>
        {
            if (Selected is not { } a)
            {
                return;
            }
            _settings.DefaultAccountId = a.Id;
            _settings.Save();
            Fill();
            ScreenReader.Speak(this, $"{a.Name} is now the default account.", interrupt: true);
        };
        AddButtons("Close", cancel: false);
        _list.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Delete && Selected is { } a)
            {
                // Keeps the Delete key from going any further once the removal is taken on here.
                e.SuppressKeyPress = true;
                await (RemoveRequested?.Invoke(a) ?? Task.CompletedTask);
                Fill();
            }
        };
        Fill();
    }

    /// <summary>
    /// Maps the selected row back to an account by index; when there are no accounts, the
    /// placeholder row sits at index 0 but Count is 0, so this gives null.
    /// </summary>
    private Account? Selected =>
        _list.SelectedIndex >= 0 && _list.SelectedIndex < _settings.Accounts.Count
            ? _settings.Accounts[_list.SelectedIndex]
            : null;

    private void Fill()
    {
        // Keeps the selection near where it was: with three accounts and the third selected,
        // removing one gives at = 2, then Math.Min(2, 1) selects row 1; with no selection, -1
        // becomes 0.
        var at = Math.Max(0, _list.SelectedIndex);
        _list.Items.Clear();
        foreach (var a in _settings.Accounts)
        {
            _list.Items.Add($"{a.Name}, {a.Email}, {(a.Pop3 ? "mail (POP3)" : "mail (IMAP)")}"
                            + (a.Id == _settings.DefaultAccountId ? " (default)" : ""));
        }
        if (_list.Items.Count == 0)
        {
            _list.Items.Add("(no accounts yet)");
        }
        _list.SelectedIndex = Math.Min(at, _list.Items.Count - 1);
        _list.Focus();
    }
}

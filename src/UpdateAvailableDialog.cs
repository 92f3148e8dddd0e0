/*
 * Shows the new version's notes and turns the button pressed into an UpdateChoice: Install now
 * gives Install, the optional skip button gives Skip, and anything else, including closing the
 * window, gives Later. The constructor is private, so Ask is the only entry point, and it disposes
 * the dialog when it is done.
 */
namespace TalkMail;

/// <summary>Offers a new version: install it now, later (this session), or skip this version.</summary>
public class UpdateAvailableDialog : FieldDialog
{
    private UpdateAvailableDialog(UpdateInfo info, bool composing, bool offerSkip) : base("Update available - TalkMail")
    {
        // Each note goes on its own line after "- ", and the warning about the open message is
        // added only while composing.
        var about = AddText("About the update", $"TalkMail {info.DisplayVersion} is available. You have {Updater.CurrentDisplay}.\r\n\r\n{info.Headline}"
            + string.Concat(info.Notes.Select(n => "\r\n- " + n))
            + (composing ? "\r\n\r\nInstalling closes the message you're writing first." : ""));
        if (offerSkip) AddRow(new Button { Text = "&Skip this version", DialogResult = DialogResult.Ignore });
        AddButtons("&Install now");
        ((Button)CancelButton).Text = "&Later";
        // Focus starts on the update text rather than on a button.
        Shown += (_, _) => about.Focus();
    }

    public static UpdateChoice Ask(IWin32Window owner, UpdateInfo info, bool composing, bool offerSkip)
    {
        using var dialog = new UpdateAvailableDialog(info, composing, offerSkip);
        return dialog.ShowDialog(owner) switch
        {
            DialogResult.OK => UpdateChoice.Install,
            DialogResult.Ignore => UpdateChoice.Skip,
            _ => UpdateChoice.Later
        };
    }
}

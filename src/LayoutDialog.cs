/*
 * Shows the window layout settings as check boxes and a position list, each starting from the
 * current Settings value. The values are copied back into the same Settings object only when OK is
 * clicked; closing the dialog any other way leaves the settings unchanged.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MimeKit;


namespace TalkMail;

/// <summary>How the window is laid out, for those who can see it.</summary>
public class LayoutDialog : FieldDialog
{
    public LayoutDialog(Settings s) : base("Window Layout Properties")
    {
        var folders = AddRow(new CheckBox { Text = "&Folder List", Checked = s.ShowFolderList });
        var toolbar = AddRow(new CheckBox { Text = "&Toolbar", Checked = s.ShowToolbar });
        var status = AddRow(new CheckBox { Text = "&Status Bar", Checked = s.ShowStatusBar });
        var preview = AddRow(new CheckBox { Text = "Show &preview pane", Checked = s.ShowPreviewPane });
        var where = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        where.Items.AddRange(["Below messages", "Beside messages"]);
        // Row 0 means below and row 1 means beside, matching the order the items are added; the OK
        // handler reads index 1 back as beside.
        AddField("Preview pane &position:", where, 320).SelectedIndex = s.PreviewBeside ? 1 : 0;
        var whole = AddRow(new CheckBox
        {
            Text = "Show the &whole message in the preview pane as I arrow through the list",
            Checked = s.PreviewWholeMessage
        });
        AddButtons("OK", true).Click += (_, _) =>
        {
            s.ShowFolderList = folders.Checked;
            s.ShowToolbar = toolbar.Checked;
            s.ShowStatusBar = status.Checked;
            s.ShowPreviewPane = preview.Checked;
            s.PreviewBeside = where.SelectedIndex == 1;
            s.PreviewWholeMessage = whole.Checked;
        };
    }
}

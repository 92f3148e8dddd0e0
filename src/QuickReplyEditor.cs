/*
 * Edits a QuickReply in place. The two fields start from its Name and Text, and OK writes them
 * back to that same object only when neither field is blank; the caller reads the result through
 * Reply.
 */
using System.Windows.Forms;

namespace TalkMail;

public class QuickReplyEditor : FieldDialog {
    public QuickReply Reply { get; }

    readonly TextBox _name = new();
    readonly TextBox _text = new() {Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, Height = 180};

    public QuickReplyEditor(QuickReply reply) : base(reply.Name.Length == 0 ? "New Quick Reply" : "Edit Quick Reply") {
        Reply = reply;
        AddField("&Name (what you'll pick it by):", _name, 420).Text = reply.Name;
        // Collapsing CRLF to LF first stops existing CRLF pairs from becoming CR CR LF when every
        // LF is widened for the multiline box.
        AddField("&Text:", _text, 420).Text = reply.Text.Replace("\r\n", "\n").Replace("\n", "\r\n");
        AddButtons("OK").Click += (_, _) => {
            // Clearing DialogResult keeps the dialog open so the field can be corrected.
            if (_name.Text.Trim().Length == 0) { DialogResult = DialogResult.None; Fail(_name, "Give the quick reply a name."); return; }
            if (_text.Text.Trim().Length == 0) { DialogResult = DialogResult.None; Fail(_text, "Type the text of the quick reply."); return; }
            Reply.Name = _name.Text.Trim();
            // The name is trimmed, but the text is kept exactly as typed; trimming is only used
            // for the emptiness check.
            Reply.Text = _text.Text;
        };
        Shown += (_, _) => _name.Focus();
    }
}

namespace TalkMail;

/// <summary>Help, Report a Problem (or Suggest a Feature): sent to nordatia.net through ErrorReports.</summary>
public class ReportDialog : FieldDialog
{
    public ReportDialog(bool suggest) : base(suggest ? "Suggest a Feature" : "Report a Problem")
    {
        var text = AddField(suggest ? "&Your idea:" : "&What happened (and what you were doing):",
            new TextBox { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, Height = 200 }, 480);
        var reply = AddField("&Reply address (optional, if you'd like an answer):", new TextBox(), 480);
        var send = AddButtons("&Send");
        // Mono closes a modal form as soon as a button's DialogResult is set, before Click runs: OK is set once it's sent.
        send.DialogResult = DialogResult.None;
        send.Click += async (_, _) =>
        {
            // The dialog stays open while it sends, and after a failure so it can be sent again.
            DialogResult = DialogResult.None;
            if (text.Text.Trim().Length == 0) { Fail(text, suggest ? "Type your idea first." : "Type what happened first."); return; }
            send.Enabled = false;
            try
            {
                await ErrorReports.SendAsync(suggest ? "suggestion" : "problem", text.Text.Trim(), reply.Text.Trim());
                MessageBox.Show(this, "Sent. Thank you.", Text);
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "TalkMail couldn't send it:\n" + UpdateErrors.Friendly(ex), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                send.Enabled = true;
            }
        };
    }
}

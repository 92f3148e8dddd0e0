using System.Windows.Forms;

namespace TalkMail;

/// <summary>The "Downloading update" window: says what's happening, fills in
/// a bar, and lets you cancel without leaving a half-written installer
/// behind.</summary>
public sealed class UpdateDownloadDialog : Form {
    readonly UpdateInfo _info;
    readonly ProgressBar _bar;
    readonly Label _label;
    readonly CancellationTokenSource _cts;
    string? _path;
    int _lastSpoken = -1;

    UpdateDownloadDialog(UpdateInfo info) {
        _info = info;
        Text = "Downloading update - TalkMail";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        // No close box: the window closes only when RunAsync sets DialogResult, after the download
        // finishes, fails or sees the cancellation.
        ControlBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(12);

        _label = new Label {Text = $"Downloading TalkMail {info.DisplayVersion}...", AutoSize = true};
        _bar = new ProgressBar {Width = 420, Minimum = 0, Maximum = 100, AccessibleName = "Download progress"};
        var cancel = new Button {Text = "Cancel", AutoSize = true};
        _cts = new CancellationTokenSource();
        // Disabled so a second press does nothing; the dialog stays open until the download
        // notices the token.
        cancel.Click += (_, _) => { cancel.Enabled = false; _cts.Cancel(); };
        CancelButton = cancel;
        // Setting CancelButton gives the button DialogResult.Cancel, which would close the dialog
        // at once while the download runs on.
        cancel.DialogResult = DialogResult.None;

        var stack = new FlowLayoutPanel {AutoSize = true, FlowDirection = FlowDirection.TopDown};
        stack.Controls.AddRange(new Control[] {_label, _bar, cancel});
        Controls.Add(stack);
        // The download starts only once the window is showing, so setting DialogResult at the end
        // can close it.
        Shown += async (_, _) => await RunAsync();
    }

    async Task RunAsync() {
        ScreenReader.Speak(this, _label.Text, interrupt: true);
        // Created here on the UI thread, so each report runs on that thread even though the
        // download runs under Task.Run.
        var progress = new Progress<int>(pct => {
            _bar.Value = pct;
            _label.Text = $"Downloading TalkMail {_info.DisplayVersion}: {pct} percent";
            // Let a screen reader know roughly how far along the download is,
            // without shouting: only at every tenth of the way.
            int ten = pct / 10 * 10;
            // Example: 37 percent speaks "30 percent" once; 0 and 100 are never spoken.
            if (ten > _lastSpoken && ten > 0 && ten < 100) { _lastSpoken = ten; ScreenReader.Speak(this, $"{ten} percent", interrupt: true); }
        });
        try {
            _path = await Task.Run(() => Updater.DownloadAsync(_info, progress, _cts.Token));
            DialogResult = DialogResult.OK;
        } catch (OperationCanceledException) {
            DialogResult = DialogResult.Cancel;
        } catch (Exception ex) {
            MessageBox.Show(this, "Could not download the update:\n" + UpdateErrors.Friendly(ex), "TalkMail",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            DialogResult = DialogResult.Cancel;
        }
    }

    protected override void Dispose(bool disposing) {
        if (disposing) _cts.Dispose();
        base.Dispose(disposing);
    }

    public static string? Download(IWin32Window owner, UpdateInfo info) {
        using var dlg = new UpdateDownloadDialog(info);
        // Null after a cancel or a failure.
        return dlg.ShowDialog(owner) == DialogResult.OK ? dlg._path : null;
    }
}

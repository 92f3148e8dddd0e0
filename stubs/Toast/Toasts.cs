// Stands in for Microsoft.Toolkit.Uwp.Notifications (Windows toast notifications): the members TalkMail calls, in the
// same namespace. A shown toast is a small window at the bottom right of the screen; a click on it, or on one of its
// buttons, raises ToastNotificationManagerCompat.OnActivated with the toast's or the button's arguments.
namespace Microsoft.Toolkit.Uwp.Notifications;

/// <summary>Activation arguments as the toolkit writes them: key=value pairs joined by ';', with %, ; and = escaped.</summary>
public sealed class ToastArguments
{
    private readonly List<KeyValuePair<string, string?>> _pairs = new();

    internal ToastArguments Add(string key, string? value)
    {
        int i = _pairs.FindIndex(p => p.Key == key);
        if (i < 0) _pairs.Add(new(key, value));
        else _pairs[i] = new(key, value);
        return this;
    }

    public bool TryGetValue(string key, out string value)
    {
        int i = _pairs.FindIndex(p => p.Key == key);
        value = i < 0 ? null! : _pairs[i].Value!;
        return i >= 0;
    }

    public static ToastArguments Parse(string? text)
    {
        var args = new ToastArguments();
        foreach (string pair in (text ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = pair.IndexOf('=');
            args.Add(Decode(eq < 0 ? pair : pair.Substring(0, eq)), eq < 0 ? null : Decode(pair.Substring(eq + 1)));
        }
        return args;
    }

    /// <summary>These arguments with over's put over them.</summary>
    internal ToastArguments With(ToastArguments over)
    {
        ToastArguments all = Parse(ToString());
        over._pairs.ForEach(p => all.Add(p.Key, p.Value));
        return all;
    }

    public override string ToString() =>
        string.Join(";", _pairs.Select(p => p.Value == null ? Encode(p.Key) : Encode(p.Key) + "=" + Encode(p.Value)));

    private static string Encode(string s) => s.Replace("%", "%25").Replace(";", "%3B").Replace("=", "%3D");
    private static string Decode(string s) => s.Replace("%3B", ";").Replace("%3D", "=").Replace("%25", "%");
}

public sealed class ToastButton
{
    internal string Content = "";
    internal readonly ToastArguments Arguments = new();

    public ToastButton SetContent(string content) { Content = content; return this; }

    public ToastButton AddArgument(string key, string value) { Arguments.Add(key, value); return this; }
}

/// <summary>The toast as it is about to be shown; a toast with the same Tag and Group replaces the earlier one.</summary>
public sealed class ToastNotification
{
    public string Tag { get; set; } = "";
    public string Group { get; set; } = "";
    public DateTimeOffset? ExpirationTime { get; set; }
}

public delegate void CustomizeToast(ToastNotification toast);

public sealed class ToastContentBuilder
{
    private readonly ToastArguments _arguments = new();
    private readonly List<string> _texts = new();
    private readonly List<ToastButton> _buttons = new();

    public ToastContentBuilder AddArgument(string key, string value) { _arguments.Add(key, value); return this; }

    public ToastContentBuilder AddText(string text) { _texts.Add(text); return this; }

    public ToastContentBuilder AddButton(ToastButton button) { _buttons.Add(button); return this; }

    public void Show() => Show(null);

    public void Show(CustomizeToast? customize)
    {
        var toast = new ToastNotification();
        customize?.Invoke(toast);
        // As in the toolkit, the toast's arguments come with a click on a button too, under the button's own.
        ToastWindow.Open(toast, _texts.ToList(), _arguments.ToString(), _buttons.Select(b => (b.Content, _arguments.With(b.Arguments).ToString())).ToList());
    }
}

public sealed class ToastNotificationActivatedEventArgsCompat
{
    public string Argument { get; internal set; } = "";
}

public delegate void OnActivated(ToastNotificationActivatedEventArgsCompat e);

public static class ToastNotificationManagerCompat
{
    public static event OnActivated? OnActivated;

    internal static void Activate(string argument) => OnActivated?.Invoke(new ToastNotificationActivatedEventArgsCompat { Argument = argument });
}

internal sealed class ToastWindow : Form
{
    private static readonly List<ToastWindow> OnScreen = new();
    private readonly ToastNotification _toast;

    public static void Open(ToastNotification toast, List<string> texts, string arguments, List<(string Content, string Arguments)> buttons)
    {
        // Windows shows toasts whatever thread asks; here the window is made on the thread of the program's first form.
        Form? main = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
        if (main != null && main.InvokeRequired) { main.BeginInvoke(new Action(() => Open(toast, texts, arguments, buttons))); return; }
        // A toast replaces only those already on screen with the same non-empty Tag and the same
        // Group. Toasts with an empty Tag never replace each other, so each one stays until it is
        // clicked or expires.
        foreach (ToastWindow old in OnScreen.Where(w => w._toast.Tag.Length > 0 && w._toast.Tag == toast.Tag && w._toast.Group == toast.Group).ToList())
            old.Close();
        new ToastWindow(toast, texts, arguments, buttons).Show();
    }

    private ToastWindow(ToastNotification toast, List<string> texts, string arguments, List<(string Content, string Arguments)> buttons)
    {
        _toast = toast;
        Text = "Notification";
        FormBorderStyle = FormBorderStyle.FixedToolWindow;
        TopMost = true;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(8) };
        foreach (string text in texts)
            panel.Controls.Add(new Label { Text = text, AutoSize = true, MaximumSize = new Size(360, 0) });
        foreach (var (content, buttonArguments) in buttons)
        {
            var button = new Button { Text = content, AutoSize = true };
            button.Click += (_, _) => Clicked(buttonArguments);
            panel.Controls.Add(button);
        }
        Controls.Add(panel);
        foreach (Control c in panel.Controls.OfType<Label>().Cast<Control>().Append(panel).Append(this))
            c.Click += (_, _) => Clicked(arguments);
        if (toast.ExpirationTime is DateTimeOffset until)
        {
            // The delay is the time left until ExpirationTime, but at least 1 ms. A toast whose
            // expiration has already passed is still shown, and it closes on the timer's first
            // tick.
            var timer = new System.Windows.Forms.Timer { Interval = Math.Max(1, (int)(until - DateTimeOffset.Now).TotalMilliseconds) };
            timer.Tick += (_, _) => Close();
            FormClosed += (_, _) => timer.Dispose();
            timer.Start();
        }
        OnScreen.Add(this);
        FormClosed += (_, _) => OnScreen.Remove(this);
    }

    protected override bool ShowWithoutActivation => true;

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        Rectangle area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 800);
        Location = new Point(area.Right - Width - 16, area.Bottom - Height - 16);
    }

    private void Clicked(string arguments)
    {
        Close();
        // OnActivated is raised here on the UI thread, after the window is closed. The toolkit
        // raises it on a background thread.
        ToastNotificationManagerCompat.Activate(arguments);
    }
}

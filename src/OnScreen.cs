using System.Runtime.InteropServices;

namespace TalkMail;

/// <summary>
/// Shows new messages as a small always-on-top box at the bottom right of
/// the screen. Recent notices are also kept so the Announcements dialog can
/// list them.
/// </summary>
public static class OnScreen
{
    /// <summary>Text of everything shown this session, oldest first.</summary>
    static readonly List<(DateTime Time, string Text)> History = new();

    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while Show adds from other
    /// threads.
    /// </summary>
    public static IReadOnlyList<(DateTime Time, string Text)> Recent
    { get { lock (History) return History.ToList(); } }

    public static void Show(string text)
    {
        // Blank text is neither recorded nor shown.
        if (string.IsNullOrWhiteSpace(text)) return;
        lock (History)
        {
            // Recorded before the Enabled check, so the Announcements dialog still lists notices
            // while the box is turned off.
            History.Add((DateTime.Now, text));
            // Caps the list at 200; the 201st notice drops the oldest.
            if (History.Count > 200) History.RemoveAt(0);
        }
        if (!Enabled) return;

        // Reconnect notices can arrive on a background thread. Touching a
        // form handle from there would throw, so always hand off to the UI.
        MainForm? main = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
        // With no live main form there is nowhere to marshal to; the notice stays in History only.
        if (main == null || main.IsDisposed || !main.IsHandleCreated) return;
        try { main.BeginInvoke(new Action(() => ShowNow(text))); }
        catch (Exception) { /* closing */ }
    }

    static Popup? _popup;

    static void ShowNow(string text)
    {
        // One box is reused: a later notice replaces the earlier text and restarts the timer.
        if (_popup == null || _popup.IsDisposed) _popup = new Popup();
        _popup.ShowText(text);
    }

    public static bool Enabled { get; set; } = true;

    /// <summary>
    /// A small topmost box that never takes focus. Clicking it hides it, and
    /// it hides itself after a few seconds.
    /// </summary>
    sealed class Popup : Form
    {
        const int SW_HIDE = 0;
        const int SW_SHOWNOACTIVATE = 4;
        const uint SWP_NOACTIVATE = 0x10, SWP_SHOWWINDOW = 0x40;
        static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        const int Pad = 12;
        const int MaxWidth = 420;
        const TextFormatFlags Flags = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix;

        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hWnd, int cmd);

        [DllImport("user32.dll")]
        static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y,
            int cx, int cy, uint flags);

        string _text = "";
        readonly Font _font = new(SystemFonts.MessageBoxFont!.FontFamily, 12);
        readonly System.Windows.Forms.Timer _hide = new() { Interval = 7000 };

        public Popup()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = SystemColors.Info;
            ForeColor = SystemColors.InfoText;
            Text = "TalkMail";
            DoubleBuffered = true;
            _hide.Tick += (_, _) => { _hide.Stop(); HideBox(); };
            Click += (_, _) => HideBox();
        }

        /// <summary>
        /// Together with WS_EX_NOACTIVATE, showing the box leaves keyboard and screen reader focus
        /// where the user is working.
        /// </summary>
        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x00000008   // WS_EX_TOPMOST
                           |  0x00000080   // WS_EX_TOOLWINDOW: keeps it off the taskbar and Alt+Tab
                           |  0x08000000;  // WS_EX_NOACTIVATE
                return cp;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var r = new Rectangle(Pad, Pad, ClientSize.Width - Pad * 2, ClientSize.Height - Pad * 2);
            TextRenderer.DrawText(e.Graphics, _text, _font, r, ForeColor, Flags);
            ControlPaint.DrawBorder(e.Graphics, ClientRectangle, SystemColors.WindowFrame, ButtonBorderStyle.Solid);
        }

        public void ShowText(string text)
        {
            _text = text;
            AccessibleName = text;

            // Width 0 plus WordBreak wraps at MaxWidth and lets the height grow. For example, a
            // 700 px line wraps to two lines with a client width of 420 + 24 + 2 = 446.
            Size size = TextRenderer.MeasureText(text, _font, new Size(MaxWidth, 0), Flags);
            var clientSize = new Size(Math.Min(MaxWidth, size.Width) + Pad * 2 + 2,
                                      size.Height + Pad * 2);
            // Falls back to a fixed area when there is no primary screen.
            Rectangle work = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 800);

            // For example, a work area of 1920x1040 and a box of 446x70 give x = 1920 - 446 - 16 =
            // 1458 and y = 1040 - 70 - 16 = 954.
            int x = work.Right - clientSize.Width - 16;
            int y = work.Bottom - clientSize.Height - 16;

            SetWindowPos(Handle, HWND_TOPMOST, x, y, clientSize.Width, clientSize.Height, SWP_NOACTIVATE | SWP_SHOWWINDOW);
            ShowWindow(Handle, SW_SHOWNOACTIVATE);

            Invalidate();
            // Stop before Start so every new notice gets the full seven seconds.
            _hide.Stop();
            _hide.Start();
        }

        /// <summary>
        /// Hidden, not closed, so the same window is reused for the next notice.
        /// </summary>
        void HideBox() => ShowWindow(Handle, SW_HIDE);
    }
}

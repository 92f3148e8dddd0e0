using System.Security.Cryptography;
using System.Text;

namespace TalkMail;

static class Program
{
    /// <summary>
    /// Wakes the copy that's already running.
    ///
    /// A second copy of TalkMail never shows a window of its own; instead it
    /// signals the running one to bring its window forward.
    /// </summary>
    public static EventWaitHandle? ShowSignal { get; private set; }

    /// <summary>
    /// Empty unless this start replaced the mail store with an old backup -
    /// see <see cref="Backup.FinishPendingRestore"/>.
    /// </summary>
    public static string? RestoredFrom { get; private set; }

    /// <summary>
    /// Windows Forms and the clipboard need a single-threaded apartment.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        // Never let an unhandled exception escape without noticing: UI
        // exceptions are logged and reported, background ones logged.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        // In CatchException mode, UI-thread exceptions land here and the message loop keeps
        // running.
        Application.ThreadException += (_, e) => Report(e.Exception, "UI");
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) Log.Crash(ex, "background");
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log.Error(e.Exception, "unobserved task");
            // Marking the fault observed stops the runtime from escalating it.
            e.SetObserved();
        };

        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);

        // One mutex per mail folder, not just one per machine.
        string scope = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(Settings.BaseDir.ToLowerInvariant()))).Substring(0, 16);
        // The path is lowercased so paths that differ only in case share one mutex. The first 16
        // hex characters of its SHA-256 keep the name short and free of path characters. "Local\"
        // limits the mutex to this session.
        string mutexName = "Local\\TalkMail-" + scope;
        using var mutex = new Mutex(false, mutexName);
        // AutoReset: each Set wakes one waiter and then resets itself.
        ShowSignal = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\TalkMail-Show-" + scope);

        // When restarting, the old copy may still be shutting down and
        // holding the mutex, so wait up to two minutes for it to let go.
        // Otherwise just wake the running copy.
        bool restarting = args.Contains("--restart");
        bool first;
        // A timeout of 0 tests and returns at once. An abandoned mutex means the last owner exited
        // without releasing it, and ownership still passes to this thread.
        try { first = mutex.WaitOne(restarting ? 120_000 : 0); }
        catch (AbandonedMutexException) { first = true; }

        if (!first)
        {
            // The second copy exits without any window of its own.
            ShowSignal.Set();
            return;
        }

        // A backup being restored has to go in BEFORE anything opens the
        // mail database.
        try { RestoredFrom = Backup.FinishPendingRestore(); }
        catch (Exception ex)
        {
            MessageBox.Show("The backup couldn't be restored:\r\n\r\n" + ex.Message,
                "TalkMail", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        Settings.Identity = Identities.Current();

        // Offer the chance to switch accounts before reading anything - it
        // only comes up when more than one mailbox has been set up.
        if (Identities.AskAtStart)
        {
            // Cleared before the count check, so the question is asked at most once, even with a
            // single mailbox.
            Identities.AskAtStart = false;
            if (Identities.All().Count > 1)
            {
                using var who = new IdentitiesDialog(choosing: true);
                who.ShowDialog();
                string? chosen = who.SwitchTo;
                // Null means the dialog was left without a choice, so the current identity stays.
                if (chosen != null)
                {
                    Identities.SetCurrent(chosen);
                    Settings.Identity = chosen;
                }
            }
        }

        // So a crash report can be traced: every copy opens by writing its
        // own version.
        Log.Info("TalkMail " + Application.ProductVersion + " started");
        try
        {
            Application.Run(new MainForm());
        }
        finally
        {
            // Let go of the single-instance mutex AFTER the message loop has
            // ended, on the thread that owns it.
            try { mutex.ReleaseMutex(); } catch (Exception) { }
        }
    }

    /// <summary>
    /// Write the full detail down and say briefly out loud what happened. The dialog
    /// reads as one control ("Something went wrong in TalkMail...") so a failure is
    /// announced instead of the window quietly going dead.
    /// </summary>
    static void Report(Exception ex, string where)
    {
        Log.Crash(ex, where);
        // The dialog says what broke - never tears the window down silently.
        MessageBox.Show("Something went wrong in TalkMail:\r\n\r\n" + ex.Message,
            "TalkMail", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}

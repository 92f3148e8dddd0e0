namespace TalkMail;

static class Program
{
    [STAThread]
    static void Main()
    {
        // An exception inside an event handler or a background continuation would
        // otherwise tear the whole app down without a word. Anywhere we can still
        // say something, it says what happened.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => Report(e.Exception, "UI");
        // After this event the process still ends, so only a log is written and no dialog is
        // shown.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex)
                Log.Crash(ex, "background");
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log.Error(e.Exception, "unobserved task");
            // Marking the exception observed stops it from being escalated; it is logged only,
            // because nothing is waiting on that task.
            e.SetObserved();
        };

        ApplicationConfiguration.Initialize();
        Log.Info("TalkMail " + Application.ProductVersion + " started");
        Application.Run(new MainForm());
    }

    /// <summary>
    /// Write the full detail down and say briefly out loud what happened. The dialog
    /// reads as one control ("Something went wrong in TalkMail...") so a failure is
    /// announced instead of the window quietly going dead.
    /// </summary>
    static void Report(Exception ex, string where)
    {
        Log.Crash(ex, where);
        MessageBox.Show(
            "Something went wrong in TalkMail:\r\n\r\n" + ex.Message,
            "TalkMail", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}

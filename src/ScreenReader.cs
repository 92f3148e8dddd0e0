using System.Reflection;
using System.Runtime.Versioning;

namespace TalkMail;

/// <summary>
/// Talks to the screen reader.
/// </summary>
public static class ScreenReader
{
    static object? _jaws;                 // the COM object, kept so JAWS is only asked once
    static DateTime _lastCheck = DateTime.MinValue;
    static bool _jawsRunning;

    static bool JawsRunning()
    {
        // Process lookup is costly, so the result is reused for five seconds; a JAWS exit can go
        // unnoticed for up to that long.
        if (DateTime.Now - _lastCheck > TimeSpan.FromSeconds(5))
        {
            _lastCheck = DateTime.Now;
            _jawsRunning = System.Diagnostics.Process.GetProcessesByName("jfw").Length > 0;
            if (!_jawsRunning)
                _jaws = null;
        }
        return _jawsRunning;
    }

    /// <summary>
    /// Speak text through the installed screen reader. With JAWS it goes through
    /// JAWS' own interface; otherwise it is raised as a UIA notification.
    /// </summary>
    public static void Speak(Control target, string text, bool interrupt = false)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        // If the JAWS call fails, the UIA route below still speaks, so nothing is lost.
        if (JawsRunning() && TrySpeakJaws(text, interrupt)) return;
        try
        {
            target.AccessibilityObject.RaiseAutomationNotification(
                System.Windows.Forms.Automation.AutomationNotificationKind.Other,
                interrupt
                    ? System.Windows.Forms.Automation.AutomationNotificationProcessing.ImportantMostRecent
                    : System.Windows.Forms.Automation.AutomationNotificationProcessing.All,
                text);
        }
        catch (Exception)
        {
            // UIA is sometimes refused mid-update; a missed announcement is better than a crash.
        }
    }

    // Late binding, so the build does not need JAWS installed and does not declare
    // a COM reference nothing else uses.
    static bool TrySpeakJaws(string text, bool interrupt)
    {
        try
        {
            // A missing ProgID makes GetTypeFromProgID return null, and the exception that follows
            // lands in the catch, which is why the null-forgiving operator can stand here.
            _jaws ??= Activator.CreateInstance(Type.GetTypeFromProgID("FreedomSci.JawsApi")!);
            if (_jaws == null) return false;
            _jaws.GetType().InvokeMember("SayString", BindingFlags.InvokeMethod, null, _jaws, new object[] { text, interrupt });
            return true;
        }
        catch (Exception)
        {
            // The COM object is cleared so the next call builds it again.
            _jaws = null;      // COM server gone or not installed: go back to UIA
            return false;
        }
    }
}

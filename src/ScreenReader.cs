using System.Reflection;
using System.Runtime.Versioning;
using System.Speech.Synthesis;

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
    public static void Speak(Control target, string text, bool interrupt = false, bool force = false)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        OnScreen.Show(text);
        interrupt |= force;     // force: the name some callers give interrupt
        if (!AppInFront())
        {
            // Hidden or behind another window: BackgroundSpeech 0 is the Windows voice, 1 the
            // screen reader (through the toast it reads), 2 both.
            if (BackgroundSpeech != 1) SpeakWithWindowsVoice(text, interrupt);
            if (BackgroundSpeech >= 1) BackgroundNotify?.Invoke(text);
            return;
        }
        // If the JAWS call fails, the UIA route below still speaks, so nothing is lost.
        if (JawsRunning() && TrySpeakJaws(text, interrupt)) return;
        try
        {
            Raise();
        }
        catch (Exception)
        {
            // UIA is sometimes refused mid-update; a missed announcement is better than a crash.
        }
        // A method of its own, so that where Windows Forms lacks the call (Mono) its failure comes inside the try.
        void Raise() =>
            target.AccessibilityObject.RaiseAutomationNotification(
                System.Windows.Forms.Automation.AutomationNotificationKind.Other,
                interrupt
                    ? System.Windows.Forms.Automation.AutomationNotificationProcessing.ImportantMostRecent
                    : System.Windows.Forms.Automation.AutomationNotificationProcessing.All,
                text);
    }

    public static int BackgroundSpeech { get; set; }
    public static Action<string>? BackgroundNotify { get; set; }
    public static string VoiceName { get; set; } = "";
    public static int VoiceRate { get; set; }
    public static int VoiceVolume { get; set; } = 100;
    static SpeechSynthesizer? _voice;
    static string? _voiceOf;             // the VoiceName _voice was made with

    /// <summary>Whether one of TalkMail's windows is the one the user is in.</summary>
    public static bool AppInFront() => Form.ActiveForm != null;

    public static List<string> WindowsVoices()
    {
        try { using var s = new SpeechSynthesizer(); return s.GetInstalledVoices().Select(v => v.VoiceInfo.Name).ToList(); }
        catch (Exception) { return new(); }
    }

    /// <summary>Speak with the Windows (SAPI) voice chosen in Options, at its speed and volume.</summary>
    public static void SpeakWithWindowsVoice(string text, bool interrupt)
    {
        try
        {
            // A new synthesizer for another voice, as the default voice ("") has no name to select.
            if (_voiceOf != VoiceName) { _voice?.Dispose(); _voice = new SpeechSynthesizer(); _voiceOf = VoiceName; }
            if (VoiceName.Length > 0) _voice!.SelectVoice(VoiceName);
            if (interrupt) _voice!.SpeakAsyncCancelAll();
            _voice!.Rate = VoiceRate;
            _voice.Volume = VoiceVolume;
            _voice.SpeakAsync(text);
        }
        catch (Exception)
        {
            // No voice installed, or the chosen one gone: nothing is said, as with the screen reader.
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

using Microsoft.Win32;

namespace TalkMail;

/// <summary>Options' "Start TalkMail when Windows starts": TalkMail's value in the current user's Run key.</summary>
public static class StartWithWindows
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Name = "TalkMail";

    public static bool IsOn
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(Name) != null;
        }
    }

    /// <summary>Turns it on or off; false when Windows refused.</summary>
    public static bool Set(bool on)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey)!;
            if (on) key.SetValue(Name, "\"" + Application.ExecutablePath + "\"");
            else key.DeleteValue(Name, false);
            return true;
        }
        catch (Exception e)
        {
            Log.Info("Start with Windows not changed: " + e.Message);
            return false;
        }
    }

    /// <summary>When it is on, points it at this copy, so it still starts after TalkMail was moved or installed elsewhere.</summary>
    public static void KeepPathCurrent()
    {
        if (IsOn) Set(true);
    }
}

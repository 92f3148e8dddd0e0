using System.Runtime.InteropServices;

namespace TalkMail;

/// <summary>The hide-and-show key: a hot key for the whole desktop, through Windows' RegisterHotKey.</summary>
public static class HideKey
{
    public const int WM_HOTKEY = 0x0312;
    /// <summary>The id MainForm.WndProc answers.</summary>
    public const int Id = 21576;
    private const uint MOD_ALT = 1, MOD_CONTROL = 2, MOD_SHIFT = 4, MOD_NOREPEAT = 0x4000;

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint key);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    /// <summary>Gives the window this key in place of any it had; false when another program has it. No key always succeeds.</summary>
    public static bool Register(IntPtr window, Keys keys)
    {
        Unregister(window);
        if (keys == Keys.None) return true;
        uint mods = MOD_NOREPEAT | ((keys & Keys.Control) != 0 ? MOD_CONTROL : 0) | ((keys & Keys.Shift) != 0 ? MOD_SHIFT : 0) | ((keys & Keys.Alt) != 0 ? MOD_ALT : 0);
        return RegisterHotKey(window, Id, mods, (uint)(keys & Keys.KeyCode));
    }

    public static void Unregister(IntPtr window) => UnregisterHotKey(window, Id);

    /// <summary>The key as it is said: "Ctrl+Shift+T", "Grave accent", "None".</summary>
    public static string Name(Keys keys) =>
        ((keys & Keys.Control) != 0 ? "Ctrl+" : "") + ((keys & Keys.Shift) != 0 ? "Shift+" : "") + ((keys & Keys.Alt) != 0 ? "Alt+" : "")
        + ((keys & Keys.KeyCode) switch
        {
            Keys.Oem3 => "Grave accent",
            var k and >= Keys.D0 and <= Keys.D9 => ((char)k).ToString(),
            var k => k.ToString()
        });
}

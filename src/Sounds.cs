using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using NAudio.Wave;

namespace TalkMail;

public static class Sounds
{
    private const string AppKey = @"AppEvents\Schemes\Apps\TalkMail";
    private const string LabelsKey = @"AppEvents\EventLabels";
    private const uint SND_ASYNC = 0x0001;
    private const uint SND_NODEFAULT = 0x0002;
    private const uint SND_ALIAS = 0x00010000;
    private const uint SND_APPLICATION = 0x0080;

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern bool PlaySound(string? sound, IntPtr module, uint flags);

    // (event, Windows sound event, what the settings dialog calls it, default
    // sound file in Windows' Media folder)
    private static readonly (SoundEvent e, string key, string label, string sound)[] Events =
    {
        (SoundEvent.NewMail, "TalkMailNewMail", "New mail arrived", @"Windows Notify Email.wav"),
        (SoundEvent.CheckStarted, "TalkMailCheckStarted", "Checking for mail", @"Windows Navigation Start.wav"),
        (SoundEvent.CheckFinished, "TalkMailCheckFinished", "Mail check finished, no new mail", ""),
        (SoundEvent.MessageSent, "TalkMailSent", "Message sent", @"Windows Notify Messaging.wav"),
        (SoundEvent.MailError, "TalkMailError", "Mail problem", @"Windows Exclamation.wav"),
        (SoundEvent.Reminder, "TalkMailReminder", "Calendar reminder", @"Windows Notify Calendar.wav"),
        (SoundEvent.FolderMail, "TalkMailFolderMail", "New mail in one of my folders", @"Windows Message Nudge.wav"),
    };

    public static void Register()
    {
        try
        {
            using var root = Registry.CurrentUser.CreateSubKey(AppKey)!;
            // The default value of the app key is the name Windows shows for the program in its
            // sound settings.
            root.SetValue("", "TalkMail");
            var media = MediaFolder;
            foreach (var (_, key, label, sound) in Events)
            {
                // EventLabels holds the name the Sounds control panel shows for each event.
                using (var lbl = Registry.CurrentUser.CreateSubKey(Path.Combine(LabelsKey, key))!)
                    lbl.SetValue("", label);
                // the default sound, if Windows has it
                var file = sound.Length > 0 && File.Exists(Path.Combine(media, sound)) ? Path.Combine(media, sound) : "";
                // CheckFinished has no default file, so its default stays "" and it is silent
                // until a sound is chosen.
                using var ev = root.CreateSubKey(key)!;
                using (var def = ev.CreateSubKey(".Default")!) def.SetValue("", file);
                using var cur = ev.CreateSubKey(".Current")!;
                // Only fills .Current when it has no value, so a sound the user picked in Windows'
                // Sounds control panel survives every later Register call. .Default is rewritten
                // each time.
                if (cur.GetValue("") == null) cur.SetValue("", file);
            }
        }
        catch (Exception e) { Log.Error(e, "Register"); }
    }

    public static void Play(SoundEvent e, Settings settings)
    {
        if (!settings.SoundsOn) return;
        // The two check sounds have their own switch on top of SoundsOn.
        if ((e == SoundEvent.CheckStarted || e == SoundEvent.CheckFinished) && !settings.PlayCheckSounds) return;
        // Windows schemes work the way Windows does: a theme is a palette of
        // sounds, and an event that isn't in the theme doesn't play. The
        // Custom scheme is the exception, it has its own sound per event
        if (settings.SoundStyle != SoundStyle.Custom)
        {
            var file = FileFor(e, settings.SoundStyle, settings.SoundSet);
            if (file != null) { PlayFile(file); return; }
            // The Windows scheme plays nothing for an event its set has no file for. Other
            // non-Custom schemes fall back to the registered Windows sound.
            if (settings.SoundStyle == SoundStyle.Windows) return;
            PlayWindowsSound(e);
            return;
        }
        if (settings.SoundFiles.TryGetValue(e.ToString(), out var path) && path.Length > 0)
        {
            // "none" is a deliberate choice of silence. A path to a file that no longer exists
            // falls through to the Windows sound instead.
            if (path == None) return;
            if (File.Exists(path)) { PlayFile(path); return; }
        }
        PlayWindowsSound(e);
    }

    /// <summary>Windows' own sound folder</summary>
    private static string MediaFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Media");

    /// <summary>TalkMail's sound sets, in the order they show in the menu</summary>
    public static List<string> TalkMailSets() =>
        SetFolders().Where(n => n.StartsWith("TalkMail", StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>
    /// The Windows sound sets to choose from. "This computer's Windows sounds"
    /// stands for the sounds in Windows' own Media folder
    /// </summary>
    public static List<string> WindowsVersions()
    {
        var list = new List<string> { ThisPc };
        list.AddRange(SetFolders().Where(n => n.StartsWith("Windows", StringComparison.OrdinalIgnoreCase)));
        return list;
    }

    private static List<string> SetFolders()
    {
        var names = new SortedSet<string>(StringComparer.CurrentCultureIgnoreCase);
        // The user folder comes before the shipped one. The case-insensitive SortedSet lists a set
        // that is in both folders only once.
        foreach (var folder in new[] { Folder, Path.Combine(AppContext.BaseDirectory, "Sounds") })
        {
            try
            {
                if (!Directory.Exists(folder)) continue;
                foreach (var dir in Directory.GetDirectories(folder))
                    names.Add(Path.GetFileName(dir));
            }
            catch (Exception e) { Log.Error(e, "SetFolders"); }
        }
        return names.ToList();
    }

    private static string? SetFolder(string set)
    {
        // An empty set name or ThisPc both mean Windows' own Media folder.
        if (set.Length == 0 || set == ThisPc) return MediaFolder;
        // A set in the user folder wins over a shipped set of the same name.
        foreach (var folder in new[] { Folder, Path.Combine(AppContext.BaseDirectory, "Sounds") })
        {
            var dir = Path.Combine(folder, set);
            if (Directory.Exists(dir)) return dir;
        }
        return null;
    }

    /// <summary>
    /// The sound file for an event in a sound scheme, or null if this scheme
    /// wants silence for it. TalkMail's sets use its own names, the Windows
    /// versions use Windows' file names with a second guess if the first
    /// isn't there
    /// </summary>
    public static string? FileFor(SoundEvent e, SoundStyle style, string set)
    {
        if (style == SoundStyle.TalkMail)
        {
            // With no set chosen, it takes the first set whose name ends in "Classic", then any
            // TalkMail set, then "" when there are none, which means silence.
            if (set.Length == 0) set = TalkMailSets().FirstOrDefault(s =>
                s.EndsWith("Classic", StringComparison.OrdinalIgnoreCase))
                ?? TalkMailSets().FirstOrDefault() ?? "";
            var dir = SetFolder(set);
            // SetFolder("") returns Windows' Media folder, so an empty set has to be caught here.
            // Otherwise the TalkMail names would be looked for among Windows' files.
            if (dir == null || set.Length == 0) return null;
            // TalkMailNames and WindowsNames need an entry for every event passed in, or the
            // lookup throws.
            var file = Path.Combine(dir, TalkMailNames[e] + ".wav");
            return File.Exists(file) ? file : null;
        }

        var folder = SetFolder(set);
        if (folder == null) return null;
        string[] files;
        try
        {
            // Only files straight in the set folder count, not files in subfolders.
            files = Directory.GetFiles(folder).Where(f =>
                Extensions.Contains(Path.GetExtension(f).ToLowerInvariant())).ToArray();
        }
        catch (Exception err) { Log.Error(err, "FileFor"); return null; }
        // Names are tried in list order and the first match wins, so earlier names take priority.
        // A name like "*exclamation" matches any file name ending in "exclamation", ignoring case.
        foreach (var want in WindowsNames[e])
        {
            var hit = want.StartsWith('*')
                ? files.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f)
                    .EndsWith(want[1..], StringComparison.OrdinalIgnoreCase))
                : files.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f)
                    .Equals(want, StringComparison.OrdinalIgnoreCase));
            if (hit != null) return hit;
        }
        return null;
    }

    /// <summary>The sound Windows uses for an event, through its own sound
    /// scheme. Async so it doesn't hold up the caller while it plays</summary>
    public static void PlayWindowsSound(SoundEvent e)
    {
        // Stops a file that is still playing, so it doesn't overlap the Windows sound.
        StopFile();
        // First throws for an event that is not in Events. This line is outside the try, so every
        // event played here needs an entry there.
        var sound = Events.First(x => x.e == e).key;
        // SND_ALIAS with SND_APPLICATION looks the event up under this program's scheme key.
        // SND_NODEFAULT keeps Windows from playing its default beep when the event has no sound.
        // SND_ASYNC returns at once.
        try { PlaySound(sound, IntPtr.Zero, SND_ALIAS | SND_ASYNC | SND_NODEFAULT | SND_APPLICATION); }
        catch (Exception err) { Log.Error(err, "PlayWindowsSound"); }
    }

    /// <summary>The events with the name Windows shows for each, for the
    /// settings lists</summary>
    public static IEnumerable<(SoundEvent e, string label)> Choosable =>
        Events.Select(e => (e.e, e.label));

    /// <summary>
    /// The folder for your own sound sets: a folder in here is a set, a file
    /// straight in here is in a set called "My sounds"
    /// </summary>
    public static string Folder => Path.Combine(Settings.BaseDir, "Sounds");

    /// <summary>
    /// The sound sets there are to choose from: one for your own sounds (a
    /// file straight in the folder) and one for every folder inside it, with
    /// the sounds in each
    /// </summary>
    public static List<(string set, List<(string name, string path)> sounds)> Available()
    {
        var sets = new SortedDictionary<string, List<(string, string)>>(StringComparer.CurrentCultureIgnoreCase);
        try
        {
            Directory.CreateDirectory(Folder);
            foreach (var file in Directory.EnumerateFiles(Folder, "*", SearchOption.AllDirectories)
                                          .Where(f => Extensions.Contains(Path.GetExtension(f).ToLowerInvariant())))
            {
                // A file straight in Folder gives ".", which goes in MySoundsSet. For example,
                // Folder\Retro\Arcade\Ding.wav is in the set "Retro, Arcade" as the sound "Ding".
                var set = Path.GetRelativePath(Folder, Path.GetDirectoryName(file)!);
                var name = set == "." ? MySoundsSet : set.Replace("\\", ", ");
                if (!sets.TryGetValue(name, out var sounds)) sets[name] = sounds = new List<(string, string)>();
                sounds.Add((Path.GetFileNameWithoutExtension(file), file));
            }
        }
        catch (Exception e) { Log.Error(e, "Available"); }
        // The user's sets come out sorted by name. The Windows set is added after them, so it is
        // always last.
        var list = sets.Select(s => (s.Key, s.Value.OrderBy(x => x.Item1, StringComparer.CurrentCultureIgnoreCase).ToList())).ToList();
        // then Windows's own sounds
        var media = MediaFolder;
        try
        {
            if (Directory.Exists(media))
            {
                var sounds = Directory.EnumerateFiles(media, "*.wav")
                    .OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase)
                    .Select(f => (Path.GetFileNameWithoutExtension(f), f)).ToList();
                // Only .wav files are listed from the Media folder, and the set is left out when
                // there are none.
                if (sounds.Count > 0) list.Add((BuiltInSet, sounds));
            }
        }
        catch (Exception e) { Log.Error(e, "Available"); }
        return list;
    }

    public const string ThisPc = "This computer's Windows sounds";
    public const string None = "none";
    public const string MySoundsSet = "My sounds";
    public const string BuiltInSet = "Sounds built into Windows";
    private static WaveOutEvent? _player;
    private static WaveStream? _reader;

    public static void PlayFile(string path)
    {
        try
        {
            StopFile();

            _reader = new AudioFileReader(path);
            _player = new WaveOutEvent();
            _player.Init(_reader);
            var player = _player;
            var reader = _reader;
            player.PlaybackStopped += (_, _) =>
            {
                player.Dispose();
                reader.Dispose();
                // don't undo a newer sound
                if (_player == player) { _player = null; _reader = null; }
            };
            player.Play();
        }
        catch (Exception e)
        {
            Log.Error(e, "PlayFile");
            // StopFile has already run, so only a player or reader half built by this call is
            // disposed here.
            _player?.Dispose();
            _reader?.Dispose();
            _player = null;
            _reader = null;
        }
    }

    private static void StopFile()
    {
        var player = _player;
        // The fields are cleared before Stop, so the stopped player's handler sees it is no longer
        // current and leaves the fields alone, but still disposes itself and its reader.
        _player = null;
        _reader = null;
        player?.Stop(); // its PlaybackStopped handler disposes it
    }

    /// <summary>Creates the Sounds folder, and copies the sound sets that
    /// ship with TalkMail into it (existing sets are left alone), with an
    /// instructions file. Safe to call every time the program starts</summary>
    public static void CreateFolder()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            var shipped = Path.Combine(AppContext.BaseDirectory, "Sounds");
            if (Directory.Exists(shipped))
                foreach (var dir in Directory.GetDirectories(shipped))
                {
                    var dest = Path.Combine(Folder, Path.GetFileName(dir));
                    // A set that already exists is skipped as a whole. The user's changes are
                    // kept, and files added to a shipped set later are not copied in.
                    if (!Directory.Exists(dest)) CopyFolder(dir, dest);
                }
            var readme = Path.Combine(Folder, "How to add sounds.txt");
            if (!File.Exists(readme))
                File.WriteAllText(readme,
                    "TalkMail sounds folder\r\n\r\nPut sound files here (WAV, MP3, WMA, M4A, AAC, FLAC or OGG) and TalkMail can use them.\r\n\r\n" +
                    "Each folder you put here becomes a sound set. For example, a folder called \"Retro\" with a file \"Ding.wav\" in it shows up in TalkMail as the set \"Retro\" with the sound \"Ding\". A folder inside a folder becomes a set like \"Retro, Arcade\". Files straight in this folder are in the set \"My sounds\".\r\n\r\n" +
                    "Then in TalkMail choose File, Settings, Sounds. For each sound, pick a set, press Tab, and arrow through the sounds to hear them.\r\n" +
                    "The more sounds you add, the more you can choose from.\r\n");
        }
        catch (Exception e) { Log.Error(e, "CreateFolder"); }
    }

    private static void CopyFolder(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from))
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)), false);
        foreach (var dir in Directory.GetDirectories(from))
            CopyFolder(dir, Path.Combine(to, Path.GetFileName(dir)));
    }

    /// <summary>One of the sounds that ship with TalkMail, played once when
    /// the program starts</summary>
    public static void PlayWelcome(Settings settings)
    {
        if (!settings.SoundsOn || !settings.PlayWelcome) return;
        var file = Path.Combine(AppContext.BaseDirectory, "Welcome to TalkMail.wav");
        if (File.Exists(file)) PlayFile(file);
    }

    /// <summary>Opens the sounds folder in Windows</summary>
    public static void OpenFolder()
    {
        Directory.CreateDirectory(Folder);
        // UseShellExecute is needed to open a folder path in Explorer, because .NET doesn't use
        // the shell by default.
        Process.Start(new ProcessStartInfo(Folder) { UseShellExecute = true });
    }

    /// <summary>Windows' Sounds control panel, so you can choose what Windows
    /// plays</summary>
    public static void OpenWindowsSoundSettings() =>
        Process.Start(new ProcessStartInfo("control.exe", "mmsys.cpl,,2") { UseShellExecute = true });

    private static readonly string[] Extensions = { ".wav", ".mp3", ".wma", ".m4a", ".aac", ".flac", ".ogg" };

    /// <summary>What each event's sound is called as its recording in a set</summary>
    private static readonly Dictionary<SoundEvent, string> TalkMailNames = new()
    {
        [SoundEvent.NewMail] = "New mail",
        [SoundEvent.CheckStarted] = "Checking for mail",
        [SoundEvent.CheckFinished] = "Check finished",
        [SoundEvent.MessageSent] = "Message sent",
        [SoundEvent.MailError] = "Mail problem",
        [SoundEvent.Reminder] = "Calendar reminder",
        [SoundEvent.FolderMail] = "New mail in a folder",
    };

    /// <summary>
    /// The names Windows's own sounds go by across its versions, tried in
    /// order. A name starting with * matches any file name that ends with
    /// the rest of it
    /// </summary>
    private static readonly Dictionary<SoundEvent, string[]> WindowsNames = new()
    {
        [SoundEvent.NewMail] = new[] { "Windows Notify Email", "newemail", "Windows Notify", "notify", "msnnotif", "Windows XP Notify", "chimes" },
        [SoundEvent.MessageSent] = new[] { "Windows Notify Messaging", "Windows XP Notify", "msnnotif", "notify", "Windows Notify", "ding" },
        [SoundEvent.MailError] = new[] { "Windows Notify System Generic", "Windows XP Exclamation", "Windows Exclamation", "*exclamation", "chord" },
        [SoundEvent.CheckStarted] = new[] { "Windows Notify Calendar", "Windows XP Balloon", "Windows Balloon", "chimes", "ding" },
        [SoundEvent.CheckFinished] = new[] { "Windows Notify", "Windows XP Ding", "Windows Ding", "ding", "tada" },
        [SoundEvent.Reminder] = new[] { "Windows Notify Calendar", "Windows Reminder", "Windows XP Balloon", "Windows Balloon", "chimes", "ding" },
        [SoundEvent.FolderMail] = new[] { "Windows Message Nudge", "Windows Proximity Notification", "Windows XP Notify", "notify", "chimes", "ding" },
    };
}

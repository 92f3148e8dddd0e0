using System.Text.Json;

namespace TalkMail;

/// <summary>
/// What Tools, Options, General and Tools, Options, Send/Receive keep.
///
/// Saving is a JSON file in the program’s data folder: nothing of the client’s layout to worry
/// about, and no registry discipline needed for something that changes every time the window moves.
/// </summary>
public class Settings
{
    /// <summary>
    /// Run with a data folder of TalkMail Data beside the program, and keep nothing in ours.
    /// Marking it as one by hand is how a memory stick gets there.
    /// </summary>
    public static bool Portable { get; } = File.Exists(Path.Combine(AppContext.BaseDirectory, "portable.txt"));

    /// <summary>
    /// Which signed-in identity these settings belong to. Most of what is here is about who you
    /// are: your mailboxes, your signature, the things you have said to be removed. So each
    /// identity keeps its own settings in a folder of its own.
    /// </summary>
    public static string Identity { get; set; } = "";

    public static string BaseDir
    {
        get
        {
            // A non-empty TALKMAIL_DATA wins, then a portable copy, then roaming AppData. An empty
            // variable counts as unset. This is worked out again on every read, while Portable is
            // fixed when Settings is first used.
            return Environment.GetEnvironmentVariable("TALKMAIL_DATA") is { Length: > 0 } p
                ? p
                : Portable
                    ? Path.Combine(AppContext.BaseDirectory, "TalkMail Data")
                    // Roaming, hence AppData\Roaming.
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalkMail");
        }
    }

    /// <summary>Where this settings file is kept — in the folder of the identity it belongs to.</summary>
    public static string Dir => Identity.Length > 0 ? Path.Combine(BaseDir, "Identities", Identity) : BaseDir;

    /// <summary>
    /// This follows Identity at the moment of each call. Changing Identity between Load and Save
    /// writes the settings into the other identity's folder.
    /// </summary>
    private static string FilePath => Path.Combine(Dir, "settings.json");

    // — Tools, Options, Accounts —
    public List<Account> Accounts { get; set; } = new();

    // — the dialog itself —
    public int CheckMinutes { get; set; } = 0;            // Send/Receive every N minutes; 0 = never
    public bool PushMail { get; set; }                    // Push Mail for IMAP; Receive Immediately for POP/Microsoft
    public bool SoundsOn { get; set; } = true;

    // — Tools, Options, Send/Receive —
    public bool CheckSoundsOnAutomatic { get; set; } = false;  // also play the check sounds on automatic checks

    // — Tools, Options, General —
    public int MessagesPerFolder { get; set; } = 100;     // how many messages of a folder are kept in memory
    public MarkReadMode MarkRead { get; set; } = MarkReadMode.WhenSelected;
    public bool ShowRecipients { get; set; } = false;     // who each message went to, in the Sent folders
    public bool HideQuoteMarks { get; set; } = false;     // strip a reply's “>” marks when we read it
    public string Signature { get; set; } = "";
    public bool QuoteInReplies { get; set; } = true;
    public bool QuoteMarksInReplies { get; set; } = false; // “>” in front of each quoted line
    public bool AskIfNoSubject { get; set; } = true;
    public string? DefaultAccountId { get; set; }
    public bool ShowColumnNames { get; set; } = true;   // say the column header before each entry
    public bool SayRead { get; set; } = true;               // after N seconds, “Read”
    public bool SayStopped { get; set; } = true;            // when you move on, if you didn’t read it
    public bool SayDate { get; set; } = false;              // append the message’s date when we read it
    public SortBy SortBy { get; set; } = SortBy.Date;       // which column to sort Inbox by, and
    public bool SortDescending { get; set; } = true;        // which way

    // — sound notifications, per event —
    public bool SpeakNewMail { get; set; } = true;          // “N new messages.” after Send/Receive
    public bool FolderMailAlerts { get; set; } = true;      // when new mail lands in the folder you’re in
    /// <summary>
    /// Keys are event names and values are full .wav paths. Load rewrites these paths for a
    /// portable copy.
    /// </summary>
    public Dictionary<string, string> SoundFiles { get; set; } = new();   // event -> .wav path, custom style

    /// <summary>
    /// The part of a sound’s path that marks the portable data folder — so that a portable copy still
    /// points at a real .wav, rather than one on a machine that’s gone and its drive letter with it.
    /// </summary>
    private const string OldBase = "\\TalkMail Data\\";
    public SoundStyle SoundStyle { get; set; } = SoundStyle.Windows;
    public string SoundSet { get; set; } = "Default (TalkMail)";
    public bool PlayCheckSounds { get; set; } = false;   // start/stop sounds around send-receive

    // — Tools, Options, Read —
    public bool PreviewWholeMessage { get; set; } = false;  // the message window, not just the preview pane
    public bool PreviewAsWebPage { get; set; } = false;  // show the message as a web page rather than text
    public bool ShowInternetPictures { get; set; } = false; // fetch images over the network, as a web page

    // — Tools, Options, Compose —
    public bool SendMailLinks { get; set; } = false;        // open a message window for mailto: links

    // — view —
    public bool SayColumnNames { get; set; } = false;
    public bool ShowStatusBar { get; set; } = true;
    /// <summary>
    /// A file written without this field reads as 0, so it is treated as old and migrated.
    /// </summary>
    public int SettingsVersion { get; set; }        // migration marker, see Load()

    /// <summary>
    /// Which columns to show, in what order, by catalogue key.
    /// </summary>
    public List<string> MessageColumns { get; set; } = new();
    public bool ShowFolderList { get; set; } = true;
    public bool ShowPreviewPane { get; set; } = true;
    public bool PreviewBeside { get; set; } = false;        // to the right rather than under the list
    public bool ShowToolbar { get; set; } = true;
    public bool HideRead { get; set; } = false;
    public bool HideIgnored { get; set; } = true;
    public bool GroupByConversation { get; set; } = false;  // View, Current View
    public int TextSize { get; set; } = 0;                  // View, Text Size, -2..2: how large the reading text is

    public bool WorkOffline { get; set; } = false;            // File, Work Offline

    // — File —
    public bool MinimizeToTray { get; set; } = false;
    public bool CloseToTray { get; set; } = false;      // Escape/Alt+F4 hide us to near the clock
    public bool StartInTray { get; set; } = false;      // run it and it’s waiting by the clock
    public string CalendarView { get; set; } = "month";              // File, Calendar, Month/Workweek/Day
    public int DefaultReminderMinutes { get; set; } = 15;            // Options, Preferences, Calendar
    public bool StartInInbox { get; set; } = false;     // instead of the folder it was in last time
    public bool GoToFolderByEmail { get; set; } = true;  // a URL, a mailbox address or part of one
    public bool SendReceiveAtStartup { get; set; } = false;
    public bool SendImmediately { get; set; } = true;     // Ctrl+Enter sends, or adds to the draft
    public bool SaveCopyInSent { get; set; } = true;     // keep what you send in the Sent Items
    public bool AddRepliedToContacts { get; set; } = false;
    public bool NoSignatureOnReplies { get; set; } = false; // leave it out when you reply or forward
    public bool CheckSpellingBeforeSend { get; set; } = false; // pause, with the word, before sending
    public bool SpellIgnoreUppercase { get; set; } = true; // don’t check sentences someone SHOUTED
    public bool SpellIgnoreNumbers { get; set; } = true;
    public bool SpellIgnoreQuoted { get; set; } = true;    // leave what you are replying to alone
    public bool RequestReadReceipt { get; set; } = false;
    public ReceiptMode ReceiptResponse { get; set; } = ReceiptMode.Ask;

    public bool EmptyDeletedOnExit { get; set; } = false;
    public bool PurgeOnLeave { get; set; } = false;  // leave a folder → its deleted messages are really deleted
    public int MarkReadSeconds { get; set; } = 5;

    // — rules —
    public List<MailRule> Rules { get; set; } = new();
    public List<string> BlockedSenders { get; set; } = new();

    /// <summary>
    /// Rule problems you have chosen to keep, so that asking about them once is the last of it.
    /// </summary>
    public List<string> KeptRuleProblems { get; set; } = new();

    /// <summary>Which release of the imported rule clean-up last ran, so that one is not run again.</summary>
    public string RuleCleanupVersion { get; set; } = "";

    /// <summary>Whether the rules have already been repaired, so that it is not done again.</summary>
    public bool RulesRepaired { get; set; }

    // — speech engine: how the screen reader is talked to —
    public bool BackgroundVoice { get; set; } = true;        // voice, via SAPI, instead of the screen reader
    public int BackgroundSpeech { get; set; } = -1;           // which engine
    public bool SayCheckProgress { get; set; } = false;
    public int VoiceRate { get; set; } = 0;                  // how fast, -10..10, its own scale
    public int VoiceVolume { get; set; } = 100;              // how loud, 0..100
    public string VoiceName { get; set; } = "";              // which voice, by name
    public bool ShowAnnouncements { get; set; } = true;      // Help, Announcements, each just missed

    // — the key that hides all this —
    public Keys HideKey { get; set; } = Keys.Oem3;           // Options, Preferences (default grave accent)

    // — conversations —
    public List<string> WatchedConversations { get; set; } = new();
    public List<string> IgnoredConversations { get; set; } = new();
    public List<string> ReceiptsHandled { get; set; } = new(); // IDs of receipts we dealt with

    // — options —
    public bool SendErrorReports { get; set; } = false;  // about the program, not your mail
    public bool PlayWelcome { get; set; } = true;         // welcome voice when something reads your mail
    public bool CheckForUpdates { get; set; } = true;    // on start and every few hours
    public bool InstallUpdatesAutomatically { get; set; } = false;
    /// <summary>
    /// 240 minutes is four hours between checks.
    /// </summary>
    public int UpdateCheckMinutes { get; set; } = 240;
    public bool AskedAboutUpdates { get; set; }          // has anyone ever asked
    public string SkippedVersion { get; set; } = "";
    public bool VoiceRaw { get; set; } = false;           // straight through, not USB audio’s roundabout way
    public bool VoiceStereo { get; set; } = true;         // input is two-channel, as a telephone’s is
    public string VoiceMicrophone { get; set; } = "";     // which microphone, by name — empty for the default

    /// <summary>Seconds during which a sent message can be taken back.</summary>
    public int UndoSendSeconds { get; set; } = 30;
    public List<QuickReply> QuickReplies { get; set; } = new();
    public List<MessageReminder> MessageReminders { get; set; } = new();

    /// <summary>
    /// Enums are stored by name, not by number. Renaming or removing an enum member,
    /// AccountKind.Google included, makes older files fail to deserialize, and Load then falls back
    /// to defaults.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true, Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    /// <summary>
    /// Load never throws. A missing or unreadable file gives default settings.
    /// </summary>
    public static Settings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // A file holding just the JSON literal null becomes a fresh Settings at version 0,
                // and the migration below runs on it.
                var s = JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath), Options) ?? new Settings();
                bool changed = false;

                // A Google account from before finds out it has become IMAP — which is what Google
                // was asking people to set it up like all along. Anything stored for it before is
                // tidied away rather than left in the credential store forever.
                foreach (var a in s.Accounts.Where(a => a.Kind == AccountKind.Google))
                {
                    // Only the property changes, so the Where over Accounts is not disturbed.
                    // Setting changed makes the conversion reach disk, so the old credential is
                    // not looked for again on every start.
                    a.Kind = AccountKind.Imap;
                    CredentialStore.Delete(a.OldGoogleTarget);
                    changed = true;
                }
                // This overwrites the user's own choices for these five settings, once. The
                // version is raised in the same block so it never runs twice. A later migration
                // needs its own, higher threshold.
                if (s.SettingsVersion < 4)
                {
                    // Older settings are brought to what everyone else gets new.
                    s.ShowColumnNames = true; s.PreviewWholeMessage = true;
                    s.PlayCheckSounds = true; s.SoundStyle = SoundStyle.Custom; s.SettingsVersion = 4;
                    changed = true;
                }
                // Copied between one machine and another, a portable one’s sounds would still point
                // at the .wav’s of a machine that no longer has them. Where theirs are inside our
                // present folder, and no longer at the old address, they are mended.
                if (Portable)
                    foreach (var (ev, path) in s.SoundFiles.ToList())
                    {
                        // The loop walks a copy of the dictionary, so assigning entries inside it
                        // is allowed. For example, with BaseDir at F:\TalkMail Data, the path
                        // E:\TalkMail Data\Sounds\ding.wav has its tail Sounds\ding.wav joined on,
                        // giving F:\TalkMail Data\Sounds\ding.wav.
                        int i = path.IndexOf(OldBase, StringComparison.OrdinalIgnoreCase);
                        // Paths outside a TalkMail Data folder, and paths that still resolve, are
                        // left exactly as they were.
                        if (i < 0 || File.Exists(path)) continue;
                        string now = Path.Combine(BaseDir, path[(i + OldBase.Length)..]);
                        // If the file is not in our folder either, the entry stays unchanged and
                        // is tried again on the next load.
                        if (!File.Exists(now)) continue;
                        s.SoundFiles[ev] = now; changed = true;
                    }

                // The file is rewritten only when something was actually migrated or mended.
                if (changed) s.Save();
                return s;
            }
        }
        catch (Exception ex) { Log.Error(ex, "Load"); }
        // This fallback starts at version 4, so defaults are never run through the migration.
        // Nothing is saved here, so a damaged file stays on disk until the next Save replaces it.
        return new Settings { ShowColumnNames = true, SettingsVersion = 4 };
    }

    /// <summary>
    /// Errors are logged and swallowed, so a caller has no way to tell that the settings did not
    /// reach disk.
    /// </summary>
    public void Save()
    {
        try
        {
            // The identity folder may not exist yet on first use, and the temporary file needs it.
            Directory.CreateDirectory(Dir);
            // Writing a temporary file and then moving it over the real one means a failure
            // partway through leaves the previous settings.json whole. A .tmp left behind is
            // simply overwritten next time.
            string tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Options));
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch (Exception ex) { Log.Error(ex, "Save"); }
    }
}

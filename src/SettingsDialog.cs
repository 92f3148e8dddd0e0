/*
 * Shows the program's Options dialog. Controls are laid out on tabbed pages, filled from a shared
 * Settings object in the constructor, and written back only when the dialog closes with OK, after
 * which Settings.Save runs. Each choosable sound event gets a pair of combo boxes: a set list and
 * a sound list. FillRow and FillSounds fill them from the sound sets on disk, and the _filling
 * flag keeps their change handlers from refilling lists or playing previews while the code itself
 * changes the selection. Whether the dialog closes with OK or not, OnFormClosing puts the live
 * Windows voice back to the saved voice settings, replacing any values the test button tried.
 */
using System.Diagnostics;

namespace TalkMail;

/// <summary>
/// Modal form that edits the Settings passed in. Nothing is copied out of it until OnFormClosing
/// sees DialogResult.OK.
/// </summary>
public class SettingsDialog : Form
{
    /// <summary>
    /// Edited in place and saved only on OK, so after Cancel the caller's object is left as it was.
    /// </summary>
    private readonly Settings _settings;
    /// <summary>
    /// Its order must match _defaultAccount's items after the first one, because the save step
    /// reads this list at SelectedIndex - 1.
    /// </summary>
    private readonly List<MailConnection> _connections;
    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill };
    private readonly CheckBox _sayRead = new() { Text = "Say \"&Read\" before messages I've read (unread ones always say \"Unread\")" };
    private readonly CheckBox _sayStopped = new() { Text = "Say \"Sto&pped\" when I press Escape in the message list" };
    private readonly CheckBox _sayDate = new() { Text = "Say the da&te at the end of each message" };
    private readonly CheckBox _columnNames = new() { Text = "Show colum&ns in the message list (off: no columns at all, just one line per message; Ctrl+Shift+C also turns them on and off)" };
    private readonly CheckBox _folderAlerts = new() { Text = "When new mail arrives in one of my own &folders on the server (filed by the server or by TalkMail's rules), play the folder sound and say how many new messages are in each folder, the same way as new mail in the Inbox" };
    /// <summary>
    /// These bounds match the Math.Clamp used when loading, so a stored value outside 50 to 5000
    /// shows as the nearest limit.
    /// </summary>
    private readonly NumericUpDown _perFolder = new() { Minimum = 50, Maximum = 5000, Increment = 50 };
    private readonly ComboBox _sortBy = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly CheckBox _sortReverse = new() { Text = "Re&verse the order (oldest first, Z to A, read first)" };
    private readonly ComboBox _markRead = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly CheckBox _showRecipients = new() { Text = "Show who a message was sent &to (To and Cc)" };
    private readonly CheckBox _hideQuoteMarks = new() { Text = "&Hide the > signs before quoted lines" };
    private readonly CheckBox _push = new() { Text = "Get new mail instantly (the server tells TalkMail the moment it &arrives)" };
    /// <summary>
    /// Ranges from 0 to 1440, the number of minutes in a day. The loader clamps the stored value
    /// into this range before assigning it.
    /// </summary>
    private readonly NumericUpDown _minutes = new() { Minimum = 0, Maximum = 1440 };
    private readonly CheckBox _speak = new() { Text = "&Speak when new mail comes in" };
    private readonly CheckBox _sounds = new() { Text = "&Play sounds" };
    private readonly CheckBox _autoSounds = new() { Text = "Play the checking sounds on &automatic checks too, not just when I press Ctrl+M or F5" };
    private readonly CheckBox _startInbox = new() { Text = "When starting, go directly to my '&Inbox' folder" };
    private readonly CheckBox _goToByEmail = new() { Text = "In Go to Folder (Ctrl+Y), list each account by its email a&ddress (unchecked: by its account name, the old way)" };
    private readonly CheckBox _sendReceiveStart = new() { Text = "Send and receive messages at s&tartup" };
    private readonly CheckBox _minimizeTray = new() { Text = "Minimi&ze TalkMail to the tray (notification area) instead of the taskbar" };
    private readonly CheckBox _closeTray = new() { Text = "Closing the &window hides TalkMail in the tray (File, Exit really closes it)" };
    private readonly CheckBox _startTray = new() { Text = "Start TalkMail hidden in the tra&y" };
    private readonly CheckBox _startWithWindows = new() { Text = "&Start TalkMail when Windows starts (each time you sign in to Windows)" };
    private readonly ComboBox _defaultReminder = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
    /// <summary>
    /// Ranges from 0 to 60 seconds. The loader clamps MarkReadSeconds the same way.
    /// </summary>
    private readonly NumericUpDown _markSeconds = new() { Minimum = 0, Maximum = 60 };
    private readonly CheckBox _sayColumnNames = new() { Text = "Say the column &names (Status, From, Subject, Received, Size) as I arrow through messages" };
    private readonly CheckBox _sendMailLinks = new() { Text = "Show Send mai&l links for email addresses in messages (web page preview; Enter on one writes to that person)" };
    private readonly ComboBox _previewKind = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly CheckBox _pictures = new() { Text = "Show pictures from the internet in web page messages (senders can tell you opened them)" };
    private readonly CheckBox _previewWhole = new() { Text = "Show the &whole message in the preview pane as I arrow through the list" };
    private readonly CheckBox _requestReceipt = new() { Text = "Re&quest a read receipt for all sent messages" };
    private readonly ComboBox _receiptMode = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly CheckBox _saveSent = new() { Text = "Save copy of sent messages in the 'Sent Items' &folder" };
    private readonly CheckBox _sendNow = new() { Text = "Send messages &immediately (off: they wait in the Outbox until Send and Receive)" };
    private readonly NumericUpDown _undoSeconds = new() { Minimum = 0, Maximum = 60 };
    private readonly CheckBox _addReplied = new() { Text = "Automatically put people I reply to in my &Address Book" };
    private readonly CheckBox _noSigReplies = new() { Text = "Don't add signatures to &Replies and Forwards" };
    private readonly CheckBox _spellBefore = new() { Text = "Always check spelling &before sending" };
    private readonly CheckBox _spellUpper = new() { Text = "Ignore words in &UPPERCASE" };
    private readonly CheckBox _spellNumbers = new() { Text = "Ignore words with &numbers" };
    private readonly CheckBox _spellQuoted = new() { Text = "Ignore the &original text in a reply or forward" };
    private readonly CheckBox _emptyOnExit = new() { Text = "&Empty messages from the 'Deleted Items' folder on exit" };
    private readonly CheckBox _purgeOnLeave = new() { Text = "&Purge deleted messages when leaving IMAP folders" };
    private readonly CheckBox _checkSounds = new() { Text = "Play the c&hecking sounds (one when TalkMail starts checking for mail, one when the check is finished)" };
    private readonly ComboBox _soundStyle = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _talkSet = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _winVersion = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// Holds the labelled set and sound rows for every event. ShowSoundChoices shows them only when
    /// the sound style is Custom.
    /// </summary>
    private readonly List<Control> _customRows = [];
    /// <summary>
    /// Both are assigned in the constructor from Labelled and then shown or hidden by
    /// ShowSoundChoices to match the chosen sound style.
    /// </summary>
    private Control? _talkSetRow, _winVersionRow;
    private readonly CheckBox _welcome = new() { Text = "Play the &greeting \"Welcome to TalkMail\" when TalkMail starts" };
    private readonly ComboBox _backgroundSpeech = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly CheckBox _showAnnouncements = new() { Text = "Show everything TalkMail says on screen &as well (a box in the bottom right corner for a few seconds; View, Speech History lists them all)" };
    private readonly ComboBox _voiceName = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// Ranges from -10 to 10, matching the clamp on VoiceRate when loading.
    /// </summary>
    private readonly NumericUpDown _voiceRate = new() { Minimum = -10, Maximum = 10 };
    private readonly NumericUpDown _voiceVolume = new() { Minimum = 0, Maximum = 100, Increment = 10 };
    private readonly KeyBox _hideKey = new();
    private readonly CheckBox _autoUpdate = new() { Text = "Install &updates by themselves as soon as they come out (TalkMail says so, installs the new version and opens again; never while you're writing a message)" };
    private readonly ComboBox _updateEvery = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// Used in both directions. Loading picks the first entry whose Minutes is at least the stored
    /// value: a stored 30 selects "Every hour" (60), and a stored 2000 matches nothing and falls
    /// back to the last entry. Saving stores the selected entry's Minutes.
    /// </summary>
    private static readonly (int Minutes, string Label)[] UpdateIntervals =
    [
        (1, "As soon as one comes out (every minute)"),
        (5, "Every 5 minutes"),
        (15, "Every 15 minutes"),
        (60, "Every hour"),
        (360, "Every 6 hours"),
        (1440, "Once a day"),
    ];
    private readonly CheckBox _sayCheckProgress = new() { Text = "Say \"Sending and receiving\" and \"No new mail\" when I &check mail myself (Ctrl+M or F5)" };
    private readonly CheckBox _errorReports = new() { Text = "Send &error reports to Alex automatically (only the error, TalkMail's version, the Windows version and the screen reader's name; never anything from your mail)" };
    private readonly ComboBox _defaultAccount = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly CheckBox _quote = new() { Text = "&Quote the original message in replies" };
    private readonly CheckBox _quoteMarks = new() { Text = "Put > signs before &each quoted line" };
    private readonly CheckBox _askSubject = new() { Text = "As&k before sending a message with no subject" };
    private readonly TextBox _signature = new() { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, Height = 110 };
    private readonly CheckBox _checkUpdates = new() { Text = "Check for a new &version of TalkMail, and tell me straight away when there is one" };
    private readonly List<SoundRow> _soundRows = [];
    /// <summary>
    /// Lists the sound sets found on disk, each with its sounds. In every Set combo an entry sits
    /// two places later than its index here, because "Windows sound" and "No sound" come first. The
    /// list is reloaded whenever a Set combo gains focus.
    /// </summary>
    private List<(string Set, List<(string Name, string Path)> Sounds)> _available = [];
    /// <summary>
    /// Is true while code fills or selects items in the sound combos, so their SelectedIndexChanged
    /// handlers neither rebuild the sound list nor play a preview.
    /// </summary>
    private bool _filling;
    /// <summary>
    /// Ties one sound event to its set combo and its sound combo.
    /// </summary>
    private sealed class SoundRow { public required SoundEvent Event; public required ComboBox Set, Sound; }

    /// <summary>
    /// Rebuilds a row's set list and selects the set that holds the chosen path. An empty path
    /// selects item 0 (the Windows sound) and Sounds.None selects item 1. Any other path selects
    /// the set containing it, for example a path in _available[2] gives index 4. A path found in no
    /// set falls back to item 0.
    /// </summary>
    private void FillRow(SoundRow row, string chosen)
    {
        // Raised before SelectedIndex changes. Otherwise the Set handler would call
        // FillSounds(row, "") and the saved sound choice would be lost.
        _filling = true;
        row.Set.BeginUpdate();
        row.Set.Items.Clear();
        row.Set.Items.Add(WindowsSetting);
        row.Set.Items.Add(NoSound);
        foreach (var set in _available) row.Set.Items.Add(set.Set);
        int index = chosen.Length == 0 ? 0 : chosen == Sounds.None ? 1 : -1;
        if (index < 0)
        {
            // The sound may live in a subfolder: select its set.
            int found = _available.FindIndex(s => s.Sounds.Any(x => x.Path.Equals(chosen, StringComparison.OrdinalIgnoreCase)));
            // Adds 2 to skip the two fixed entries at the top of the list.
            index = found >= 0 ? found + 2 : 0;
        }
        row.Set.SelectedIndex = index;
        row.Set.EndUpdate();
        // Fills the sound list for the set selected above and selects the chosen file in it.
        FillSounds(row, chosen);
        _filling = false;
    }

    /// <summary>
    /// Fills a row's sound combo from the set selected in its set combo and selects the entry whose
    /// path matches chosen. When no real set is selected it shows a single disabled placeholder.
    /// </summary>
    private void FillSounds(SoundRow row, string chosen)
    {
        // Restores the caller's flag on exit, so a call from inside FillRow leaves _filling true
        // until FillRow itself finishes.
        bool saved = _filling;
        _filling = true;
        row.Sound.BeginUpdate();
        row.Sound.Items.Clear();
        // Set combo indices -1, 0 and 1 become negative here and go to the placeholder branch.
        int set = row.Set.SelectedIndex - 2;
        if (set >= 0 && set < _available.Count)
        {
            foreach (var (name, path) in _available[set].Sounds)
                row.Sound.Items.Add(new SoundItem(name, path));
            int i = row.Sound.Items.Cast<SoundItem>().ToList().FindIndex(x => x.Path.Equals(chosen, StringComparison.OrdinalIgnoreCase));
            // When the path isn't in this set, such as the empty path passed after the user
            // changes set, the first sound is selected. That is the sound the set handler then
            // previews.
            row.Sound.SelectedIndex = Math.Max(0, i);
            row.Sound.Enabled = true;
        }
        else
        {
            // Its empty path is never read, because ChosenPath ignores the sound combo for set
            // indices -1, 0 and 1.
            row.Sound.Items.Add(new SoundItem("(nothing to choose)", ""));
            row.Sound.SelectedIndex = 0;
            row.Sound.Enabled = false;
        }
        row.Sound.EndUpdate();
        _filling = saved;
    }

    /// <summary>
    /// Turns a row's selection into the value that is stored. No selection or the Windows entry
    /// gives an empty string, "No sound" gives Sounds.None, and a real set gives the selected
    /// sound's file path, or empty if nothing is selected.
    /// </summary>
    private static string ChosenPath(SoundRow row) => row.Set.SelectedIndex switch
    {
        -1 or 0 => "",
        1 => Sounds.None,
        _ => (row.Sound.SelectedItem as SoundItem)?.Path ?? "",
    };

    /// <summary>
    /// Plays what the row would play: nothing for Sounds.None, the event's Windows sound for an
    /// empty path, otherwise the file.
    /// </summary>
    private static void Preview(SoundRow row)
    {
        string path = ChosenPath(row);
        if (path == Sounds.None) return;
        if (path.Length == 0) Sounds.PlayWindowsSound(row.Event);
        else Sounds.PlayFile(path);
    }
    /// <summary>
    /// ToString returns Name, so the combo shows the sound's name while each item still carries its
    /// path.
    /// </summary>
    private sealed record SoundItem(string Name, string Path) { public override string ToString() => Name; }
    private const string WindowsSetting = "The Windows sound (from Windows Sound settings)";
    private const string NoSound = "No sound";

    /// <summary>
    /// The constructor first builds every tab and the button bar, then loads each control from
    /// settings, and last applies the sound-style visibility.
    /// </summary>
    public SettingsDialog(Settings settings, List<MailConnection> connections)
    {
        _settings = settings;
        _connections = connections;
        Text = "Options";
        // Keeps the form's current font if the system message box font is null.
        Font = SystemFonts.MessageBoxFont ?? Font;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(720, 480);

        // Each Page call adds one tab in call order. Controls are tab-ordered in the order they
        // are listed.
        Page("General",
            _startInbox,
            _goToByEmail,
            _sendReceiveStart,
            _push,
            Labelled("&Check for new messages every this many minutes (0 = never):", _minutes),
            _welcome,
            _checkUpdates,
            Labelled("&Look for a new version:", _updateEvery),
            _autoUpdate,
            _errorReports,
            _minimizeTray,
            _closeTray,
            _startTray,
            _startWithWindows,
            Labelled("&Key that hides and shows TalkMail from any program (press the keys here; Backspace for none):", _hideKey),
            Labelled("Default &reminder for new appointments:", _defaultReminder));

        Page("Read",
            _columnNames,
            Labelled("&Mark a message as read:", _markRead),
            Labelled("Mark message read after showing it in the preview pane for this many &seconds (0 = as above):", _markSeconds),
            Labelled("The preview pane sho&ws messages as:", _previewKind),
            _sendMailLinks,
            _pictures,
            _previewWhole,
            _showRecipients,
            _hideQuoteMarks,
            Labelled("Sort &by:", _sortBy),
            _sortReverse,
            Labelled("Messages to show in &each folder:", _perFolder));

        // Applies the unsaved voice, speed and volume to ScreenReader right away so the user can
        // hear them. OnFormClosing later puts the saved values back.
        var test = new Button { Text = "Test the Windows v&oice", AutoSize = true };
        test.Click += (_, _) =>
        {
            ScreenReader.VoiceRate = (int)_voiceRate.Value;
            ScreenReader.VoiceVolume = (int)_voiceVolume.Value;
            // Index 0 is the "Windows' default voice" entry, so it is passed on, and later saved,
            // as an empty name.
            ScreenReader.VoiceName = _voiceName.SelectedIndex > 0 ? _voiceName.Text : "";
            ScreenReader.SpeakWithWindowsVoice("New mail. 1 new message in Inbox.", true);
        };
        Page("Speech",
            _speak,
            _folderAlerts,
            _showAnnouncements,
            Labelled("&When TalkMail is hidden or isn't the window I'm in, speak with:", _backgroundSpeech),
            _sayCheckProgress,
            _sayColumnNames,
            _sayRead,
            _sayDate,
            _sayStopped,
            new Label { AutoSize = true, MaximumSize = new Size(620, 0), Text = "In TalkMail's window, TalkMail speaks through JAWS or NVDA in your own voice and speed (change those in your screen reader). The Windows voice is used when TalkMail is hidden or behind another window (unless you chose your screen reader above), and when no screen reader is running:" },
            Labelled("Windows voic&e:", _voiceName),
            Labelled("Windows voice spee&d (-10 slow, 0 normal, 10 fast):", _voiceRate),
            Labelled("Windows voice vol&ume (0 to 100):", _voiceVolume),
            test);

        // Item order must follow ReceiptMode, because the mode is loaded and saved by casting the
        // index.
        _receiptMode.Items.AddRange(["Never send a read receipt", "Notify me for each read receipt request", "Always send a read receipt"]);
        Page("Receipts",
            _requestReceipt,
            Labelled("&Returning read receipts:", _receiptMode));
        Page("Send",
            _saveSent,
            _sendNow,
            Labelled("&Undo Send: seconds a message waits after you send it, so Ctrl+Z can bring it back (0 = off):", _undoSeconds),
            _addReplied,
            _quote,
            _quoteMarks,
            _askSubject,
            Labelled("New messages come fro&m:", _defaultAccount));
        var openSoundSettings = new Button { Text = "Change the sounds in &Windows Sound settings...", AutoSize = true };
        openSoundSettings.AccessibleDescription = "Opens Control Panel, Sound, Sounds tab. TalkMail's sounds are listed under TalkMail.";
        openSoundSettings.Click += (_, _) => Sounds.OpenWindowsSoundSettings();
        var openSoundsFolder = new Button { Text = "&Open my sounds folder", AutoSize = true };
        openSoundsFolder.AccessibleDescription = "Put sound files here, or in folders inside it, and they show up in the sound lists.";
        openSoundsFolder.Click += (_, _) => Sounds.OpenFolder();
        // The selected index is cast straight to SoundStyle when loading, saving and toggling
        // rows, so these items must stay in that enum's order.
        _soundStyle.Items.AddRange(["TalkMail sounds", "Windows sounds only", "My own sounds (each sound as chosen below, or in Windows Sound settings)"]);
        _talkSet.Items.AddRange(Sounds.TalkMailSets().ToArray());
        _winVersion.Items.AddRange(Sounds.WindowsVersions().ToArray());
        _talkSetRow = Labelled("TalkMail sound se&t:", _talkSet);
        _winVersionRow = Labelled("Windows &version:", _winVersion);
        _talkSet.AccessibleDescription = "Arrow through the sets to hear each one's new mail sound.";
        _winVersion.AccessibleDescription = "TalkMail uses this Windows version's notify sounds: one for new mail, another for sent, and so on. Arrow through to hear each one.";
        // The order of this list is the tab order of the Sounds page. The per-event rows and the
        // buttons are added after these.
        var soundControls = new List<Control> { _sounds, Labelled("&Sounds:", _soundStyle), _talkSetRow, _winVersionRow, _checkSounds, _autoSounds };
        _soundStyle.SelectedIndexChanged += (_, _) => ShowSoundChoices();
        // The Focused check limits previews to the user moving through the list, not the
        // constructor setting SelectedIndex.
        _talkSet.SelectedIndexChanged += (_, _) => { if (_talkSet.Focused) PreviewSet(SoundStyle.TalkMail, _talkSet.Text); };
        _winVersion.SelectedIndexChanged += (_, _) => { if (_winVersion.Focused) PreviewSet(SoundStyle.Windows, _winVersion.Text); };
        // Automatic checks can only play checking sounds when checking sounds are on. The starting
        // state is set separately in the loader, because assigning Checked raises no event if the
        // value doesn't change.
        _checkSounds.CheckedChanged += (_, _) => _autoSounds.Enabled = _checkSounds.Checked;

        // One set and one sound picker per event, like Windows Sound settings.
        string[] labels =
        [
            "&New mail arrived",
            "Checking for &mail",
            "Mail check &finished, no new mail",
            "Message s&ent",
            "Mail p&roblem",
            "Calendar remin&der",
        ];
        // Counts rows so each event takes the matching label. Events beyond the label array use
        // the fallback name from Sounds.Choosable.
        int n = 0;
        // Loaded before the loop so FillRow can find the set that holds each saved path.
        _available = Sounds.Available();
        foreach (var (evt, fallback) in Sounds.Choosable)
        {
            var row = new SoundRow { Event = evt, Set = new() { DropDownStyle = ComboBoxStyle.DropDownList }, Sound = new() { DropDownStyle = ComboBoxStyle.DropDownList } };
            _soundRows.Add(row);
            // Paths are keyed by the event's name. An event with no saved entry gets "", which
            // selects the Windows sound.
            FillRow(row, settings.SoundFiles.GetValueOrDefault(evt.ToString(), ""));
            // Choosing a set fills the sound list with that set's sounds and plays the first.
            row.Set.SelectedIndexChanged += (_, _) => { if (_filling) return; FillSounds(row, ""); if (row.Set.Focused) Preview(row); };
            // Previews only when the user moves through the list and no fill is under way.
            row.Sound.SelectedIndexChanged += (_, _) => { if (row.Sound.Focused && !_filling) Preview(row); };
            // New subfolders are picked up when you come back up to the lists.
            row.Set.Enter += (_, _) => { _available = Sounds.Available(); FillRow(row, ChosenPath(row)); };
            // For example, the third event takes "Mail check &finished, no new mail". A seventh
            // event would use its fallback.
            string label = n < labels.Length ? labels[n] : fallback;
            n++;
            // Each event adds two rows, and both go into _customRows so they show only under the
            // Custom sound style.
            var set = Labelled(label + " sound set:", row.Set);
            row.Set.AccessibleDescription = "Pick a set, then press Tab to pick a sound from it.";
            var sound = Labelled("Sound:", row.Sound);
            // Must come after Labelled, which has just named the combo "Sound". This gives each
            // event's sound list its own name.
            row.Sound.AccessibleName = label.Replace("&", "") + " sound";
            row.Sound.AccessibleDescription = "Arrow through the list to hear each sound.";
            soundControls.Add(set);
            soundControls.Add(sound);
            _customRows.Add(set);
            _customRows.Add(sound);
        }
        soundControls.Add(new Label { Text = "To add your own sounds, put sound files (WAV, MP3 and others) in your sounds folder, or in folders inside it. They show up in the lists above.", AutoSize = true, MaximumSize = new Size(640, 0) });
        soundControls.Add(openSoundsFolder);
        soundControls.Add(openSoundSettings);
        Page("Sounds", soundControls.ToArray());
        // Set before the page is built. Labelled resizes only NumericUpDown and ComboBox fields,
        // so this width stays.
        _signature.Width = 600;
        Page("Signatures",
            Labelled("Si&gnature (added to the end of messages you write):", _signature, below: true),
            _noSigReplies);
        Page("Spelling",
            _spellBefore,
            _spellUpper,
            _spellNumbers,
            _spellQuoted,
            new Label { Text = Spelling.Available ? "TalkMail uses Windows' own spelling dictionary. Press F7 in a message to check it." : "Windows' spell checker isn't available on this computer.", AutoSize = true, MaximumSize = new Size(600, 0) });
        // EnsureBuiltIn runs before the shell is asked to open LocalStore.Root.
        var storeButton = new Button { Text = "Open the Local Folders &store folder", AutoSize = true };
        storeButton.Click += (_, _) =>
        {
            LocalStore.EnsureBuiltIn();
            // UseShellExecute lets Windows open a folder path with its default handler, which
            // Process.Start can't run directly otherwise.
            Process.Start(new ProcessStartInfo(LocalStore.Root) { UseShellExecute = true });
        };
        var logs = new Button { Text = "Open the &troubleshooting log folder", AutoSize = true };
        logs.Click += (_, _) =>
        {
            // Creates the log folder if it doesn't exist yet, and does nothing if it does, so
            // opening it doesn't fail.
            Directory.CreateDirectory(Log.Dir);
            Process.Start(new ProcessStartInfo(Log.Dir) { UseShellExecute = true });
        };
        Page("Maintenance",
            _emptyOnExit,
            _purgeOnLeave,
            storeButton,
            logs,
            new Label { Text = $"You have TalkMail {Updater.CurrentDisplay}. TalkMail checks talkmail.example for a new version (General tab) and asks before installing it. You can also check any time from the Help menu.", AutoSize = true, MaximumSize = new Size(600, 0) });

        // The right-to-left flow puts the first control added (Cancel) at the far right, with OK
        // to its left.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(8) };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
        buttons.Controls.AddRange([cancel, ok]);
        // The tabs take focus before the button bar. Inside the bar, OK comes before Cancel.
        _tabs.TabIndex = 0;
        buttons.TabIndex = 1;
        ok.TabIndex = 0;
        cancel.TabIndex = 1;
        // The fill-docked tabs are added first and the bottom panel last. WinForms docks the panel
        // first, and the tabs then fill what is left.
        Controls.Add(_tabs);
        Controls.Add(buttons);
        AcceptButton = ok;
        CancelButton = cancel;

        _sayRead.Checked = settings.SayRead;
        _sayStopped.Checked = settings.SayStopped;
        _sayDate.Checked = settings.SayDate;
        _columnNames.Checked = settings.ShowColumnNames;
        // Item order must follow SortBy, because SelectedIndex is cast to and from that enum.
        _sortBy.Items.AddRange(new object[] { "Received (date)", "From", "Subject", "Unread first", "Size" });
        _sortBy.SelectedIndex = (int)settings.SortBy;
        // The box means reversed from each sort's usual direction. For date the usual direction is
        // descending, so SortBy Date with SortDescending true shows the box unchecked.
        // OnFormClosing applies the same rule in reverse.
        _sortReverse.Checked = settings.SortBy == SortBy.Date ? !settings.SortDescending : settings.SortDescending;
        // NumericUpDown.Value throws when given a value outside Minimum and Maximum, so stored
        // values are clamped first. The same applies to the other numeric boxes below.
        _perFolder.Value = Math.Clamp(settings.MessagesPerFolder, 50, 5000);
        // Item order must follow MarkReadMode, because it is read and written by casting the
        // index.
        _markRead.Items.AddRange(new object[] { "When I open it (Enter)", "As soon as I arrow onto it in the list", "Never (I mark messages read myself with Ctrl+Q)" });
        _markRead.SelectedIndex = (int)settings.MarkRead;
        _showRecipients.Checked = settings.ShowRecipients;
        _push.Checked = settings.PushMail;
        _minutes.Value = Math.Clamp(settings.CheckMinutes, 0, 1440);
        _speak.Checked = settings.SpeakNewMail;
        _folderAlerts.Checked = settings.FolderMailAlerts;
        _sounds.Checked = settings.SoundsOn;
        _autoSounds.Checked = settings.CheckSoundsOnAutomatic;
        _checkSounds.Checked = settings.PlayCheckSounds;
        _startInbox.Checked = settings.StartInInbox;
        _goToByEmail.Checked = settings.GoToFolderByEmail;
        _sendReceiveStart.Checked = settings.SendReceiveAtStartup;
        _minimizeTray.Checked = settings.MinimizeToTray;
        _closeTray.Checked = settings.CloseToTray;
        _startTray.Checked = settings.StartInTray;
        _startWithWindows.Checked = StartWithWindows.IsOn;
        foreach (var (_, label) in Calendar.ReminderChoices)
            _defaultReminder.Items.Add(label);
        // Selects the reminder choice whose minutes equal the stored value. If none matches, the
        // first choice is selected.
        _defaultReminder.SelectedIndex = Math.Max(0, Array.FindIndex(Calendar.ReminderChoices, r => r.Minutes == settings.DefaultReminderMinutes));
        _markSeconds.Value = Math.Clamp(settings.MarkReadSeconds, 0, 60);
        _previewWhole.Checked = settings.PreviewWholeMessage;
        _previewKind.Items.AddRange(new object[] { "Plain text (read with the arrow keys)", "Web page (read in your screen reader's browse mode, like Outlook Express)" });
        // Index 1 is the web page view. Saving treats only index 1 as web page.
        _previewKind.SelectedIndex = settings.PreviewAsWebPage ? 1 : 0;
        _pictures.Checked = settings.ShowInternetPictures;
        _sayColumnNames.Checked = settings.SayColumnNames;
        _sendMailLinks.Checked = settings.SendMailLinks;
        _requestReceipt.Checked = settings.RequestReadReceipt;
        _receiptMode.SelectedIndex = (int)settings.ReceiptResponse;
        _saveSent.Checked = settings.SaveCopyInSent;
        _sendNow.Checked = settings.SendImmediately;
        _undoSeconds.Value = Math.Clamp(settings.UndoSendSeconds, 0, 60);
        _addReplied.Checked = settings.AddRepliedToContacts;
        _noSigReplies.Checked = settings.NoSignatureOnReplies;
        _spellBefore.Checked = settings.CheckSpellingBeforeSend;
        _spellUpper.Checked = settings.SpellIgnoreUppercase;
        _spellNumbers.Checked = settings.SpellIgnoreNumbers;
        _spellQuoted.Checked = settings.SpellIgnoreQuoted;
        _emptyOnExit.Checked = settings.EmptyDeletedOnExit;
        _purgeOnLeave.Checked = settings.PurgeOnLeave;
        // Sets the enabled state from the stored flag, since the CheckedChanged handler runs only
        // if the value actually changed.
        _autoSounds.Enabled = settings.PlayCheckSounds;
        // Keeps a stored style beyond the list's range from throwing.
        _soundStyle.SelectedIndex = Math.Clamp((int)settings.SoundStyle, 0, _soundStyle.Items.Count - 1);
        // Uses the stored set only when the style is TalkMail and a set is named; otherwise it
        // uses "TalkMail Classic". A name not in the list gives IndexOf -1, which becomes 0, and
        // an empty list leaves nothing selected.
        _talkSet.SelectedIndex = _talkSet.Items.Count == 0 ? -1
            : Math.Max(0, _talkSet.Items.IndexOf(settings.SoundStyle == SoundStyle.TalkMail && settings.SoundSet.Length > 0 ? settings.SoundSet : "TalkMail Classic"));
        // The stored value "" stands for this computer's own sounds, so it selects
        // Sounds.ThisPc.
        _winVersion.SelectedIndex = _winVersion.Items.Count == 0 ? -1
            : Math.Max(0, _winVersion.Items.IndexOf(settings.SoundStyle == SoundStyle.Windows && settings.SoundSet.Length > 0 ? settings.SoundSet : Sounds.ThisPc));
        // Runs after every selection is set, so the visible rows match the loaded style whether or
        // not a change event fired.
        ShowSoundChoices();
        _checkUpdates.Checked = settings.CheckForUpdates;
        _autoUpdate.Checked = settings.InstallUpdatesAutomatically;
        foreach (var (_, label) in UpdateIntervals) _updateEvery.Items.Add(label);
        // A stored 5 gives index 1. A stored 0 gives index 0, because 1 is already at least 0.
        int at = Array.FindIndex(UpdateIntervals, u => u.Minutes >= settings.UpdateCheckMinutes);
        _updateEvery.SelectedIndex = at < 0 ? UpdateIntervals.Length - 1 : at;
        _welcome.Checked = settings.PlayWelcome;
        _errorReports.Checked = settings.SendErrorReports;
        _backgroundSpeech.Items.AddRange(["The Windows voice (the voice, speed and volume below)", "My screen reader", "Both"]);
        // Maps the stored value onto the three items above.
        _backgroundSpeech.SelectedIndex = Math.Clamp(settings.BackgroundSpeech, 0, 2);
        _sayCheckProgress.Checked = settings.SayCheckProgress;
        _showAnnouncements.Checked = settings.ShowAnnouncements;
        _voiceName.Items.Add("Windows' default voice");
        foreach (string v in ScreenReader.WindowsVoices()) _voiceName.Items.Add(v);
        // An empty or uninstalled voice name gives IndexOf -1, which becomes item 0, the default
        // voice.
        _voiceName.SelectedIndex = Math.Max(0, _voiceName.Items.IndexOf(settings.VoiceName));
        _voiceRate.Value = Math.Clamp(settings.VoiceRate, -10, 10);
        _voiceVolume.Value = Math.Clamp(settings.VoiceVolume, 0, 100);
        _hideKey.Keys = settings.HideKey;
        _defaultAccount.Items.Add("The account I'm looking at");
        foreach (var c in connections) _defaultAccount.Items.Add($"{c.Account.Name} ({c.Account.Email})");
        int account = connections.FindIndex(c => c.Account.Id == settings.DefaultAccountId);
        _defaultAccount.SelectedIndex = account + 1;
        _quote.Checked = settings.QuoteInReplies;
        _quoteMarks.Checked = settings.QuoteMarksInReplies;
        _hideQuoteMarks.Checked = settings.HideQuoteMarks;
        _askSubject.Checked = settings.AskIfNoSubject;
        // First turns every CRLF into LF, then every LF into CRLF, so mixed endings such as
        // "a\r\nb\nc" become "a\r\nb\r\nc" with no doubled CR. A multiline TextBox only breaks
        // lines at CRLF.
        _signature.Text = settings.Signature.Replace("\r\n", "\n").Replace("\n", "\r\n");

        Load += (_, _) => A11y.Watch(this);
    }

    /// <summary>
    /// Shows one group: the TalkMail set row, the Windows version row, or the per-event rows,
    /// depending on the style. No selection (-1) is treated as index 0.
    /// </summary>
    private void ShowSoundChoices()
    {
        var style = (SoundStyle)Math.Max(0, _soundStyle.SelectedIndex);
        if (_talkSetRow != null) _talkSetRow.Visible = style == SoundStyle.TalkMail;
        if (_winVersionRow != null) _winVersionRow.Visible = style == SoundStyle.Windows;
        foreach (var c in _customRows) c.Visible = style == SoundStyle.Custom;
    }

    // Hearing one notify sound from a set, as the list's selection moves.
    private static void PreviewSet(SoundStyle style, string set)
    {
        string? file = Sounds.FileFor(SoundEvent.NewMail, style, set == Sounds.ThisPc ? "" : set);
        if (file != null) Sounds.PlayFile(file);
    }

    /// <summary>
    /// Builds one tab from a top-down scrolling panel that never wraps into columns, giving the
    /// controls tab indices in the order given. Labelled rows count as a single control here.
    /// </summary>
    private void Page(string title, params Control[] controls)
    {
        var page = new TabPage(title) { AccessibleName = title, Padding = new Padding(8) };
        var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        int n = 0;
        foreach (var c in controls)
        {
            if (c is CheckBox or Button) c.AutoSize = true;
            // Width is capped at 620 and height left open, so long check box text wraps onto more
            // lines. The accessible name drops the & mnemonic marker.
            if (c is CheckBox box) { box.MaximumSize = new Size(620, 0); box.AccessibleName = box.Text.Replace("&", ""); box.TabStop = true; }
            c.TabIndex = n++;
            c.Margin = new Padding(3, 4, 3, 4);
            flow.Controls.Add(c);
        }
        page.Controls.Add(flow);
        _tabs.TabPages.Add(page);
    }

    /// <summary>
    /// Returns a panel holding a label and its field, side by side or stacked when below is true.
    /// The field's accessible name is the label without &amp; and the trailing colon, so "Sort
    /// &amp;by:" becomes "Sort by". Callers keep the panel when the whole row must be hidden.
    /// </summary>
    private static Control Labelled(string label, Control field, bool below = false)
    {
        var row = new FlowLayoutPanel { AutoSize = true, FlowDirection = below ? FlowDirection.TopDown : FlowDirection.LeftToRight, WrapContents = false };
        // With TabIndex 0 before the field's 1, the label's mnemonic moves focus to the field that
        // follows it.
        var name = new Label { Text = label, AutoSize = true, TabIndex = 0, Margin = new Padding(3, 6, 3, 3) };
        field.AccessibleName = label.Replace("&", "").TrimEnd(':');
        field.TabIndex = 1;
        if (field is NumericUpDown) field.Width = 90;
        if (field is ComboBox) field.Width = 420;
        row.Controls.Add(name);
        row.Controls.Add(field);
        return row;
    }

    /// <summary>
    /// Copies every control back into settings and saves, but only when closed with OK. Any other
    /// close skips straight to restoring the voice.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (DialogResult == DialogResult.OK)
        {
            _settings.SayRead = _sayRead.Checked;
            _settings.SayStopped = _sayStopped.Checked;
            _settings.SayDate = _sayDate.Checked;
            _settings.ShowColumnNames = _columnNames.Checked;
            // Math.Max(0, ...) turns a missing selection (-1) into the first enum value. The same
            // guard is used for the other list casts below.
            _settings.SortBy = (SortBy)Math.Max(0, _sortBy.SelectedIndex);
            // Reverses the loading rule: for date sort an unchecked box stores descending.
            _settings.SortDescending = _settings.SortBy == SortBy.Date ? !_sortReverse.Checked : _sortReverse.Checked;
            _settings.MessagesPerFolder = (int)_perFolder.Value;
            _settings.MarkRead = (MarkReadMode)Math.Max(0, _markRead.SelectedIndex);
            _settings.ShowRecipients = _showRecipients.Checked;
            _settings.PushMail = _push.Checked;
            _settings.CheckMinutes = (int)_minutes.Value;
            _settings.SpeakNewMail = _speak.Checked;
            _settings.FolderMailAlerts = _folderAlerts.Checked;
            _settings.SoundsOn = _sounds.Checked;
            _settings.CheckSoundsOnAutomatic = _autoSounds.Checked;
            _settings.StartInInbox = _startInbox.Checked;
            _settings.GoToFolderByEmail = _goToByEmail.Checked;
            _settings.SendReceiveAtStartup = _sendReceiveStart.Checked;
            _settings.MinimizeToTray = _minimizeTray.Checked;
            _settings.CloseToTray = _closeTray.Checked;
            _settings.StartInTray = _startTray.Checked;
            // Calls Set only when the choice differs from the current state. If Set fails, a
            // warning appears and the remaining settings are still assigned and saved.
            if (_startWithWindows.Checked != StartWithWindows.IsOn
                && !StartWithWindows.Set(_startWithWindows.Checked))
                MessageBox.Show(this, "Windows did not let TalkMail change whether it starts when Windows starts. Everything else was saved.", "TalkMail", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _settings.DefaultReminderMinutes = Calendar.ReminderChoices[Math.Max(0, _defaultReminder.SelectedIndex)].Minutes;
            _settings.MarkReadSeconds = (int)_markSeconds.Value;
            _settings.PreviewWholeMessage = _previewWhole.Checked;
            _settings.PreviewAsWebPage = _previewKind.SelectedIndex == 1;
            _settings.ShowInternetPictures = _pictures.Checked;
            _settings.SayColumnNames = _sayColumnNames.Checked;
            _settings.SendMailLinks = _sendMailLinks.Checked;
            _settings.RequestReadReceipt = _requestReceipt.Checked;
            _settings.ReceiptResponse = (ReceiptMode)Math.Max(0, _receiptMode.SelectedIndex);
            _settings.SaveCopyInSent = _saveSent.Checked;
            _settings.SendImmediately = _sendNow.Checked;
            _settings.UndoSendSeconds = (int)_undoSeconds.Value;
            _settings.AddRepliedToContacts = _addReplied.Checked;
            _settings.NoSignatureOnReplies = _noSigReplies.Checked;
            _settings.CheckSpellingBeforeSend = _spellBefore.Checked;
            _settings.SpellIgnoreUppercase = _spellUpper.Checked;
            _settings.SpellIgnoreNumbers = _spellNumbers.Checked;
            _settings.SpellIgnoreQuoted = _spellQuoted.Checked;
            _settings.EmptyDeletedOnExit = _emptyOnExit.Checked;
            _settings.PurgeOnLeave = _purgeOnLeave.Checked;
            _settings.PlayCheckSounds = _checkSounds.Checked;
            _settings.SoundStyle = (SoundStyle)Math.Max(0, _soundStyle.SelectedIndex);
            // Only TalkMail and Windows styles keep a set name. The Sounds.ThisPc entry is stored
            // as "", the same value the loader maps back to it.
            _settings.SoundSet = _settings.SoundStyle switch
            {
                SoundStyle.TalkMail => _talkSet.Text,
                SoundStyle.Windows => _winVersion.Text == Sounds.ThisPc ? "" : _winVersion.Text,
                _ => "",
            };
            _settings.CheckForUpdates = _checkUpdates.Checked;
            _settings.InstallUpdatesAutomatically = _autoUpdate.Checked;
            // Stores the minutes of the selected interval, not the list index.
            _settings.UpdateCheckMinutes = UpdateIntervals[Math.Max(0, _updateEvery.SelectedIndex)].Minutes;
            _settings.PlayWelcome = _welcome.Checked;
            _settings.SendErrorReports = _errorReports.Checked;
            _settings.BackgroundSpeech = Math.Max(0, _backgroundSpeech.SelectedIndex);
            // This and the other live assignments below take effect at once, without waiting for
            // the app to reread the settings.
            ScreenReader.BackgroundSpeech = _settings.BackgroundSpeech;
            _settings.SayCheckProgress = _sayCheckProgress.Checked;
            _settings.ShowAnnouncements = _showAnnouncements.Checked;
            OnScreen.Enabled = _settings.ShowAnnouncements;
            _settings.VoiceName = _voiceName.SelectedIndex > 0 ? _voiceName.Text : "";
            _settings.VoiceRate = (int)_voiceRate.Value;
            _settings.VoiceVolume = (int)_voiceVolume.Value;
            _settings.HideKey = _hideKey.Keys;
            ErrorReports.Automatic = _settings.SendErrorReports;
            // An empty path removes the event's key, so it falls back to the Windows sound when
            // loaded again. Any other value, including Sounds.None, is stored under the event's
            // name.
            foreach (var row in _soundRows)
            {
                string path = ChosenPath(row);
                if (path.Length == 0) _settings.SoundFiles.Remove(row.Event.ToString());
                else _settings.SoundFiles[row.Event.ToString()] = path;
            }
            // Item 0 stores "" for the account being viewed. Item k maps to connection k - 1.
            _settings.DefaultAccountId = _defaultAccount.SelectedIndex > 0 ? _connections[_defaultAccount.SelectedIndex - 1].Account.Id : "";
            _settings.QuoteInReplies = _quote.Checked;
            _settings.QuoteMarksInReplies = _quoteMarks.Checked;
            _settings.HideQuoteMarks = _hideQuoteMarks.Checked;
            _settings.AskIfNoSubject = _askSubject.Checked;
            // Trailing spaces and blank lines are removed from the signature before it is stored.
            _settings.Signature = _signature.Text.TrimEnd();
            // Saves once, after all fields have been assigned.
            _settings.Save();
        }
        // The live voice follows the saved settings: OK's new ones, or after Cancel the old ones, in
        // place of what the test button tried.
        ScreenReader.VoiceName = _settings.VoiceName;
        // The rate and volume are restored along with the name, so nothing from the test button
        // outlives the dialog.
        ScreenReader.VoiceRate = _settings.VoiceRate;
        ScreenReader.VoiceVolume = _settings.VoiceVolume;
        // The base call runs any FormClosing handlers after the settings are written.
        base.OnFormClosing(e);
    }
}

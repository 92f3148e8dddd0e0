/*
 * Captures microphone audio through WASAPI into a temporary WAV file, then converts it on a
 * background thread into an MP3, AAC or 24-bit WAV file that the caller reads from FilePath after
 * an OK result. The Record button toggles between StartAsync and StopRecording, and the capture's
 * RecordingStopped event runs StoppedAsync, which closes the capture, converts it and deletes the
 * temporary WAV. The microphone, quality and stereo choices are saved to settings each time a
 * recording starts. Playback has its own player, which StopPlaying tears down before recording,
 * attaching or closing. Closing is refused while a conversion runs, and a result that wasn't
 * attached is deleted.
 */
using NAudio.CoreAudioApi;
using NAudio.MediaFoundation;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace TalkMail;

/// <summary>
/// Records a voice message from the chosen microphone at high quality and converts it to an
/// email-friendly file.
/// </summary>
public class VoiceRecorderDialog : Form
{
    private readonly Settings _settings;
    private readonly ComboBox _mic = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 380 };
    private readonly ComboBox _quality = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 380 };
    private readonly CheckBox _stereo = new() { Text = "Record in s&tereo (most microphones are mono)", AutoSize = true };
    private readonly Button _record = new() { Text = "&Record", AutoSize = true };
    private readonly Button _play = new() { Text = "&Play it back", AutoSize = true, Enabled = false };
    private readonly Button _attach = new() { Text = "&Attach to the message", AutoSize = true, Enabled = false };
    private readonly Button _cancel = new() { Text = "Cancel", AutoSize = true };
    private readonly Label _status = new() { AutoSize = true, Text = "Press Record to start." };
    private readonly System.Windows.Forms.Timer _clock = new() { Interval = 1000 };
    /// <summary>
    /// Active capture endpoints, in the same order as the microphone list after its first "Windows
    /// default microphone" entry, so a list index is always the combo index minus one.
    /// </summary>
    private readonly List<MMDevice> _devices = [];

    /// <summary>The recording, or null if there isn't one.</summary>
    public string? FilePath { get; private set; }

    /// <summary>
    /// Non-null from the moment a microphone is opened until CleanUpCapture; null means idle, which
    /// the Record button and OnFormClosing both test.
    /// </summary>
    private WasapiCapture? _capture;
    private WaveFileWriter? _writer;
    private string? _capturePath;
    private DateTime _started;
    private WaveOutEvent? _player;
    private WaveStream? _playReader;
    /// <summary>
    /// Set only while Convert runs, so that OnFormClosing can refuse to close.
    /// </summary>
    private bool _converting;

    /// <summary>
    /// Holds both the temporary captures and the converted results; CleanUpOldFiles prunes it.
    /// </summary>
    private static string Folder => Path.Combine(Path.GetTempPath(), "TalkMail", "Voice");

    public VoiceRecorderDialog(Settings settings)
    {
        _settings = settings;
        Text = "Record a voice message - TalkMail";
        Font = SystemFonts.MessageBoxFont ?? Font;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;

        var grid = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Padding = new Padding(10), Dock = DockStyle.Fill };
        void Add(string label, Control c)
        {
            // Give the accessible name without an accelerator marker, while the visible
            // label keeps it so sighted keyboard users can jump to the field.
            c.AccessibleName = label.Replace("&", "").TrimEnd(':');
            grid.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            grid.Controls.Add(c);
        }
        Add("&Microphone:", _mic);
        Add("&Quality:", _quality);
        grid.Controls.Add(new Label { AutoSize = true });
        grid.Controls.Add(_stereo);
        var buttons = new FlowLayoutPanel { AutoSize = true };
        buttons.Controls.AddRange([_record, _play, _attach, _cancel]);
        grid.Controls.Add(new Label { AutoSize = true });
        grid.Controls.Add(buttons);
        grid.Controls.Add(new Label { AutoSize = true });
        grid.Controls.Add(_status);
        Controls.Add(grid);
        CancelButton = _cancel;

        _mic.Items.Add("Windows default microphone");
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            foreach (var d in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            {
                _devices.Add(d);
                _mic.Items.Add(d.FriendlyName);
            }
        }
        catch (Exception ex) { Log.Error(ex); }
        // FindIndex gives -1 when the saved name matches no device, so i + 1 selects the default
        // entry; a match at list index 2 selects combo item 3.
        var i = _devices.FindIndex(d => d.FriendlyName == settings.VoiceMicrophone);
        _mic.SelectedIndex = i + 1;

        _quality.Items.Add("Standard high quality (MP3, 48 kHz, plays everywhere)");
        _quality.Items.Add("Raw audio (WAV, uncompressed 48 kHz 24-bit, larger files)");
        // Index 1 is the WAV choice; StartAsync and StoppedAsync also treat SelectedIndex == 1 as
        // raw.
        _quality.SelectedIndex = settings.VoiceRaw ? 1 : 0;
        _stereo.Checked = settings.VoiceStereo;

        // With no capture open, a click starts one; otherwise it only asks the capture to stop,
        // and StoppedAsync does the rest when RecordingStopped fires.
        _record.Click += async (_, _) =>
        {
            if (_capture == null) await StartAsync();
            else _capture.StopRecording();
        };
        _play.Click += (_, _) => TogglePlay();
        _attach.Click += (_, _) =>
        {
            StopPlaying();
            DialogResult = DialogResult.OK;
        };
        // Fires once a second while recording, showing elapsed time such as "Recording: 1 minute 5
        // seconds".
        _clock.Tick += (_, _) => _status.Text = "Recording: " + Length(DateTime.Now - _started);
        CleanUpOldFiles();
        Load += (_, _) => A11y.Watch(this);
    }

    private async Task StartAsync()
    {
        StopPlaying();
        // Starting again discards any previous result, so only the latest recording is kept.
        DeleteResult();
        _settings.VoiceMicrophone = _mic.SelectedIndex > 0 ? _devices[_mic.SelectedIndex - 1].FriendlyName : "";
        _settings.VoiceRaw = _quality.SelectedIndex == 1;
        _settings.VoiceStereo = _stereo.Checked;
        _settings.Save();
        try
        {
            // Index 0 falls back to the Windows default capture device for the Communications
            // role.
            var device = _mic.SelectedIndex > 0 ? _devices[_mic.SelectedIndex - 1] : new MMDeviceEnumerator().GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
            Directory.CreateDirectory(Folder);
            // A GUID name keeps each capture file distinct from leftovers in the shared folder.
            _capturePath = Path.Combine(Folder, "recording-" + Guid.NewGuid().ToString("N") + ".wav");
            _capture = new WasapiCapture(device);
            _writer = new WaveFileWriter(_capturePath, _capture.WaveFormat);
            // The handler captures this local, so it keeps writing to the writer opened for this
            // capture whatever _writer later holds.
            var writer = _writer;
            _capture.DataAvailable += (_, e) => writer.Write(e.Buffer, 0, e.BytesRecorded);
            // RecordingStopped is raised for a user stop, a device error (e.Exception set) or a
            // stop requested while closing.
            _capture.RecordingStopped += async (_, e) => await StoppedAsync(e.Exception);
        }
        catch (Exception ex) { Log.Error(ex); CleanUpCapture(); MessageBox.Show(this, "Couldn't open the microphone.\r\n\r\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
        SetRecording(true);
        // Disabled during the delay so a second click can't call StopRecording before
        // StartRecording has run.
        _record.Enabled = false;
        // Give the screen reader time to say what's expected before sounds are captured.
        ScreenReader.Speak(this, "Recording.", interrupt: true);
        await Task.Delay(700);
        // The form may have closed during the delay; OnFormClosing's not-started branch nulls
        // _capture, which ends this method here.
        if (_capture == null || IsDisposed) return;
        try
        {
            _capture.StartRecording();
        }
        catch (Exception ex)
        {
            Log.Error(ex);
            CleanUpCapture();
            SetRecording(false);
            _record.Enabled = true;
            MessageBox.Show(this, "Couldn't start recording. If Windows privacy settings block the microphone, allow desktop apps to use it.\r\n\r\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // Set only after StartRecording, so the clock doesn't count the spoken prompt and delay.
        _started = DateTime.Now;
        _clock.Start();
        _record.Enabled = true;
        _record.Focus();
    }

    /// <summary>Recording stopped, for any reason.</summary>
    private async Task StoppedAsync(Exception? error)
    {
        _clock.Stop();
        // The path is taken before CleanUpCapture, which disposes the writer and so closes the WAV
        // file before Convert reads it.
        var source = _capturePath;
        CleanUpCapture();
        if (IsDisposed || Disposing) return;
        SetRecording(false);
        if (error != null)
        {
            Log.Error(error);
            MessageBox.Show(this, "The recording stopped because of a problem.\r\n\r\n" + error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        // source is null when OnFormClosing has already taken over deleting the capture file, so
        // no conversion happens.
        if (source == null || IsDisposed) return;
        _converting = true;
        _record.Enabled = false;
        _status.Text = "Saving the recording...";
        ScreenReader.Speak(this, "Stopped. Saving.", interrupt: true);
        // Quality and stereo were locked during recording, so these still match what StartAsync
        // saved.
        var raw = _quality.SelectedIndex == 1;
        // The time is formatted with hyphens because colons aren't allowed in Windows file names;
        // Convert adds the extension.
        var name = $"Voice message {DateTime.Now:yyyy-MM-dd h-mm tt}";
        try
        {
            var (path, length) = await Task.Run(() => Convert(source, Path.Combine(Folder, name), raw, _stereo.Checked));
            FilePath = path;
            // Bytes to megabytes, e.g. 5,242,880 bytes gives 5.0 MB.
            var size = new FileInfo(path).Length / 1048576.0;
            var sizeText = size < 0.1 ? "under 0.1 MB" : $"{size:0.0} MB";
            var summary = $"Recorded {Length(length)}, {sizeText}. Play it back, attach it, or press Record to try again.";
            if (size > 20) summary += " Warning: many email services won't take messages over 25 MB.";
            _status.Text = summary;
            ScreenReader.Speak(this, summary, interrupt: true);
            _play.Enabled = _attach.Enabled = true;
            // Enter now attaches the recording.
            AcceptButton = _attach;
            _attach.Focus();
        }
        catch (Exception ex)
        {
            Log.Error(ex);
            _status.Text = "Couldn't save the recording.";
            MessageBox.Show(this, "Couldn't save the recording.\r\n\r\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Runs on success and on failure, so the temporary WAV never outlives the conversion
            // attempt; only IOException is ignored.
            try { File.Delete(source); } catch (IOException) { }
            _converting = false;
            if (!IsDisposed) _record.Enabled = true;
        }
    }

    /// <summary>Opens the recording, brings it to mono or stereo, resamples it to 48 kHz,
    /// and writes MP3 (or AAC where no MP3 encoder is available) or a 24-bit WAV.</summary>
    private static (string path, TimeSpan length) Convert(string source, string target, bool raw, bool stereo)
    {
        using var reader = new WaveFileReader(source);
        // Rewinds the reader and builds a fresh chain on each call, so the AAC fallback can read
        // from the start after a failed MP3 attempt.
        ISampleProvider Samples()
        {
            reader.Position = 0;
            ISampleProvider p = reader.ToSampleProvider();
            // More than two device channels are multiplexed down to two before the mono or stereo
            // step.
            if (p.WaveFormat.Channels > 2) p = new MultiplexingSampleProvider([p], 2);
            // e.g. a two-channel device with stereo unchecked is mixed to mono, and a one-channel
            // device with stereo checked is duplicated to two channels.
            if (!stereo && p.WaveFormat.Channels == 2) p = new StereoToMonoSampleProvider(p);
            else if (stereo && p.WaveFormat.Channels == 1) p = new MonoToStereoSampleProvider(p);
            // e.g. a 44.1 kHz device is resampled to 48 kHz; a 48 kHz device is left as it is.
            if (p.WaveFormat.SampleRate != 48000) p = new WdlResamplingSampleProvider(p, 48000);
            return p;
        }
        // Duration comes from the captured WAV, not the encoded file.
        var duration = reader.TotalTime;
        if (raw)
        {
            // Converts the float samples to 24-bit PCM for the raw choice.
            WaveFileWriter.CreateWaveFile(target + ".wav", new SampleToWaveProvider24(Samples()));
            return (target + ".wav", duration);
        }
        MediaFoundationApi.Startup();
        try
        {
            // Encoded from 16-bit PCM at 320,000 bits per second.
            MediaFoundationEncoder.EncodeToMp3(new SampleToWaveProvider16(Samples()), target + ".mp3", 320000);
            return (target + ".mp3", duration);
        }
        catch (InvalidOperationException ex)
        {
            Log.Info("MP3 encoder not available, using AAC: " + ex.Message);
            // Falls back to AAC at 192,000 bits per second in an .m4a file.
            MediaFoundationEncoder.EncodeToAac(new SampleToWaveProvider16(Samples()), target + ".m4a", 192000);
            return (target + ".m4a", duration);
        }
    }

    private void TogglePlay()
    {
        // A second press while playing stops playback instead.
        if (_player != null) { StopPlaying(); ScreenReader.Speak(this, "Stopped.", interrupt: true); return; }
        if (FilePath == null) return;
        try
        {
            _playReader = new AudioFileReader(FilePath);
            _player = new WaveOutEvent();
            _player.Init(_playReader);
            // PlaybackStopped is marshalled to the UI thread with BeginInvoke; after a manual stop
            // the queued call finds _player null and only resets the button text.
            _player.PlaybackStopped += (_, _) => { if (!IsDisposed) BeginInvoke(new Action(StopPlaying)); };
            _player.Play();
            _play.Text = "Stop &playing";
        }
        catch (Exception ex)
        {
            Log.Error(ex);
            StopPlaying();
            MessageBox.Show(this, "Couldn't play the recording.\r\n\r\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void StopPlaying()
    {
        // _player is swapped out before stopping, so any later call sees the player as already
        // gone.
        var p = _player; _player = null;
        p?.Stop(); p?.Dispose();
        _playReader?.Dispose(); _playReader = null;
        if (!IsDisposed) _play.Text = "&Play it back";
    }

    private void SetRecording(bool on)
    {
        _record.Text = on ? "Stop &recording" : "&Record";
        // Options are locked while recording because StoppedAsync reads them when the recording
        // ends.
        _mic.Enabled = _quality.Enabled = _stereo.Enabled = !on;
        // Play and Attach only make sense when a finished result exists.
        _play.Enabled = _attach.Enabled = !on && FilePath != null;
        if (on) _status.Text = "Recording: 0:00";
    }

    private void CleanUpCapture()
    {
        _capture?.Dispose(); _capture = null;
        _writer?.Dispose(); _writer = null;
    }

    private void DeleteResult()
    {
        // The file name is forgotten even if deletion fails with IOException.
        if (FilePath != null) try { File.Delete(FilePath); } catch (IOException) { }
        FilePath = null;
        _play.Enabled = _attach.Enabled = false;
        AcceptButton = null;
    }

    /// <summary>Reads out minutes and seconds rather than the clock form 1:05.</summary>
    private static string Length(TimeSpan t)
    {
        // e.g. 65 seconds gives "1 minute 5 seconds", 42 seconds gives "42 seconds" and 120
        // seconds gives "2 minutes 0 seconds"; the cast truncates partial minutes.
        static string Unit(int n, string word) => n == 1 ? "1 " + word : $"{n} {word}s";
        var minutes = (int)t.TotalMinutes;
        return minutes == 0 ? Unit(t.Seconds, "second") : Unit(minutes, "minute") + " " + Unit(t.Seconds, "second");
    }

    /// <summary>Temporary recordings are tidied away a couple of days after they're made.</summary>
    private static void CleanUpOldFiles()
    {
        try
        {
            if (!Directory.Exists(Folder)) return;
            // Any file, capture or converted result, last written more than two days ago is
            // deleted; all errors are ignored.
            foreach (var file in new DirectoryInfo(Folder).GetFiles())
                if (file.LastWriteTime < DateTime.Now.AddDays(-2))
                    try { file.Delete(); } catch (IOException) { }
        }
        catch (Exception) { }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Don't leave a conversion running against files this dialog owns.
        if (_converting) { e.Cancel = true; return; }
        // A capture object with the clock not yet running means StartAsync is still in its
        // spoken-prompt delay.
        if (_capture != null && !_clock.Enabled)
        {
            // The microphone is open but recording hasn't started yet.
            CleanUpCapture();
            try { if (_capturePath != null) File.Delete(_capturePath); } catch (IOException) { }
        }
        else if (_capture != null)
        {
            _clock.Stop();
            var capture = _capture;
            var stale = _capturePath;
            _capturePath = null;
            capture.RecordingStopped += (_, _) => { try { if (stale != null) File.Delete(stale); } catch (IOException) { } };
            capture.StopRecording();
        }
        StopPlaying();
        // After an OK result the caller owns FilePath; otherwise the result is deleted.
        if (DialogResult != DialogResult.OK) DeleteResult();
        base.OnFormClosing(e);
    }
}

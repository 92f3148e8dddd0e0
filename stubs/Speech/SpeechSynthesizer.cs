// Stands in for System.Speech.Synthesis (Windows' SAPI voices), which Mono lacks: speech is handed to Debian's espeak-ng.
using System.Collections.ObjectModel;
using System.Diagnostics;

namespace System.Speech.Synthesis;

public sealed class SpeechSynthesizer : IDisposable
{
    readonly object _gate = new();
    Task _last = Task.CompletedTask;    // SAPI queues what it is given: each text waits for the one before
    int _cancels;                       // texts queued before a SpeakAsyncCancelAll are dropped
    Process? _speaking;
    string _voice = "";                 // espeak-ng's -v; "" for its default

    /// <summary>-10 to 10, SAPI's scale: a third as fast at -10, three times as fast at 10.</summary>
    public int Rate { get; set; }
    /// <summary>0 to 100.</summary>
    public int Volume { get; set; } = 100;

    public ReadOnlyCollection<InstalledVoice> GetInstalledVoices() =>
        Voices().Select(v => new InstalledVoice(new VoiceInfo(v.Name))).ToList().AsReadOnly();

    public void SelectVoice(string name) =>
        _voice = Voices().FirstOrDefault(v => v.Name == name).Language ?? throw new ArgumentException("No voice " + name + " is installed.", nameof(name));

    // The lines of `espeak-ng --voices` after its heading: priority, language, age/gender, name, file.
    static IEnumerable<(string Name, string Language)> Voices() =>
        Run("--voices", "").StandardOutput.ReadToEnd().Split('\n').Skip(1)
            .Select(l => l.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            .Where(f => f.Length >= 4).Select(f => (f[3].Replace('_', ' '), f[1]));

    public void SpeakAsync(string textToSpeak)
    {
        // espeak-ng speaks 175 words a minute by default, and its amplitude 100 is its normal loudness.
        string args = (_voice.Length > 0 ? "-v " + _voice + " " : "") + "-s " + (int)(175 * Math.Pow(3, Rate / 10.0)) + " -a " + Volume + " --stdin";
        int at = _cancels;
        lock (_gate) _last = _last.ContinueWith(_ =>
        {
            Process p;
            lock (_gate) { if (at != _cancels) return; p = _speaking = Run(args, textToSpeak); }
            p.WaitForExit();
        });
    }

    public void SpeakAsyncCancelAll()
    {
        lock (_gate)
        {
            _cancels++;
            try { if (_speaking is { HasExited: false }) _speaking.Kill(); } catch (InvalidOperationException) { }
        }
    }

    public void Dispose() => SpeakAsyncCancelAll();

    static Process Run(string args, string input)
    {
        var p = Process.Start(new ProcessStartInfo("espeak-ng", args) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true })!;
        p.StandardInput.Write(input);
        p.StandardInput.Close();
        return p;
    }
}

public class InstalledVoice
{
    internal InstalledVoice(VoiceInfo voiceInfo) => VoiceInfo = voiceInfo;
    public VoiceInfo VoiceInfo { get; }
}

public class VoiceInfo
{
    internal VoiceInfo(string name) => Name = name;
    public string Name { get; }
}

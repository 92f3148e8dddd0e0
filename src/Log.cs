namespace TalkMail;

/// <summary>
/// A small plain-text log in the settings folder, so a support person can find out what a session did after the fact.
/// </summary>
public static class Log
{
    private static readonly object Gate = new();
    /// <summary>
    /// One MiB (1024 × 1024 bytes).
    /// </summary>
    private const long MaxBytes = 1_048_576;

    public static string Dir => Path.Combine(Settings.Dir, "logs");
    public static string FilePath => Path.Combine(Dir, "talkmail.log");

    public static void Info(string message) => Write("INFO ", message);

    public static void Error(Exception ex, [System.Runtime.CompilerServices.CallerMemberName] string where = "")
    {
        Write("ERROR", $"{where}: {ex.GetType().Name}: {ex.Message}");
        // These exception types are the ones reported automatically; others, such as I/O or
        // network failures, are only written to the log.
        if (ex is NullReferenceException or IndexOutOfRangeException or ArgumentException
            or InvalidCastException or KeyNotFoundException or FormatException or InvalidOperationException or NotSupportedException)
            ErrorReports.Automatically(ex, where);
    }

    public static void Crash(Exception ex, string where)
    {
        Write("CRASH", $"{where}: {ex}");
        ErrorReports.Automatically(ex, where);
    }

    private static void Write(string level, string message)
    {
        // The lock keeps the size check, rotation and append of one thread from interleaving with
        // another's.
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                var info = new FileInfo(FilePath);
                // Size is checked before each append, so the file can run one line past the limit.
                // Only one old log is kept, and each rotation overwrites it.
                if (info.Exists && info.Length > MaxBytes) File.Move(FilePath, Path.Combine(Dir, "talkmail.old.log"), overwrite: true);
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {message}\r\n");
            }
            catch (Exception) { /* logging must never take the app down */ }
        }
    }
}

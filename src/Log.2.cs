namespace TalkMail;

/// <summary>
/// A plain text file of what went wrong, for when something has to be fixed without the person
/// who hit it being at the keyboard. One file in the settings folder, capped in size so that
/// leaving it on forever can't fill the disk.
/// </summary>
public static class Log
{
	/// <summary>A megabyte is plenty of room for every line anybody will ever be asked for.</summary>
	private const long MaxBytes = 1_048_576;
	private static readonly object Gate = new();

	/// <summary>The folder the log file is written to.</summary>
	public static string Dir => Path.Combine(Settings.Dir, "logs");

	/// <summary>The log file itself.</summary>
	public static string FilePath => Path.Combine(Dir, "talkmail.log");

	/// <summary>Records a note of what the program is doing.</summary>
	public static void Info(string message) => Write("INFO ", message);

	/// <summary>Records something that just went wrong.</summary>
	public static void Error(Exception ex, [System.Runtime.CompilerServices.CallerMemberName] string where = "") =>
		Write("ERROR", $"{where}: {ex.GetType().Name}: {ex.Message}");

	/// <summary>
	/// Records something the program is about to be unable to continue with, keeping the whole
	/// exception so a line number can be worked out from it.
	/// </summary>
	public static void Crash(Exception ex, string where) => Write("CRASH", $"{where}: {ex}");

	private static void Write(string level, string message)
	{
		// One lock serialises writes from the watcher threads and the UI, so rotation and append
		// never interleave.
		lock (Gate)
		{
			try
			{
				Directory.CreateDirectory(Dir);
				var info = new FileInfo(FilePath);
				// Rotation happens only once the file is over a megabyte, so at most one old file
				// of that size plus the current one is kept.
				if (info.Exists && info.Length > MaxBytes)
					File.Move(FilePath, Path.Combine(Dir, "talkmail.old.log"), overwrite: true);
				File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {message}\r\n");
			}
			catch (Exception)
			{
				// A log that can't be written mustn't be able to bring the log call down with it.
			}
		}
	}
}

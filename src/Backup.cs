/*
 * Backs up the settings folder and later restores it. Create copies every file the filter keeps
 * into a zip, writing it under a temporary name first and moving it into place only when it is
 * complete. PrepareRestore checks that a zip looks like a backup and unpacks it into a folder
 * beside the settings folder. FinishPendingRestore then swaps that folder in. The pending folder
 * is the only state the restore steps share, so PrepareRestore must run before
 * FinishPendingRestore.
 */
using System.IO.Compression;

namespace TalkMail;

/// <summary>Saves and restores everything TalkMail remembers as one zip.
/// Logs, sign-in token caches and temporary files stay out.</summary>
public static class Backup
{
    /// <summary>
    /// A sibling of the settings folder rather than a child, so that Create never picks it up and
    /// it can be moved into the settings folder's place.
    /// </summary>
    private static string PendingDir => Settings.BaseDir.TrimEnd('\\') + ".restore-new";

    /// <summary>
    /// Matches any path with a "logs" folder at any depth, the token cache, ".tmp" files, and
    /// anything two or more folders deep under Sounds. For example, "Sounds\a\b.wav" splits into 3
    /// parts and is skipped, while "Sounds\b.wav" is kept.
    /// </summary>
    private static bool Skip(string relative)
    {
        string[] parts = relative.Split('\\', '/');
        if (parts.Any(p => p.Equals("logs", StringComparison.OrdinalIgnoreCase))) return true;
        string name = parts[^1];
        if (name.Equals("msal-cache.bin", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) return true;
        return parts[0].Equals("Sounds", StringComparison.OrdinalIgnoreCase) && parts.Length > 2;
    }

    public static int Create(string zipPath)
    {
        string baseDir = Settings.BaseDir;
        string temp = zipPath + ".tmp";
        // A leftover from an earlier backup that failed goes first, since Create mode refuses an
        // existing file.
        File.Delete(temp);
        int count = 0;
        using (ZipArchive zip = ZipFile.Open(temp, ZipArchiveMode.Create))
        {
            foreach (string file in Directory.EnumerateFiles(baseDir, "*", SearchOption.AllDirectories))
            {
                string relative = Path.GetRelativePath(baseDir, file);
                if (Skip(relative)) continue;
                // A file that can't be read is logged and left out of the count, and the backup
                // carries on.
                try
                {
                    using FileStream source = new(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    // Entry names use forward slashes, which is the form PrepareRestore looks for
                    // with "Identities/".
                    ZipArchiveEntry entry = zip.CreateEntry(relative.Replace('\\', '/'), CompressionLevel.Optimal);
                    entry.LastWriteTime = File.GetLastWriteTime(file);
                    using Stream output = entry.Open();
                    source.CopyTo(output);
                    count++;
                }
                catch (Exception ex) { Log.Info("Backup skipped " + relative + ": " + ex.Message); }
            }
            using StreamWriter note = new(zip.CreateEntry("TalkMail backup.txt").Open());
            // The note entry is added after counting, so it is not part of the returned count.
            note.WriteLine($"TalkMail {Updater.CurrentDisplay} backup, made {DateTime.Now:F}.");
            note.WriteLine("To restore it, choose File, Restore TalkMail from a Backup in TalkMail.");
            note.WriteLine("Passwords aren't in the backup; TalkMail asks for them once after restoring on another computer.");
        }
        // The zip at zipPath is replaced only after the archive above has been disposed and fully
        // written.
        File.Move(temp, zipPath, overwrite: true);
        return count;
    }

    public static void PrepareRestore(string zipPath)
    {
        using (ZipArchive zip = ZipFile.OpenRead(zipPath))
        {
            // The file is rejected before anything is deleted if it has neither settings.json nor
            // anything under Identities.
            if (!zip.Entries.Any(e => e.FullName.Equals("settings.json", StringComparison.OrdinalIgnoreCase)
                    || e.FullName.StartsWith("Identities/", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("That file isn't a TalkMail backup.");
        }
        // A pending folder left from an earlier attempt is removed so that extraction does not
        // fail on files that already exist.
        if (Directory.Exists(PendingDir)) Directory.Delete(PendingDir, recursive: true);
        ZipFile.ExtractToDirectory(zipPath, PendingDir);
        // The note is not a settings file, and failing to delete it is harmless.
        try { File.Delete(Path.Combine(PendingDir, "TalkMail backup.txt")); } catch (Exception) { }
    }

    /// <summary>Swaps the restored copy in; the old one becomes a dated folder next to it.</summary>
    public static string FinishPendingRestore()
    {
        // Null means there was no restore waiting.
        if (!Directory.Exists(PendingDir)) return null;
        string root = Settings.BaseDir.TrimEnd('\\');
        string retired = Path.Combine(Path.GetDirectoryName(root), $"{Path.GetFileName(root)} before restore {DateTime.Now:yyyy-MM-dd HHmm}");
        // Makes up to 21 attempts, 500 ms apart. If the first move succeeded before an error, root
        // no longer exists, so a retry repeats only the second move.
        for (int tries = 0; ; tries++)
        {
            try
            {
                if (Directory.Exists(root)) Directory.Move(root, retired);
                Directory.Move(PendingDir, root);
                return retired;
            }
            catch (IOException) when (tries < 20) { Thread.Sleep(500); }
        }
    }
}

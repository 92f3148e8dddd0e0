/*
 * Keeps mail as .eml files in a folder tree under Local Folders in the settings directory, with
 * each folder's flags in a JSON index file beside its messages. Every flag change reads the
 * folder's whole index, edits one entry and writes it all back, and a message missing from the
 * index reads as Seen. Save names each file by UTC time plus a random suffix, and Move and Copy
 * carry the source flags over to the new name. Listing folders, reading and writing flags and
 * deleting a file log errors and carry on, while loading, saving, moving and folder changes let
 * exceptions reach the caller.
 */
using System.Text.Json;
using MailKit;
using MimeKit;

namespace TalkMail;

/// <summary>
/// A mail folder kept as plain .eml files under Local Folders.
/// </summary>
public static class LocalStore
{
    /// <summary>
    /// These names are used directly as directory names under Root, so two of them contain spaces.
    /// </summary>
    public const string Inbox = "Inbox", Outbox = "Outbox", Sent = "Sent Items", Deleted = "Deleted Items", Drafts = "Drafts";

    /// <summary>The mailbox a message belongs to, written on every copy we save. It's how the combined inbox tells one
    /// message's account from the next: by the time a message is read it's just an .eml file in a folder.</summary>
    public const string AccountHeader = "X-TalkMail-Account";

    /// <summary>
    /// The name doesn't end in .eml, so List and Count never take the index for a message.
    /// </summary>
    private const string FlagsFile = ".talkmail-flags.json";

    /// <summary>
    /// Folders returns the built-ins first, in this order.
    /// </summary>
    public static readonly string[] BuiltIn = [Inbox, Outbox, Sent, Deleted, Drafts];

    public static string Root => Path.Combine(Settings.Dir, "Local Folders");

    public static void EnsureBuiltIn()
    {
        // Creating a directory that already exists does nothing, so this can run on every Folders
        // call; one failure skips the rest of the loop.
        try { foreach (var f in BuiltIn) Directory.CreateDirectory(Path.Combine(Root, f)); }
        catch (Exception ex) { Log.Error(ex); }
    }

    public static string DirOf(string folder) => Path.Combine(Root, folder);

    /// <summary>
    /// Compares the whole relative path case-insensitively, so a subfolder such as "Inbox\Work" is
    /// not built-in.
    /// </summary>
    public static bool IsBuiltIn(string folder) => BuiltIn.Any(b => b.Equals(folder, StringComparison.OrdinalIgnoreCase));

    /// <summary>Every folder, including any the user made, as paths relative to Root (backslashes).</summary>
    public static List<string> Folders()
    {
        EnsureBuiltIn();
        var user = new List<string>();
        try
        {
            // AllDirectories returns nested folders too, so a subfolder comes back as
            // "Parent\Child" and is listed as a user folder even under a built-in.
            foreach (var dir in Directory.GetDirectories(Root, "*", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(Root, dir);
                if (!IsBuiltIn(rel)) user.Add(rel);
            }
        }
        catch (Exception ex) { Log.Error(ex); }
        // If enumeration threw, the user list is empty and only the built-ins come back.
        var all = new List<string>(BuiltIn);
        all.AddRange(user.OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase));
        return all;
    }

    /// <summary>
    /// For example "Work\Clients" becomes "Work / Clients".
    /// </summary>
    public static string DisplayName(string folder) => folder.Replace("\\", " / ");

    // --- flags -------------------------------------------------------------------------------------------------------
    // POP3 can't hold flags, so we keep our own index next to the messages.

    private sealed class FlagsIndex
    {
        /// <summary>
        /// Keys are bare .eml file names within the folder, not paths.
        /// </summary>
        public Dictionary<string, MessageFlags> Flags { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    private static FlagsIndex ReadFlags(string folder)
    {
        try
        {
            var path = Path.Combine(DirOf(folder), FlagsFile);
            // Deserializing the literal JSON null yields null, which is replaced by an empty
            // index.
            if (File.Exists(path)) return JsonSerializer.Deserialize<FlagsIndex>(File.ReadAllText(path)) ?? new();
        }
        catch (Exception ex) { Log.Error(ex); }
        // A missing or unreadable index gives an empty one, so every message in the folder then
        // reads as Seen.
        return new();
    }

    private static void WriteFlags(string folder, FlagsIndex index)
    {
        try
        {
            Directory.CreateDirectory(DirOf(folder));
            // Replaces the whole file with the serialized index.
            File.WriteAllText(Path.Combine(DirOf(folder), FlagsFile), JsonSerializer.Serialize(index));
        }
        catch (Exception ex) { Log.Error(ex); }
    }

    /// <summary>A stored .eml file and its flags.</summary>
    public record Item(string File, MessageFlags Flags);

    public static List<Item> List(string folder)
    {
        var flags = ReadFlags(folder);
        try
        {
            // Only .eml files directly in the folder are listed, and any without an index entry
            // default to Seen.
            return Directory.GetFiles(DirOf(folder), "*.eml").Select(f => new Item(Path.GetFileName(f),
                flags.Flags.GetValueOrDefault(Path.GetFileName(f), MessageFlags.Seen))).ToList();
        }
        catch (DirectoryNotFoundException) { return new(); }
    }

    /// <summary>
    /// Throws if the file is missing; the returned MimeMessage is disposable and belongs to the
    /// caller.
    /// </summary>
    public static MimeMessage Load(string folder, string file) => MimeMessage.Load(Path.Combine(DirOf(folder), file));

    public static long SizeOf(string folder, string file)
    {
        // Any failure, such as a missing file, reports a size of 0.
        try { return new FileInfo(Path.Combine(DirOf(folder), file)).Length; }
        catch (Exception) { return 0; }
    }

    /// <summary>Stores a message and returns its file name.</summary>
    public static string Save(string folder, MimeMessage message, MessageFlags flags)
    {
        Directory.CreateDirectory(DirOf(folder));
        // The time prefix sorts files in save order, and the 8 hex characters keep two saves in
        // the same millisecond apart.
        var file = $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid().ToString("N")[..8]}.eml"; // sortable, collision-resistant
        message.WriteTo(Path.Combine(DirOf(folder), file));
        // The flags entry is added only after the file is written, so a failed write leaves no
        // index entry.
        SetFlags(folder, file, flags);
        return file;
    }

    public static void SetFlags(string folder, string file, MessageFlags flags)
    {
        var index = ReadFlags(folder);
        index.Flags[file] = flags;
        WriteFlags(folder, index);
    }

    public static void Delete(string folder, string file)
    {
        try { File.Delete(Path.Combine(DirOf(folder), file)); }
        catch (Exception ex) { Log.Error(ex); }
        var index = ReadFlags(folder);
        // The index is rewritten only when it actually held an entry for this file.
        if (index.Flags.Remove(file)) WriteFlags(folder, index);
    }

    public static string Move(string from, string file, string to)
    {
        // Flags are read before moving because the source entry is removed afterwards.
        var flags = ReadFlags(from).Flags.GetValueOrDefault(file, MessageFlags.Seen);
        Directory.CreateDirectory(DirOf(to));
        var dest = file;
        // On a name clash 4 random hex characters are added, so "abc.eml" becomes "abc-xxxx.eml".
        if (File.Exists(Path.Combine(DirOf(to), dest)))
            dest = Path.GetFileNameWithoutExtension(file) + "-" + Guid.NewGuid().ToString("N")[..4] + ".eml";
        File.Move(Path.Combine(DirOf(from), file), Path.Combine(DirOf(to), dest));
        // The source index is read again and only the moved file's entry is dropped from it.
        var index = ReadFlags(from);
        if (index.Flags.Remove(file)) WriteFlags(from, index);
        // The flags are stored under the destination name, which may differ from the source name.
        SetFlags(to, dest, flags);
        return dest;
    }

    public static string Copy(string from, string file, string to)
    {
        var flags = ReadFlags(from).Flags.GetValueOrDefault(file, MessageFlags.Seen);
        // Save gives the copy a new time-based name, and the original file and its flags stay as
        // they were.
        using var msg = Load(from, file);
        return Save(to, msg, flags);
    }

    public static void CreateFolder(string folder) => Directory.CreateDirectory(DirOf(folder));

    public static void RenameFolder(string folder, string newName)
    {
        var parent = Path.GetDirectoryName(folder) ?? "";
        // The folder stays under the same parent, so renaming "Work\Old" to "New" gives
        // "Work\New"; its flags index moves with the directory.
        Directory.Move(DirOf(folder), Path.Combine(Root, parent, newName));
    }

    /// <summary>
    /// Recursive delete removes subfolders and the flags index along with the messages.
    /// </summary>
    public static void DeleteFolder(string folder) => Directory.Delete(DirOf(folder), recursive: true);

    public static int Count(string folder)
    {
        // Counts .eml files without reading flags, and returns 0 if the folder is missing.
        try { return Directory.GetFiles(DirOf(folder), "*.eml").Length; }
        catch (Exception) { return 0; }
    }

    /// <summary>
    /// Messages that have no index entry count as read.
    /// </summary>
    public static int Unread(string folder) => List(folder).Count(i => !i.Flags.HasFlag(MessageFlags.Seen));
}

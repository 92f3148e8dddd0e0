namespace TalkMail;

/// <summary>Identities — separate profiles on this computer ("File", then "Switch Identity"). The Main Identity has the empty name; the others live in folders of their own under "Identities". identity.txt says which one is in use, identity-ask.txt whether to choose one at start.</summary>
public static class Identities
{
    public const string Main = "";     // the Main Identity's name is the empty one

    /// <summary>
    /// Everything lives under Settings.BaseDir. Each identity other than Main is a subfolder of
    /// Root named after it.
    /// </summary>
    private static string CurrentFile => Path.Combine(Settings.BaseDir, "identity.txt");
    private static string AskFile => Path.Combine(Settings.BaseDir, "identity-ask.txt");
    private static string Root => Path.Combine(Settings.BaseDir, "Identities");

    public static string Display(string id) => id.Length == 0 ? "Main Identity" : id;

    /// <summary>All of the identities: the Main Identity first, then the others by name.</summary>
    public static List<string> All()
    {
        // Main is always first, even when Root is missing or the listing fails, so list index 0 is
        // always Main.
        var names = new List<string> { Main };
        try
        {
            if (Directory.Exists(Root))
            {
                // OfType drops any null names. Sorting ignores case.
                names.AddRange(
                    Directory.GetDirectories(Root).Select(Path.GetFileName)
                        .OfType<string>()
                        .OrderBy(s => s, StringComparer.CurrentCultureIgnoreCase));
            }
        }
        catch (Exception e) { Log.Error(e, "All"); }
        return names;
    }

    /// <summary>The one being used ("" = the Main Identity). A name that doesn't match anything (its folder has gone) falls back to the Main Identity.</summary>
    public static string Current()
    {
        try
        {
            if (File.Exists(CurrentFile))
            {
                var s = File.ReadAllText(CurrentFile).Trim();
                // Empty text means Main. A name whose folder is gone, a missing file or a read
                // error all give Main.
                if (s.Length == 0 || Directory.Exists(Path.Combine(Root, s)))
                {
                    return s;
                }
            }
        }
        catch { }
        return Main;
    }

    /// <summary>Which one the next start uses (the running copy stays where it is till then).</summary>
    public static void SetCurrent(string id)
    {
        try
        {
            // BaseDir is created first, so the first write on a new install succeeds.
            Directory.CreateDirectory(Settings.BaseDir);
            File.WriteAllText(CurrentFile, id);
        }
        catch (Exception e) { Log.Error(e, "SetCurrent"); }
    }

    /// <summary>
    /// Making one that already exists does nothing.
    /// </summary>
    public static void Create(string id) => Directory.CreateDirectory(Path.Combine(Root, id));

    public static void Remove(string id)
    {
        // Main has no folder of its own. Deleting Path.Combine(Root, "") would remove Root and
        // every identity in it.
        if (id.Length == 0)
        {
            return;
        }
        // Unlike SetCurrent, this lets exceptions through to the caller, which shows them.
        // Current() is read before the folder goes, as it gives Main once the folder is gone.
        bool current = Current() == id;
        Directory.Delete(Path.Combine(Root, id), recursive: true);
        if (current)
        {
            SetCurrent(Main);
        }
    }

    public static void Rename(string id, string newName)
    {
        // Throws if the old folder is missing or the new name is already taken. The caller catches
        // it.
        bool current = Current() == id;
        Directory.Move(Path.Combine(Root, id), Path.Combine(Root, newName));
        if (current)
        {
            SetCurrent(newName);
        }
    }

    /// <summary>Whether to ask which identity to use at start (there's a file for yes, and none for no).</summary>
    public static bool AskAtStart
    {
        // Only the file's existence counts; its contents are never read.
        get => File.Exists(AskFile);
        set
        {
            try
            {
                if (value)
                {
                    File.WriteAllText(AskFile, "ask");
                }
                else if (File.Exists(AskFile))
                {
                    File.Delete(AskFile);
                }
            }
            catch (Exception e) { Log.Error(e, "AskAtStart"); }
        }
    }
}

/// <summary>"Manage Identities" from the File menu: the Main Identity plus the others, and buttons to make a new one, remove one (with a yes-or-no), rename one.</summary>
public class IdentitiesDialog : FieldDialog
{
    private readonly ListBox _list;
    /// <summary>
    /// Reads All() again each time. This relies on the list rows being in All()'s order, as Fill
    /// adds them.
    /// </summary>
    private string? Selected => _list.SelectedIndex >= 0 ? Identities.All()[_list.SelectedIndex] : null;

    /// <summary>The identity chosen to switch to.</summary>
    public string? SwitchTo { get; private set; }

    public IdentitiesDialog(bool choosing) : base(choosing ? "Choose Identity" : "Manage Identities")
    {
        _list = AddField("&Identities:", new ListBox { Height = 220, Width = 400 });
        /*
         *  "New" asks for a name before it makes anything, so a cancelled dialog doesn't leave an empty one behind.
         */
        AddRow(new Button { Text = "&New..." })
            .Click += (_, _) =>
            {
                var name = InputDialog.Ask(this, "New Identity", "Type your &name:", "");
                if (string.IsNullOrWhiteSpace(name))
                {
                    return;
                }
                // Characters not allowed in file names are dropped, so "a/b" becomes "ab".
                name = string.Concat(name.Trim().Split(Path.GetInvalidFileNameChars()));
                // Duplicates are checked ignoring case, so "Work" and "work" can't both exist.
                if (name.Length == 0 || Identities.All().Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    return;
                }
                Identities.Create(name);
                Fill(name);
            };
        AddRow(new Button { Text = "&Rename..." })
            .Click += (_, _) =>
            {
                var from = Selected;
                // Null is no selection; "" is Main.
                if (from == null || from.Length == 0)
                {
                    MessageBox.Show(this, "The Main Identity can't be renamed.", Text);
                    return;
                }
                var to = InputDialog.Ask(this, "Rename Identity", "New &name:", from);
                if (string.IsNullOrWhiteSpace(to) || to.Trim() == from)
                {
                    return;
                }
                try
                {
                    to = string.Concat(to.Trim().Split(Path.GetInvalidFileNameChars()));
                    Identities.Rename(from, to);
                    Fill(to);
                }
                catch (Exception e)
                {
                    MessageBox.Show(this, "Couldn't rename it: " + e.Message, Text);
                }
            };
        AddRow(new Button { Text = "Re&move" })
            .Click += (_, _) =>
            {
                var id = Selected;
                if (id == null || id.Length == 0)
                {
                    MessageBox.Show(this, "The Main Identity can't be removed.", Text);
                    return;
                }
                // Settings.Identity is the identity this copy is running as.
                if (id == Settings.Identity)
                {
                    MessageBox.Show(this, "You can't remove the identity you're using. Switch to another one first.", Text);
                    return;
                }
                // The default button is No.
                if (MessageBox.Show(this,
                        $"Are you sure you want to remove {id}? Its accounts, Local Folders, contacts and settings on this computer are deleted.",
                        Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    return;
                }
                try
                {
                    Identities.Remove(id);
                    Fill(Settings.Identity);
                }
                catch (Exception e)
                {
                    MessageBox.Show(this, "Couldn't remove it: " + e.Message, Text);
                }
            };
        AddRow(new Button { Text = choosing ? "&Use" : "&Switch" })
            .Click += (_, _) =>
            {
                // Closes with OK. SwitchTo is "" when Main is chosen.
                SwitchTo = Selected;
                DialogResult = DialogResult.OK;
            };
        AddButtons("Close", cancel: choosing);
        // A double-click only records the choice and doesn't close the dialog.
        _list.DoubleClick += (_, _) =>
        {
            if (choosing)
            {
                SwitchTo = Selected;
            }
        };
        Fill(Identities.Current());
    }

    private void Fill(string select)
    {
        var all = Identities.All();
        _list.Items.Clear();
        foreach (var id in all)
        {
            // "(in use)" marks the running identity, which can differ from Current() after
            // SetCurrent.
            _list.Items.Add(Identities.Display(id) + (id == Settings.Identity ? " (in use)" : ""));
        }
        // A name that isn't found gives -1 and selects row 0, Main.
        _list.SelectedIndex = Math.Max(0, all.IndexOf(select));
        _list.Focus();
    }
}

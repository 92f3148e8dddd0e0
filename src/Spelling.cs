using System.Text.RegularExpressions;
using System.Windows.Forms;
using WeCantSpell.Hunspell;

namespace TalkMail;

/// <summary>
/// Checks a message's spelling with a Hunspell dictionary (en_US.dic and .aff), beside the
/// program or in /usr/share/hunspell.
/// </summary>
public static class Spelling
{
    static WordList? _words;
    static readonly HashSet<string> IgnoredAll = new();     // Ignore All, until TalkMail closes

    static string? Dictionary =>
        new[] { AppContext.BaseDirectory, "/usr/share/hunspell" }.Select(d => Path.Combine(d, "en_US.dic")).FirstOrDefault(File.Exists);

    public static bool Available => Dictionary != null;

    /// <summary>The words of text that are not in the dictionary, first to last, less those the Spelling options leave alone.</summary>
    internal static IEnumerable<Match> Misspelt(string text, Settings settings)
    {
        _words ??= WordList.CreateFromFiles(Dictionary!);
        // The original of a reply or forward comes after this line (MessageText.Quote and ForwardHeader).
        int end = text.IndexOf("----- Original Message -----", StringComparison.Ordinal);
        if (!settings.SpellIgnoreQuoted || end < 0) end = text.Length;
        foreach (Match w in Regex.Matches(text.Substring(0, end), @"[\p{L}\p{N}]+('[\p{L}\p{N}]+)*"))
        {
            if (settings.SpellIgnoreUppercase && w.Value == w.Value.ToUpperInvariant()) continue;
            if (settings.SpellIgnoreNumbers && w.Value.Any(char.IsDigit)) continue;
            if (!IgnoredAll.Contains(w.Value) && !_words.Check(w.Value)) yield return w;
        }
    }

    /// <summary>
    /// Walks box's misspelt words, each selected in the box and shown with suggestions to change it
    /// to. False when the user cancels. Before sending (beforeSend) a message with nothing wrong
    /// passes silently; from F7 the end of the check is told.
    /// </summary>
    public static bool CheckBox(Form form, TextBox box, Settings settings, bool beforeSend)
    {
        if (!Available)
        {
            if (!beforeSend) MessageBox.Show(form, "There's no spelling dictionary on this computer.", "Spelling");
            return true;
        }
        int shift = 0;      // how far the changes so far have moved the words after them
        foreach (Match w in Misspelt(box.Text, settings))
        {
            box.Select(w.Index + shift, w.Length);
            box.ScrollToCaret();
            using var dialog = new SpellingDialog(w.Value, _words!.Suggest(w.Value));
            switch (dialog.ShowDialog(form))
            {
                case DialogResult.OK:
                    box.SelectedText = dialog.Word;
                    shift += dialog.Word.Length - w.Length;
                    break;
                case DialogResult.Ignore:
                    if (dialog.All) IgnoredAll.Add(w.Value);
                    break;
                default:
                    return false;
            }
        }
        if (!beforeSend) MessageBox.Show(form, "The spelling check is complete.", "Spelling");
        return true;
    }
}

/// <summary>One word not in the dictionary: Change (to a suggestion or what is typed), Ignore, Ignore All, or Cancel.</summary>
sealed class SpellingDialog : FieldDialog
{
    readonly TextBox _to = new();
    public string Word => _to.Text;
    public bool All { get; private set; }

    public SpellingDialog(string word, IEnumerable<string> suggestions) : base("Spelling")
    {
        AddField("Not in dictionary:", new TextBox { Text = word, ReadOnly = true });
        AddField("Change &to:", _to).Text = word;
        var list = AddField("&Suggestions:", new ListBox { Height = 120 });
        list.SelectedIndexChanged += (_, _) => _to.Text = list.Text;
        list.Items.AddRange(suggestions.ToArray<object>());
        if (list.Items.Count > 0) list.SelectedIndex = 0;
        AddRow(new Button { Text = "&Ignore", DialogResult = DialogResult.Ignore });
        AddRow(new Button { Text = "I&gnore All", DialogResult = DialogResult.Ignore }).Click += (_, _) => All = true;
        AddButtons("&Change");
    }
}

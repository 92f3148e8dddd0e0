using MailKit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TalkMail;

/// <summary>
/// A user can build a rule or a block that does something awful, such as deleting every message that
/// arrives. This looks for exactly that, and names what is wrong.
/// </summary>
public static class RuleDoctor
{
    // Words that come up in almost every address. A rule or a blocked sender built around one of these hits
    // everything, the same as leaving its box empty.
    private static readonly string[] CommonWords = { "re", "fw", "fwd", "the", "and", "you", "for", "com", "net", "org",
                                                     "mail", "email", "www", "http", "https" };
    /// <summary>
    /// Shared mail domains. Blocking or matching one of these takes every sender at that provider,
    /// not one person.
    /// </summary>
    private static readonly string[] Providers = { "gmail.com", "googlemail.com", "yahoo.com", "ymail.com", "hotmail.com",
        "outlook.com", "live.com", "msn.com", "icloud.com", "me.com", "mac.com", "aol.com", "comcast.net", "att.net",
        "sbcglobal.net", "verizon.net", "protonmail.com", "proton.me", "gmx.com", "gmx.net", "mail.com", "zoho.com",
        "groups.io" };

    /// <summary>
    /// Splits the same way as MailRule does, so each word judged here is one the rule really
    /// matches on.
    /// </summary>
    private static IEnumerable<string> Words(string s) =>
        s.Split(new[] { ';', ',' }).Select(w => w.Trim()).Where(w => w.Length > 0);

    /// <summary>Why a word in this field would match nearly everything, or null if it is fine.</summary>
    private static string? Broad(string where, string word, Settings s)
    {
        string w = word.Trim().Trim('<', '>', '"').ToLowerInvariant();
        // Rules match by substring, so a word such as "a" or "..." turns up in nearly every field.
        if (w.Length < 3 || w.All(c => !char.IsLetterOrDigit(c))) return where + " contains \"" + word + "\", which is in almost every message";
        // A leading "@" or "." is dropped first, so "@com" and ".net" count as common words.
        if (CommonWords.Contains(w.TrimStart('@', '.'))) return where + " contains \"" + word + "\", which is in almost every message";
        var mine = s.Accounts.Select(a => a.Email.ToLowerInvariant()).Where(e => e.Contains('@')).ToList();
        var domains = mine.Select(e => e[(e.IndexOf('@') + 1)..]).Distinct().ToList();
        var names = mine.Select(e => e[..e.IndexOf('@')]).Where(n => n.Length > 0).Distinct().ToList();
        // Only To and CC carry the user's own address. Containment is tested both ways, and a bare
        // domain or the part before "@" counts too.
        if (where is "To" or "CC" && (mine.Any(e => e.Contains(w) || w.Contains(e)) || domains.Contains(w.TrimStart('@')) || names.Contains(w)))
            return where + " contains \"" + word + "\", your own address, which is on almost all of your mail";
        if (Providers.Contains(w.TrimStart('@')) || w.StartsWith('@') && Providers.Contains(w[1..]))
            return $"{where} contains \"{word}\", which catches everyone who uses {w.TrimStart('@')}";
        return null;
    }

    /// <summary>The problems in the saved rules and blocked senders, as text with the action that fixes it.</summary>
    public static List<Problem> Find(Settings s, Func<string, string> folderName)
    {
        var problems = new List<Problem>();
        foreach (var r in s.Rules.Where(r => r.Enabled))
        {
            if (r.MoveTo.Length == 0 && !r.Delete && !r.DeleteFromServer) continue;
            // Delete is named first, so a rule that both deletes and moves is described as
            // deleting.
            string does = r.Delete ? "deletes nearly all new mail" : r.MoveTo.Length > 0 ? "moves nearly all new mail to " + folderName(r.MoveTo) : "deletes nearly all new mail from the server";
            // A rule for all messages with no conditions, and one with no conditions at all, both take every message.
            string? why = null;
            if (r.AllMessages && !r.HasConditions) why = "it's set to For all messages";
            else if (r.Query() == null)
            {
                var acct = s.Accounts.FirstOrDefault(a => a.Id == r.AccountId);
                why = acct != null ? "its only condition is the account " + acct.Name + ", so it takes all of that account's mail" : "it has no conditions";
            }
            var parts = new List<string>();
            void Any(string where, string text) {
                var words = Words(text).ToList();
                // Each field with words adds one entry: the first broad reason among its words, or
                // null when all its words are narrow.
                if (words.Count > 0) parts.Add(words.Select(w => Broad(where, w, s)).FirstOrDefault(x => x != null)!);
            }
            Any("From", r.FromContains); Any("To", r.ToContains); Any("CC", r.CcContains);
            Any("Subject", r.SubjectContains); Any("Message body", r.BodyContains);
            // Size, attachment and priority add a null entry, so a match-all rule that also has
            // them is never flagged for broad words alone.
            if (r.LargerThanKB > 0 || r.HasAttachment || r.HighPriority) parts.Add(null!);
            var broad = parts.Where(p => p != null).ToList();
            // Match-any needs one broad field; match-all needs every field broad. From "re" with
            // Subject "invoice" gives one broad entry of two, so it is flagged only under
            // match-any.
            if (broad.Count > 0 && (r.MatchAny || broad.Count == parts.Count)) why = string.Join("; ", broad);
            if (why == null) continue;
            // The key holds the rule's description, so an edited rule gives a different key.
            problems.Add(new Problem("rule|" + r.Describe(folderName),
                $"The rule \"{r.Name}\" {does}, because {why}. Fix: turn this rule off (it's kept, so you can correct it in Tools, Message Rules).",
                () => { r.Enabled = false; return Task.CompletedTask; }));
        }
        foreach (var raw in s.BlockedSenders.ToList())
        {
            // A leading "@" is dropped so "@example.org" and "example.org" are checked as the same
            // domain.
            string e = raw.Trim().ToLowerInvariant(), domain = e.TrimStart('@');
            string? why = null;
            if (e.Length < 3 || !e.Any(char.IsLetterOrDigit)) why = "it's empty or too short";
            else if (!e.Contains('@') || e.StartsWith('@'))
            {
                // Entries with no "@", or starting with one, are domains. A full address is only
                // checked against the user's own accounts.
                if (Providers.Contains(domain)) why = "it blocks everyone who uses " + domain;
                else if (s.Accounts.Any(a => a.Email.EndsWith("@" + domain, StringComparison.OrdinalIgnoreCase))) why = "it's your own domain";
                else if (!domain.Contains('.')) why = "it blocks every address ending in ." + domain;
            }
            else if (s.Accounts.Any(a => a.Email.Equals(e, StringComparison.OrdinalIgnoreCase))) why = "it's your own address";
            if (why == null) continue;
            // Removal matches this exact text, so every copy of it goes, but entries that differ
            // in case or spacing stay.
            problems.Add(new Problem("blocked|" + raw,
                $"\"{raw}\" in the Blocked Senders list sends mail to Deleted Items, and {why}. Fix: take it off the list.",
                () => { s.BlockedSenders.RemoveAll(b => b == raw); return Task.CompletedTask; }));
        }
        return problems;
    }

    /// <summary>The whole messages, by UID, of those the envelope alone can't judge against some rule that's on.</summary>
    public static async Task<Dictionary<UniqueId, MimeKit.MimeMessage>> WholeMessagesAsync(IMailFolder folder, IEnumerable<IMessageSummary> sums, Account account, Settings s)
    {
        var whole = new Dictionary<UniqueId, MimeKit.MimeMessage>();
        foreach (var m in sums.Where(m => s.Rules.Any(r => r.Enabled && r.MatchesEnvelope(m.Envelope, m.Size, account.Id) == null)))
            whole[m.UniqueId] = await folder.GetMessageAsync(m.UniqueId);
        return whole;
    }

    /// <summary>
    /// Whether the rules that are on, run in order as on arrival, would leave the message in the folder by one of
    /// its own rules: why names that rule, destinations lists where the rules matched copy and move it, in order.
    /// A move, a delete or Stop processing ends the run.
    /// </summary>
    public static bool OwnRuleWouldFile(List<MailRule> own, Account account, IMessageSummary m, Dictionary<UniqueId, MimeKit.MimeMessage> source,
        Settings s, out string why, out List<string> destinations)
    {
        why = "";
        destinations = new List<string>();
        foreach (var r in s.Rules.Where(r => r.Enabled))
        {
            if (!(r.MatchesEnvelope(m.Envelope, m.Size, account.Id) ?? (source.TryGetValue(m.UniqueId, out var whole) && r.Matches(whole, account.Id, m.Size ?? 0)))) continue;
            if (r.CopyTo.Length > 0) destinations.Add(r.CopyTo);
            if (r.MoveTo.Length > 0) destinations.Add(r.MoveTo);
            if (r.MoveTo.Length > 0 || r.Delete || r.StopProcessing) { if (own.Contains(r) && !r.Delete) why = "\"" + r.Name + "\""; break; }
        }
        return why.Length > 0;
    }

    /// <summary>The sender of a message, and where it is, for the log.</summary>
    public static string SenderLine(int index, IMailFolder folder, IMessageSummary m) =>
        $"{m.Envelope?.From} (message {index + 1} in {folder.FullName})";

    /// <summary>One problem: the key to remember that the user set it aside, the sentence to show, and how to fix it.</summary>
    public sealed record Problem(string Key, string Text, Func<Task> Fix);
}

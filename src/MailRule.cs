using System;
using System.Collections.Generic;
using System.Linq;
using MailKit;
using MailKit.Search;
using MimeKit;

namespace TalkMail;

/// <summary>
/// A message rule: when a new message matches conditions the person chose, do something with it such as
/// move it to a folder, copy it, mark it read, flag it, forward it or delete it. Simpler than a mail
/// client's rules language; each rule is just a name, the words to match and what to do.
/// </summary>
public class MailRule
{
    public string Name { get; set; } = "New Mail Rule";
    public bool Enabled { get; set; } = true;

    /// <summary>When on (and no conditions are given) the rule applies to every message.</summary>
    public bool AllMessages { get; set; }
    // Conditions. A message matches when every condition that is given matches.
    public string FromContains { get; set; } = "";
    public string ToContains { get; set; } = "";
    public string CcContains { get; set; } = "";
    public string SubjectContains { get; set; } = "";
    public string BodyContains { get; set; } = "";
    /// <summary>Which account the rule applies to, or blank for every account.</summary>
    public string AccountId { get; set; } = "";

    /// <summary>When on, a message matches when any one of the conditions matches, instead of all of them.</summary>
    public bool MatchAny { get; set; }
    /// <summary>Matches messages larger than this many KB; 0 for no size condition.</summary>
    public int LargerThanKB { get; set; }
    public bool HasAttachment { get; set; }
    public bool HighPriority { get; set; }


    // Actions.
    public string MoveTo { get; set; } = "";
    public string CopyTo { get; set; } = "";
    public bool Delete { get; set; }
    public string ForwardTo { get; set; } = "";
    public bool MarkRead { get; set; }
    public bool Flag { get; set; }
    public bool Watch { get; set; }
    public bool Ignore { get; set; }

    public bool StopProcessing { get; set; }
    /// <summary>Deletes the message from the server.</summary>
    public bool DeleteFromServer { get; set; }

    /// <summary>
    /// Same splitting as the doctor's. Empty entries and spaces are dropped, so "a;;b" gives two
    /// words.
    /// </summary>
    static IEnumerable<string> Words(string s) =>
        s.Split([';', ',']).Select(w => w.Trim()).Where(w => w.Length > 0);

    // Every condition the person gave, as a search, ready for the server to run.
    List<SearchQuery> Parts()
    {
        var parts = new List<SearchQuery>();
        // Words within one field are ORed, so From "a; b" matches either word.
        void Any(string text, Func<string, SearchQuery> make) {
            var words = Words(text).ToList();
            if (words.Count == 0) return;
            parts.Add(words.Select(make).Aggregate((a, b) => a.Or(b)));
        }
        Any(FromContains, SearchQuery.FromContains);
        Any(ToContains, SearchQuery.ToContains);
        Any(CcContains, SearchQuery.CcContains);
        Any(SubjectContains, SearchQuery.SubjectContains);
        Any(BodyContains, SearchQuery.BodyContains);
        // Sizes are in bytes: 100 KB becomes 102,400.
        if (LargerThanKB > 0) parts.Add(SearchQuery.LargerThan(LargerThanKB * 1024));
        // Attachments and high priority are searched for by their headers.
        if (HasAttachment) parts.Add(SearchQuery.HeaderContains("Content-Type", "multipart/mixed"));
        if (HighPriority) parts.Add(SearchQuery.HeaderContains("X-Priority", "1").Or(SearchQuery.HeaderContains("Importance", "high")));
        return parts;
    }

    /// <summary>
    /// Rebuilds the whole list of searches on each call.
    /// </summary>
    public bool HasConditions => Parts().Count > 0;

    /// <summary>
    /// The rule as a search. Null when the rule has no conditions and is not for all messages.
    /// </summary>
    public SearchQuery? Query()
    {
        var parts = Parts();
        // Null lets callers tell a rule that searches for nothing apart from one that takes
        // everything.
        if (parts.Count == 0) return AllMessages ? SearchQuery.All : null;
        // Fields join with OR under MatchAny, otherwise with AND.
        return parts.Aggregate((a, b) => MatchAny ? a.Or(b) : a.And(b));
    }

    /// <summary>Whether a message meets the rule's conditions.</summary>
    public bool Matches(MimeMessage m, string accountId, long size)
    {
        bool Has(string text, string inWhat) =>
            Words(text).Any(w => inWhat.Contains(w, StringComparison.CurrentCultureIgnoreCase));
        // The account is checked first, so an all-messages rule still keeps to its account.
        if (AccountId.Length > 0 && AccountId != accountId) return false;
        if (AllMessages && !HasConditions) return true;
        var checks = new List<bool>();
        if (Words(FromContains).Any()) checks.Add(Has(FromContains, m.From.ToString()));
        if (Words(ToContains).Any()) checks.Add(Has(ToContains, m.To.ToString()));
        if (Words(CcContains).Any()) checks.Add(Has(CcContains, m.Cc.ToString()));
        if (Words(SubjectContains).Any()) checks.Add(Has(SubjectContains, m.Subject ?? ""));
        if (Words(BodyContains).Any()) checks.Add(Has(BodyContains, MessageText.Body(m)));
        // The long multiply keeps large KB values from overflowing int; 5000 KB is 5,120,000
        // bytes.
        if (LargerThanKB > 0) checks.Add(size > LargerThanKB * 1024L);
        if (HasAttachment) checks.Add(MessageText.AttachmentsOf(m).Any());
        // XMessagePriority values rise from Highest to Lowest, so "<= High" takes Highest and
        // High.
        if (HighPriority) checks.Add(m.Priority == MessagePriority.Urgent || m.Importance == MessageImportance.High || m.XPriority <= XMessagePriority.High);
        // With no condition given, the rule never matches here, so an empty rule takes no action.
        if (checks.Count == 0) return false;
        return MatchAny ? checks.Any(t => t) : checks.All(t => t);
    }

    /// <summary>
    /// Whether the message meets the rule, judged from its envelope alone so nothing need be downloaded:
    /// true or false when the question can be answered, or null when part of the rule is about the body
    /// or an attachment and the message has to be fetched after all.
    /// </summary>
    public bool? MatchesEnvelope(MailKit.Envelope? e, ulong? size, string accountId)
    {
        bool Has(string text, string inWhat) =>
            Words(text).Any(w => inWhat.Contains(w, StringComparison.CurrentCultureIgnoreCase));
        // Search both the name and the address of each mailbox.
        string Both(InternetAddressList list) =>
            string.Join(" ", list.Mailboxes.Select(m => m.Name + " <" + m.Address + ">"));
        if (AccountId.Length > 0 && AccountId != accountId) return false;
        if (AllMessages && !HasConditions) return true;
        // Body, attachment and priority can't be judged from an envelope. Null tells the caller to
        // fetch the message.
        if (e == null || Words(BodyContains).Any() || HasAttachment || HighPriority) return null;
        var checks = new List<bool>();
        // Both From and Sender are searched, so mail sent on someone's behalf matches on either.
        if (Words(FromContains).Any()) checks.Add(Has(FromContains, Both(e.From) + " " + Both(e.Sender)));
        if (Words(ToContains).Any()) checks.Add(Has(ToContains, Both(e.To)));
        if (Words(CcContains).Any()) checks.Add(Has(CcContains, Both(e.Cc)));
        if (Words(SubjectContains).Any()) checks.Add(Has(SubjectContains, e.Subject ?? ""));
        if (LargerThanKB > 0)
        {
            if (size == null) return null; // the server did not say how large it is
            // The cast comes before the multiply, so the product is computed in ulong.
            checks.Add(size > (ulong)LargerThanKB * 1024);
        }
        // With no field to test, only a rule tied to an account matches, and the account was
        // already checked above.
        if (checks.Count == 0) return AccountId.Length > 0;
        return MatchAny ? checks.Any(t => t) : checks.All(t => t);
    }

    /// <summary>A one-line description of the rule.</summary>
    public string Describe(Func<string, string> folderName)
    {
        var when = new List<string>();
        if (AllMessages && !HasConditions) when.Add("all messages");
        if (FromContains.Length > 0) when.Add("From contains " + FromContains);
        if (ToContains.Length > 0) when.Add("To contains " + ToContains);
        if (CcContains.Length > 0) when.Add("Cc contains " + CcContains);
        if (SubjectContains.Length > 0) when.Add("Subject contains " + SubjectContains);
        if (BodyContains.Length > 0) when.Add("message contains " + BodyContains);
        if (LargerThanKB > 0) when.Add($"larger than {LargerThanKB} KB");
        if (HasAttachment) when.Add("has an attachment");
        if (HighPriority) when.Add("high priority");
        var then = new List<string>();
        if (MoveTo.Length > 0) then.Add("move to " + folderName(MoveTo));
        if (CopyTo.Length > 0) then.Add("copy to " + folderName(CopyTo));
        if (Delete) then.Add("delete it");
        if (ForwardTo.Length > 0) then.Add("forward to " + ForwardTo);
        if (MarkRead) then.Add("mark as read");
        if (Flag) then.Add("flag it");
        if (Watch) then.Add("watch the conversation");
        if (Ignore) then.Add("ignore the conversation");
        if (DeleteFromServer) then.Add("delete it from the server");
        if (StopProcessing) then.Add("stop processing more rules");
        // Conditions join with "or" under MatchAny and "and" otherwise, the same way the rule
        // matches.
        return $"{Name}{(Enabled ? "" : " (off)")}: when {(when.Count == 0 ? "nothing chosen" : string.Join(MatchAny ? " or " : " and ", when))}, {(then.Count == 0 ? "do nothing" : string.Join(", ", then))}.";
    }

    /// <summary>A copy of the rule, so one dialog's editing can wait until its OK button.</summary>
    public MailRule Clone() => (MailRule)MemberwiseClone();
}

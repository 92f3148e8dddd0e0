/*
 * Runs mail rules over the messages of one IMAP folder, using the remaining and stopped UID sets
 * that the caller also holds. If blocked is set, mail from blocked senders goes first. Then each
 * rule is searched on the server, checked against the envelope, and its flag, watch/ignore, copy,
 * delete and move actions run in that order. Actions that reach another account are only collected
 * into later, with the downloaded messages. DeleteCopiedAsync and the small lookup helpers below
 * support the same rule run.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MimeKit;

namespace TalkMail
{
    public partial class MainForm : Form
    {
        // runs the rules over the messages still waiting in the folder; what has to go to another account is set aside in later
        private async Task ApplyRulesInFolderAsync(ImapClient imap, IMailFolder? source, bool blocked, List<MailRule> rules, MailConnection conn,
            ICollection<UniqueId> remaining, HashSet<UniqueId> stopped, HashSet<string> watch, HashSet<string> ignore,
            List<(MailRule, List<(UniqueId, MimeMessage)>)> later)
        {
            // a null source means the inbox; the folder has to be open before any search, fetch or
            // flag call below
            var folder = source ?? imap.Inbox;
            await OpenFolder(folder, default);

            async Task<IMailFolder?> FindTrashAsync()
            {
                // looked up again on every delete, by special-use first and then by these common
                // names
                return await MailConnection.FindSpecialFolderAsync(imap, SpecialFolder.Trash,
                    new[] { "Trash", "Deleted Items", "Deleted Messages", "INBOX.Trash", "[Gmail]/Trash" }, CancellationToken.None);
            }

            async Task DeleteAsync(IList<UniqueId> list)
            {
                var trash = await FindTrashAsync();
                // with no trash, or when this folder is the trash, moving makes no sense, so the
                // messages are flagged and expunged, which removes them for good
                if (trash != null && trash.FullName != folder.FullName)
                {
                    await folder.MoveToAsync(list, trash, default);
                }
                else
                {
                    await folder.AddFlagsAsync(list, MessageFlags.Deleted, true);
                    await folder.ExpungeAsync(list);
                }
                // remaining is shared with the caller, so deleted UIDs must leave it or later
                // rules would search for messages that are gone
                foreach (var u in list)
                    remaining.Remove(u);
            }

            if (blocked && _settings.BlockedSenders.Count > 0 && remaining.Count > 0)
            {
                // summaries without an envelope are never treated as blocked and stay
                var summaries = await folder.FetchAsync(remaining.ToList(), MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope);
                var blockedIds = summaries
                    .Where(s => s.Envelope != null && IsBlocked(s.Envelope.From.Mailboxes, _settings.BlockedSenders))
                    .Select(s => s.UniqueId)
                    .ToList();
                if (blockedIds.Count > 0)
                {
                    await DeleteAsync(blockedIds);
                    Log.Info($"Blocked senders: {blockedIds.Count} removed");
                }
            }

            foreach (var rule in rules)
            {
                if (remaining.Count == 0)
                    break;
                // an empty AccountId makes the rule apply to every account
                if (rule.AccountId.Length > 0 && rule.AccountId != conn.Account.Id)
                    continue;

                // stopped UIDs stay in remaining (they are still in the folder) but no further
                // rule may touch them
                var candidates = remaining.Except(stopped).ToList();
                if (candidates.Count == 0)
                    break;

                var query = rule.Query();
                // without a query only a rule tied to an account still runs, and then it matches
                // every candidate through SearchQuery.All
                if (query == null && rule.AccountId.Length == 0)
                    continue;

                var found = await folder.SearchAsync(SearchQuery.Uids(candidates).And(query ?? SearchQuery.All));
                // the results are filtered again so only UIDs that are still open to rules count
                // as hits
                var hits = found.Where(u => remaining.Contains(u) && !stopped.Contains(u)).ToList();
                if (hits.Count == 0)
                    continue;

                // the server's search is rough: check the envelope against the rule's own conditions
                if (query != null && rule.HasConditions)
                {
                    // a null result from MatchesEnvelope keeps the message, so only a definite
                    // false drops it; e.g. 5 hits with 2 returning false leave 3
                    var matching = (await folder.FetchAsync(hits, MessageSummaryItems.UniqueId | MessageSummaryItems.Size | MessageSummaryItems.Envelope))
                        .Where(s => rule.MatchesEnvelope(s.Envelope, s.Size, conn.Account.Id) != false)
                        .Select(s => s.UniqueId)
                        .ToHashSet();
                    if (matching.Count < hits.Count)
                        Log.Info($"Rule \"{rule.Name}\": the server found {hits.Count} messages but only {matching.Count} really match; the others stay where they are");
                    hits = hits.Where(matching.Contains).ToList();
                    if (hits.Count == 0)
                        continue;
                }

                if (rule.MarkRead)
                    await folder.AddFlagsAsync(hits, MessageFlags.Seen, true);

                if (rule.Flag)
                    await folder.AddFlagsAsync(hits, MessageFlags.Flagged, true);

                // when both are set, subjects go to watch only
                if (rule.Watch || rule.Ignore)
                {
                    foreach (var s in await folder.FetchAsync(hits, MessageSummaryItems.Envelope))
                        (rule.Watch ? watch : ignore).Add(MessageText.ConversationKey(s.Envelope?.Subject));
                }

                // the full messages are downloaded now, before a delete below could remove them
                // from the folder
                if (rule.ForwardTo.Length > 0 || OtherPlace(rule.CopyTo, conn) || OtherPlace(rule.MoveTo, conn))
                {
                    var messages = new List<(UniqueId, MimeMessage)>();
                    foreach (var u in hits)
                        messages.Add((u, await folder.GetMessageAsync(u)));
                    later.Add((rule, messages));
                }

                if (rule.CopyTo.Length > 0 && !OtherPlace(rule.CopyTo, conn))
                {
                    // a copy target that cannot be found is skipped without a log entry
                    var copyFolder = await SameAccountFolder(imap, rule.CopyTo);
                    if (copyFolder != null)
                    {
                        await folder.CopyToAsync(hits, copyFolder, default);
                        // filing counts are noted only on runs where blocked is set
                        if (blocked)
                            NoteFiled(rule.CopyTo, hits.Count);
                    }
                }

                if (rule.Delete)
                {
                    await DeleteAsync(hits);
                    // a deleted message skips the move and StopProcessing steps
                    continue;
                }

                if (rule.MoveTo.Length > 0)
                {
                    var target = OtherPlace(rule.MoveTo, conn) ? null : await SameAccountFolder(imap, rule.MoveTo);
                    if (target != null)
                    {
                        // moving into the folder the messages are already in does nothing, and
                        // StopProcessing is not applied either
                        if (target.FullName == folder.FullName)
                            continue;
                        await folder.MoveToAsync(hits, target, default);
                        Log.Info($"Rule \"{rule.Name}\" moved {hits.Count} of {candidates.Count} messages to {target.FullName}");
                        foreach (var u in hits)
                            remaining.Remove(u);
                        if (blocked)
                            NoteFiled(rule.MoveTo, hits.Count);
                    }
                    else if (OtherPlace(rule.MoveTo, conn))
                    {
                        // these messages wait in the folder for the move collected in later, so
                        // later rules must leave them alone
                        stopped.UnionWith(hits);
                    }
                    // any MoveTo ends the rule here, even when the folder was not found, so
                    // StopProcessing is not applied
                    continue;
                }

                if (rule.StopProcessing)
                    stopped.UnionWith(hits);
            }
        }

        // removes from the source folder what has already been copied elsewhere
        private async Task DeleteCopiedAsync(ImapClient imap, IMailFolder? source, List<UniqueId> copied)
        {
            var folder = source ?? imap.Inbox;
            await OpenFolder(folder, default);
            // unlike DeleteAsync, this never uses the trash, so the copies left in the source are
            // removed for good
            await folder.AddFlagsAsync(copied, MessageFlags.Deleted, true);
            await folder.ExpungeAsync(copied);
        }

        private static string FolderDisplayName(List<(string, string)> folders, string code)
        {
            // when the code is missing, the default tuple has a null Item2, so the code itself is
            // shown
            return folders.FirstOrDefault(f => f.Item1 == code).Item2 ?? code;
        }

        private bool IsRuleProblemNew(RuleDoctor.Problem p)
        {
            // a problem counts as new until its key is saved in KeptRuleProblems
            return !_settings.KeptRuleProblems.Contains(p.Key);
        }

        private static bool IsRuleProblemToFix(RuleDoctorDialog d, string key)
        {
            return d.ToFix.Any(p => p.Key == key);
        }

        private (string, List<MailRule>) RulesMovingTo(string target)
        {
            // only enabled rules whose MoveTo equals target exactly are returned, paired with that
            // target
            return (target, _settings.Rules.Where(r => r.Enabled && r.MoveTo == target).ToList());
        }

        private static bool IsImapConnectionOf(MailConnection c, string accountId)
        {
            // a POP3 connection of the same account does not count
            return c.Account.Id == accountId && !c.Account.Pop3;
        }
    }
}

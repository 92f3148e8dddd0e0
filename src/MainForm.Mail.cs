/*
 * Keeps mail moving for each account: it refreshes IMAP folder lists, sends what is queued in the
 * local Outbox, spots new Inbox mail by comparing the server's UidNext with a stored baseline, and
 * runs the user's message rules over new mail. IMAP rules run in two passes. The first works on
 * the server folder itself. The second carries out copies, moves and forwards to places off that
 * account, then deletes from the source only what reached its new place. POP3 mail is already in
 * the local Inbox when its rules run, and is moved or deleted there; deletions on the server are
 * batched for the end. The state shared across calls includes _connections, _settings, _scheduled,
 * _inboxUidNext and the _outboxGate semaphore, and all Outbox work goes through LocalStore.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Search;
using MimeKit;

namespace TalkMail;

public partial class MainForm {
    /// <summary>Bring every account's folders up to date.</summary>
    private async Task SynchronizeAllAsync() {
        SetStatus( "Synchronizing..." );
        // Only IMAP accounts that take part in send and receive have their folders refreshed; POP3
        // accounts are skipped here.
        foreach ( MailConnection conn in _connections.Where( c => !c.Account.Pop3 && c.Account.IncludeInSendReceive ) ) {
            // One account's failure is logged and doesn't stop the rest from being refreshed.
            try { await RefreshFoldersAsync( conn ); } catch ( Exception ex ) { Log.Error( ex ); }
        }
        await CheckMailAsync( true, true, true );                 //  And bring the Inbox up to date, of course.
    }

    /// <summary>Send every message that's waiting in the Outbox.</summary>
    private async Task<(int Sent, List<string> Problems)> SendOutboxAsync( MailConnection? only = null ) {
        int sent = 0;
        List<string> problems = [];
        await _outboxGate.WaitAsync();          //  One pass at a time, so none is sent twice.
        // The finally block releases the gate even when loading or listing throws, so a later pass
        // is never locked out.
        try {
            foreach ( LocalStore.Item item in LocalStore.List( "Outbox" ) ) {
                // A message scheduled for later is skipped until its time has passed; a file with
                // no schedule entry goes out on this pass.
                if ( _scheduled.TryGetValue( item.File, out (DateTime At, bool) until ) && until.At > DateTime.Now ) { continue; }
                MimeMessage message;
                // A file that can't be loaded is logged and left in the Outbox, so the next pass
                // tries it again.
                try { message = LocalStore.Load( "Outbox", item.File ); } catch ( Exception ex ) { Log.Error( ex ); continue; }
                // The account header is read here, before RemoveTalkMailHeaders runs, because it
                // picks the sending account.
                string id = message.Headers[ LocalStore.AccountHeader ];
                // The header is the one PutInOutbox wrote; if it is missing or names an account
                // that no longer exists, the default sending account is used.
                MailConnection? conn = _connections.FirstOrDefault( c => c.Account.Id == id ) ?? DefaultSendingAccount();
                // && binds tighter than ||, so this skips when there is no account at all, or when
                // one account was asked for and this message belongs to another; such messages
                // stay queued.
                if ( conn == null || only != null && conn != only ) { continue; }
                RemoveTalkMailHeaders( message );
                try {
                    await conn.SendAsync( message, CancellationToken.None, true );
                    // The file is deleted only after a successful send; on failure it stays in the
                    // Outbox and the problem is reported, so the next pass retries it.
                    LocalStore.Delete( "Outbox", item.File );
                    _scheduled.Remove( item.File );
                    // Clears the undo reference so it can't point at a file that's already gone.
                    if ( _undoFile == item.File ) { _undoFile = null; }
                    sent++;
                } catch ( Exception ex ) {
                    Log.Error( ex );
                    problems.Add( $"sending \"{message.Subject}\" from {conn.Account.Name}: {Friendly( ex )}" );
                }
            }
        } finally { _outboxGate.Release(); }
        // One sound for the whole pass, however many were sent.
        if ( sent > 0 ) { Sounds.Play( SoundEvent.MessageSent, _settings ); }
        // Runs even when nothing was sent.
        OutboxChanged();
        return (sent, problems);
    }

    /// <summary>Put a finished message in the Outbox, to be sent later.</summary>
    internal void PutInOutbox( MailConnection conn, MimeMessage message ) {
        // This header is how SendOutboxAsync later knows which account should send it.
        message.Headers[ LocalStore.AccountHeader ] = conn.Account.Id;
        LocalStore.Save( "Outbox", message, MessageFlags.Seen );
        OutboxChanged();
    }

    /// <summary>
    /// On an account's first check, the Inbox's UidNext is stored as the baseline and no messages
    /// count as new, so mail already there isn't announced. A stored 0 (the server gave no UidNext)
    /// is no baseline, so the next check is taken as the first again.
    /// </summary>
    private async Task<(bool First, List<UniqueId> New, int Unseen)> CheckInboxAsync( MailConnection conn ) {
        string id = conn.Account.Id;
        // A stored 0 counts as no baseline, the same as no entry.
        bool known = _inboxUidNext.TryGetValue( id, out uint before ) && before > 0;
        (uint next, int unseen, List<UniqueId> uids) = await conn.RunAsync( async imap => {
            IMailFolder inbox = imap.Inbox;
            await inbox.OpenAsync( FolderAccess.ReadOnly );
            // A missing UidNext counts as 0. With before = 120, the search covers UIDs 120 up to
            // the highest possible; "120:*" also takes in the highest UID when it is below 120, so
            // only UIDs from 120 up are kept.
            return (inbox.UidNext?.Id ?? 0, ( await inbox.SearchAsync( SearchQuery.NotSeen ) ).Count,
                    known ? ( await inbox.SearchAsync( SearchQuery.Uids( new UniqueIdRange( new UniqueId( before ), UniqueId.MaxValue ) ) ) ).Where( u => u.Id >= before ).ToList() : []);
        } );
        // On a first check the server's UidNext becomes the baseline and nothing counts as new,
        // whatever is already unread.
        if ( !known ) {
            _inboxUidNext[ id ] = next;
            return (true, [], unseen);
        }
        _inboxUidNext[ id ] = Math.Max( before, next );          //  Never lower.
        // With before = 120 and the server's UidNext now 125, the baseline becomes 125 and the
        // UIDs 120 to 124 found above are returned as new, so the next check starts from 125.
        return (false, uids, unseen);
    }

    private async Task AddNewMessagesAsync( FolderTag t ) {
        // The highest UID among the rows on screen, or 0 when the list is empty, is the point new
        // messages are fetched after.
        uint highest = AllRows().Select( r => r.Uid.Id ).DefaultIfEmpty( 0u ).Max();
        IList<IMessageSummary> fetched = await t.Conn.RunAsync( async _ => await OpenAndFetchSinceAsync( t, highest ) );
        if ( _current != t || fetched.Count == 0 ) { return; }     //  Context changed while we waited.
        AppendRows( fetched );
        ShowFolderStatus( t, -1, false );
    }

    // --- Message rules ------------------------------------------------------

    private static bool IsBlocked( IEnumerable<MailboxAddress> from, List<string> blocked ) =>
        from.Any( a => blocked.Any( b => b.Contains( '@' ) ? a.Address.Equals( b, StringComparison.OrdinalIgnoreCase )
            : a.Address.EndsWith( "@" + b.TrimStart( '@' ), StringComparison.OrdinalIgnoreCase ) ||
              a.Address.EndsWith( "." + b.TrimStart( '@' ), StringComparison.OrdinalIgnoreCase ) ) );

    /// <summary>Apply the enabled rules to new IMAP messages, in their own folder.</summary>
    private async Task<List<UniqueId>> ApplyRulesImapAsync( MailConnection conn, IMailFolder source,
                List<UniqueId> uids, List<MailRule> rules, bool blocked ) {
        // Starts as every new UID; UIDs moved off this account are taken out, and what's left is
        // returned.
        HashSet<UniqueId> remaining = [..uids];
        //  Copies, moves and forwards to other places happen in a second pass.
        List<(MailRule Rule, List<(UniqueId Uid, MimeMessage Message)> Messages)> later = [];
        HashSet<UniqueId> stopped = [];
        // The first pass fills these sets with the conversation keys its rules asked to watch or
        // ignore.
        HashSet<string> watch = [], ignore = [];
        await conn.RunAsync( async imap => await ApplyRulesInFolderAsync( imap, source, blocked, rules, conn, remaining, stopped, watch, ignore, later ) );
        // Settings are saved only when there is something to add, and Except keeps keys already on
        // the lists from being added twice.
        if ( watch.Count + ignore.Count > 0 ) {
            _settings.WatchedConversations.AddRange( watch.Except( _settings.WatchedConversations ) );
            _settings.IgnoredConversations.AddRange( ignore.Except( _settings.IgnoredConversations ) );
            _settings.Save();
        }
        foreach ((var rule, var messages) in later) {
            List<UniqueId> copied = [];
            // A move is done in this pass only when the rule doesn't delete and its MoveTo is not
            // on this same account.
            bool move = !rule.Delete && OtherPlace( rule.MoveTo, conn );
            foreach ((var uid, var message) in messages) {
                // SaveRuleDestinationAsync logs its own failures and returns false, so a failed
                // copy doesn't stop the loop.
                bool saved = OtherPlace( rule.CopyTo, conn ) &&
                    await SaveRuleDestinationAsync( rule.CopyTo, message );
                if ( saved && blocked ) { NoteFiled( rule.CopyTo, 1 ); }
                // A UID counts as copied only when its append to MoveTo succeeded; a message whose
                // save failed stays in the source folder.
                if ( move && await SaveRuleDestinationAsync( rule.MoveTo, message ) ) { copied.Add( uid ); }
            }
            if ( blocked && copied.Count > 0 ) { NoteFiled( rule.MoveTo, copied.Count ); }
            if ( copied.Count > 0 ) {
                // All of one rule's moved messages are deleted from the source in a single call,
                // after every save for that rule is done.
                await conn.RunAsync( async imap => await DeleteCopiedAsync( imap, source, copied ) );
                remaining.ExceptWith( copied );
            }
            // Every message that matched the rule is forwarded, whether or not it was moved.
            if ( rule.ForwardTo.Length > 0 ) { await ForwardRuleMessagesAsync( conn, rule.ForwardTo, messages.Select( m => m.Message ) ); }
        }
        // Keeps the order of the UIDs as passed in.
        return uids.Where( remaining.Contains ).ToList();
    }

    /// <summary>True when a rule's folder is set and isn't on this IMAP account.</summary>
    private static bool OtherPlace( string code, MailConnection conn ) =>
        code.Length > 0 && !code.StartsWith( "imap:" + conn.Account.Id + ":", StringComparison.Ordinal );

    private static async Task<IMailFolder?> SameAccountFolder( ImapClient imap, string code ) {
        // Splitting into at most 3 parts keeps colons in the folder name: "imap:7:Lists:Old" gives
        // "Lists:Old" as parts[2].
        string[] parts = code.Split( ':', 3 );
        if ( parts.Length < 3 ) { return null; }
        try { return await imap.GetFolderAsync( parts[ 2 ] ); }
        catch ( Exception ex ) { Log.Error( ex ); return null; }
    }

    private async Task<bool> SaveRuleDestinationAsync( string code, MimeMessage message, MessageFlags flags = MessageFlags.None ) {
        try {
            // An unknown code throws, and the catch below turns that into a logged false.
            FolderTag? destination = FolderByCode( code ) ?? throw new IOException( "The rule's destination folder could not be found." );
            if ( destination.IsLocal ) {
                LocalStore.Save( destination.Local, message, flags );
                LocalFolderChangedCountOnly( destination.Local );
            } else {
                // The append uses the destination's own connection, which may belong to a
                // different account from the one the message came from.
                await destination.Conn.RunAsync( async _ => await destination.Folder.AppendAsync( message, flags ) );
            }
            return true;
        } catch ( Exception ex ) { Log.Error( ex ); return false; }
    }

    /// <summary>Send each message that matched a forwarding rule to the rule's address.</summary>
    private async Task ForwardRuleMessagesAsync( MailConnection conn, string address, IEnumerable<MimeMessage> messages ) {
        // An address that can't be parsed means nothing is forwarded, and nothing is logged.
        if ( !InternetAddressList.TryParse( address, out InternetAddressList? to ) ) { return; }
        foreach ( MimeMessage original in messages ) {
            MimeMessage forward = new();
            forward.From.Add( new MailboxAddress( conn.Account.DisplayName, conn.Account.Email ) );
            forward.To.AddRange( to );
            forward.Subject = MessageText.WithPrefix( "Fw:", original.Subject );
            BodyBuilder body = new() { TextBody = MessageText.ForwardHeader( original ) };
            // The original goes in whole as an attached message part, after a text body that
            // introduces it.
            body.Attachments.Add( new MessagePart { Message = original } );
            forward.Body = body.ToMessageBody();
            // A failed send is logged, and the remaining messages are still forwarded.
            try { await conn.SendAsync( forward, CancellationToken.None, false ); }
            catch ( Exception ex ) { Log.Error( ex ); }
        }
    }

    /// <summary>Apply the enabled rules to what POP3 just downloaded.</summary>
    private async Task<int> ApplyRulesLocalAsync( MailConnection conn,
                List<(string File, MimeMessage Message, long Size, string Uid)> got ) {
        int kept = 0;
        List<string> serverDelete = [];
        foreach ((string file, MimeMessage m, long size, string uid) in got) {
            // Mail from a blocked sender goes straight to Deleted Items, and no rule runs on it.
            if ( _settings.BlockedSenders.Count > 0 && IsBlocked( m.From.Mailboxes, _settings.BlockedSenders ) ) {
                LocalStore.Move( "Inbox", file, "Deleted Items" );
            } else if ( await ApplyRulesToLocalFileAsync( conn, "Inbox", file, m, size, uid, serverDelete,
                                                        _settings.Rules.Where( r => r.Enabled ) ) ) {
                // kept counts only the messages that are still in the Inbox once the rules are
                // done.
                kept++;
            }
        }
        if ( serverDelete.Count > 0 ) {
            // All deletions on the server are made in one call, after every message has been
            // through the rules; a failure is only logged.
            try { await conn.PopDeleteAsync( serverDelete ); } catch ( Exception ex ) { Log.Error( ex ); }
        }
        // The Deleted Items count is refreshed even when nothing was moved there.
        LocalFolderChangedCountOnly( "Deleted Items" );
        return kept;
    }

    /// <summary>Run the enabled rules over one message that's already in a local folder. True = keep it there.</summary>
    private async Task<bool> ApplyRulesToLocalFileAsync( MailConnection? conn, string folder, string file, MimeMessage m,
                long size, string uid, List<string> serverDelete, IEnumerable<MailRule> rules ) {
        // Rules run in order. The first matching rule that deletes the message or moves it
        // elsewhere ends the loop with false.
        foreach ( MailRule rule in rules ) {
            if ( !rule.Matches( m, conn?.Account.Id ?? "", size ) ) { continue; }
            // The file's current flags are read from the folder listing, so rule flags add to
            // them, and a copy or move carries them along.
            MessageFlags flags = LocalStore.List( folder ).FirstOrDefault( i => i.File == file )?.Flags ?? MessageFlags.None;
            if ( rule.MarkRead ) { flags |= MessageFlags.Seen; }
            if ( rule.Flag ) { flags |= MessageFlags.Flagged; }
            if ( rule.MarkRead || rule.Flag ) { LocalStore.SetFlags( folder, file, flags ); }
            if ( rule.Watch ) { _settings.WatchedConversations.Add( MessageText.ConversationKey( m.Subject ) ); }
            if ( rule.Ignore ) { _settings.IgnoredConversations.Add( MessageText.ConversationKey( m.Subject ) ); }
            // A message with an empty server UID is never queued for deletion on the server.
            if ( rule.DeleteFromServer && uid.Length > 0 ) { serverDelete.Add( uid ); }
            if ( rule.ForwardTo.Length > 0 && conn != null ) { await ForwardRuleMessagesAsync( conn, rule.ForwardTo, [ m ] ); }
            // The copy is made before any delete or move, so it happens even when the rule also
            // removes the message.
            bool saved = rule.CopyTo.Length > 0 && await SaveRuleDestinationAsync( rule.CopyTo, m, flags );
            if ( saved ) { NoteFiled( rule.CopyTo, 1 ); }
            if ( rule.Delete ) {
                LocalStore.Move( folder, file, "Deleted Items" );
                return false;
            }
            // A rule whose MoveTo is this same local folder leaves the message where it is.
            if ( rule.MoveTo.Length > 0 && rule.MoveTo != "local:" + folder ) {
                FolderTag? f = FolderByCode( rule.MoveTo );
                if ( f != null && f.IsLocal ) {
                    LocalStore.Move( folder, file, f.Local );
                    LocalFolderChangedCountOnly( f.Local );
                    NoteFiled( rule.MoveTo, 1 );
                    return false;
                }
                // For a destination that isn't local, the local file is deleted only if the save
                // worked; otherwise the message stays, and later rules still run on it.
                if ( await SaveRuleDestinationAsync( rule.MoveTo, m, flags ) ) {
                    NoteFiled( rule.MoveTo, 1 );
                    LocalStore.Delete( folder, file ); return false;
                }
            }
            // StopProcessing ends the loop only when this rule kept the message, which then stays
            // in the folder.
            if ( rule.StopProcessing ) { break; }
        }
        return true;
    }
}

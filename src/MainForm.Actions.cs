/*
 * Carries out the main window's mail actions: composing, replying, reopening and saving drafts,
 * removing replaced draft copies, marking, flagging, watching or ignoring conversations, deleting,
 * emptying Deleted Items, and moving or copying messages. Messages live either in local folders
 * through LocalStore or on an IMAP server through MailConnection.RunAsync, and most actions branch
 * on the open FolderTag's IsLocal. After the store changes, the list items (each carrying a Row in
 * Tag) are updated and the result is spoken through ScreenReader. The actions share _current,
 * _list, _settings, _scheduled, _lastMoveTarget and _inboxUidNext.
 */
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Mail;
using System.IO;
using System.Text.Json;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Win32;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MimeKit;
namespace TalkMail
{
    public partial class MainForm
    {
        /// <summary>
        /// Opens one compose window: a null kind means a new message, "draft" reopens a saved
        /// draft, and any other kind with an original goes to Prepare. Reply-style kinds use the
        /// open folder's account; new messages, drafts without an account header, and local folders
        /// (Conn null) fall back to DefaultSendingAccount.
        /// </summary>
        internal void Compose(string? kind = null, MimeMessage? original = null, string? to = null, DraftSource? draft = null)
        {
            // Calls within 700 ms of the previous one are dropped, so a repeated key press opens a
            // single window; EditDraftAsync resets _lastCompose to bypass this.
            if (DateTime.Now - _lastCompose < TimeSpan.FromMilliseconds(700)) return;
            _lastCompose = DateTime.Now;
            if (_connections.Count == 0) { MessageBox.Show(this, "Please add an email account first, from Tools, Accounts.", "TalkMail"); return; }
            var conn = kind != null && kind != "draft" && _current?.Conn != null ? _current.Conn : DefaultSendingAccount();
            if (kind == "draft")
            {
                // SaveDraftAsync writes this header on locally saved drafts; if no connection has
                // that id any more, the default account stays in use.
                var accountId = original?.Headers[LocalStore.AccountHeader];
                if (accountId != null)
                {
                    var match = _connections.FirstOrDefault(c => c.Account.Id == accountId);
                    if (match != null) conn = match;
                }
            }
            var form = new ComposeForm(this, _settings, _connections, conn);
            // The branches are exclusive and ordered: a draft is loaded, else a reply or forward
            // is prepared, else only the recipient is filled in.
            if (kind == "draft" && original != null) form.LoadDraft(original, draft);
            else if (kind != null && original != null) form.Prepare(kind, original);
            else if (to != null) form.SetTo(to);
            if (kind is "reply" or "replyall")
            {
                // The folder and the first selected item are captured now, so the Answered flag
                // lands on that message even if the selection or open folder changes before
                // sending.
                var folder = _current;
                if (folder != null && _list.SelectedItems.Count > 0)
                {
                    var item = _list.SelectedItems[0];
                    form.AfterSend = async () =>
                    {
                        await SetFlagAsync(folder, new List<ListViewItem> { item }, MessageFlags.Answered, true);
                        ((Row)item.Tag).Answered = true;
                        // ListViewItem.ListView is null once the item has left the list, for
                        // example after a reload, so only the Row is updated then.
                        if (item.ListView != null) UpdateItem(item);
                    };
                }
            }
            form.Show(this);
            form.Activate();
        }
        internal async Task ReplyAsync(string kind)
        {
            var m = await GetFullAsync();
            if (m == null) { ScreenReader.Speak(this, "Choose a message first.", true); return; }
            // Reply-To addresses are preferred over From; entries without an '@' and addresses
            // already in Contacts are skipped, and a missing display name is stored as an empty
            // string.
            if (_settings.AddRepliedToContacts && kind is "reply" or "replyall")
                foreach (var a in (m.ReplyTo.Mailboxes.Any() ? m.ReplyTo.Mailboxes : m.From.Mailboxes).Where(a => a.Address.Contains('@')))
                    if (!Contacts.Contains(a.Address)) Contacts.Add(a.Name ?? "", a.Address);
            Compose(kind, m);
        }

        private async Task EditDraftAsync()
        {
            // Needs both an open folder and a selected row; otherwise nothing happens.
            if (_current is not { } t || SelectedRow is not { } row) return;
            var m = await GetFullAsync(row);
            if (m == null) return;
            // The DraftSource records where the old copy lives (local folder and file, or
            // connection, folder full name and UID), so DeleteDraftSourceAsync can remove it once
            // the edited version replaces it.
            var source = t.IsLocal
                ? new DraftSource(null, null, null, t.Local, row.File)
                : new DraftSource(t.Conn, t.Folder.FullName, row.Uid, null, null);
            // Editing a scheduled Outbox message takes it off _scheduled, cancelling the timed
            // send, and clears _undoFile when it pointed at the same file.
            if (t.Local == "Outbox" && row.File != null && _scheduled.Remove(row.File))
            {
                if (_undoFile == row.File) _undoFile = null;
                ScreenReader.Speak(this, "This message had a time to be sent. That time is cancelled while you change it; send it again, or use File, Send At.", true);
            }
            _lastCompose = DateTime.MinValue; // perform the explicit action immediately
            Compose("draft", m, null, source);
        }

        /// <summary>Truly delete the message a edited draft replaced (the old copy, a draft that wasn't sent).</summary>
        internal async Task DeleteDraftSourceAsync(DraftSource src)
        {
            // Failures are logged and swallowed, so the old copy simply stays where it was.
            try
            {
                if (src.LocalFolder != null && src.LocalFile != null)
                {
                    LocalStore.Delete(src.LocalFolder, src.LocalFile);
                    LocalFolderChanged(src.LocalFolder);
                }
                else if (src.Conn != null && src.FolderFullName != null && src.Uid is { } uid)
                {
                    // With UIDPLUS only this UID is expunged; without it a plain EXPUNGE also
                    // removes any other message in the folder already flagged Deleted.
                    await src.Conn.RunAsync(async imap =>
                    {
                        var folder = await imap.GetFolderAsync(src.FolderFullName);
                        await OpenFolder(folder);
                        await folder.AddFlagsAsync(uid, MessageFlags.Deleted, true);
                        if (imap.Capabilities.HasFlag(ImapCapabilities.UidPlus)) await folder.ExpungeAsync(new List<UniqueId> { uid });
                        else await folder.ExpungeAsync();
                    });
                    // The list is touched only when the same connection object and folder are on
                    // screen; otherwise the removed message is not shown anyway.
                    if (_current is { } cur && !cur.IsLocal && ReferenceEquals(cur.Conn, src.Conn) && cur.Folder.FullName == src.FolderFullName)
                    {
                        var item = _list.Items.Cast<ListViewItem>().FirstOrDefault(i => ((Row)i.Tag).Uid == uid);
                        if (item != null) RemoveFromList(cur, new List<ListViewItem> { item }, false);
                    }
                }
            }
            catch (Exception e) { Log.Error(e, "DeleteDraftSourceAsync"); }
        }

        /// <summary>
        /// POP3 accounts, and any account while working offline, save to the local Drafts folder
        /// with the account header that Compose reads back. Otherwise the draft is appended to the
        /// server's Drafts folder, found by special use or by the listed names, and an
        /// InvalidOperationException is thrown when none exists.
        /// </summary>
        internal async Task<DraftSource?> SaveDraftAsync(MailConnection conn, MimeMessage message)
        {
            if (conn.Account.Pop3 || _settings.WorkOffline)
            {
                message.Headers[LocalStore.AccountHeader] = conn.Account.Id;
                var file = LocalStore.Save("Drafts", message, MessageFlags.Seen | MessageFlags.Draft);
                LocalFolderChanged("Drafts");
                return new DraftSource(null, null, null, "Drafts", file);
            }
            var (folder, uid) = await conn.RunAsync(async imap =>
            {
                var drafts = await MailConnection.FindSpecialFolderAsync(imap, SpecialFolder.Drafts, new[] { "Drafts", "Draft", "INBOX.Drafts", "[Gmail]/Drafts" }, CancellationToken.None)
                             ?? throw new InvalidOperationException("This account has no Drafts folder.");
                var appended = await drafts.AppendAsync(message, MessageFlags.Seen | MessageFlags.Draft);
                // AppendAsync can return no UID, in which case the DraftSource has a null Uid and
                // DeleteDraftSourceAsync later skips the server delete.
                return (Folder: drafts.FullName, Uid: appended);
            });
            // Reloads the list when the Drafts folder written to is the one on screen, so the new
            // draft appears.
            if (_current is { } t && !t.IsLocal && ReferenceEquals(t.Conn, conn) && t.Folder.FullName == folder) LoadFolderAsync(t);
            return new DraftSource(conn, folder, uid, null, null);
        }

        // ---------- flags, deleting, moving ----------

        private async Task MarkAsync(bool read, List<ListViewItem>? items = null)
        {
            var t = _current;
            // With no explicit list, the current selection is marked.
            items ??= SelectedItems();
            if (t == null || items.Count == 0) { ScreenReader.Speak(this, "Choose a message first.", true); return; }
            await SetFlagAsync(t, items, MessageFlags.Seen, read);
            foreach (var item in items) { ((Row)item.Tag).Seen = read; UpdateItem(item); }
            // The folder node's unread count is recounted from every row after the local Seen
            // values are updated.
            SetUnread(NodeFor(t), AllRows().Count(r => !r.Seen));
            ShowFolderStatus(t);
            ScreenReader.Speak(this, read ? (items.Count == 1 ? "Marked as read." : $"{items.Count} marked as read.") : (items.Count == 1 ? "Marked as unread." : $"{items.Count} marked as unread."), true);
        }

        private async Task SetFlagAsync(FolderTag t, List<ListViewItem> items, MessageFlags flag, bool on)
        {
            await SetFlagsAsync(t, items, flag, on);
        }

        private Task MarkConversationReadAsync()
        {
            var row = SelectedRow;
            if (row == null) { ScreenReader.Speak(this, "Choose a message first.", true); return Task.CompletedTask; }
            // Row.Key groups a conversation; only items currently in the list with the selected
            // row's key are marked, the selected one included.
            var items = _list.Items.Cast<ListViewItem>().Where(i => ((Row)i.Tag).Key == row.Key).ToList();
            return MarkAsync(true, items);
        }

        /// <summary>
        /// Hidden items are included so rows filtered out of the view become read too; already read
        /// rows are left out.
        /// </summary>
        private Task MarkAllReadAsync() =>
            MarkAsync(true, _list.Items.Cast<ListViewItem>().Concat(_hiddenItems).Where(i => !((Row)i.Tag).Seen).ToList());

        internal async Task FlagAsync()
        {
            var t = _current;
            var items = SelectedItems();
            if (t == null || items.Count == 0) { ScreenReader.Speak(this, "Choose a message first.", true); return; }
            // The new state is the opposite of the first selected item's: with three selected and
            // the first flagged, all three are cleared.
            var on = !((Row)items[0].Tag).Flagged;
            await SetFlagAsync(t, items, MessageFlags.Flagged, on);
            foreach (var item in items) { ((Row)item.Tag).Flagged = on; UpdateItem(item); }
            ScreenReader.Speak(this, on ? "Flagged." : "Flag cleared.", true);
        }

        /// <summary>Watch or ignore the conversation of the selected message.</summary>
        private void WatchOrIgnore(bool watch)
        {
            var row = SelectedRow;
            if (row == null) { ScreenReader.Speak(this, "Choose a message first.", true); return; }
            // on and other are the settings collections themselves, so the changes below alter
            // _settings directly before Save persists them.
            var on = watch ? _settings.WatchedConversations : _settings.IgnoredConversations;
            var other = watch ? _settings.IgnoredConversations : _settings.WatchedConversations;
            // A key already in the list is removed; otherwise it is added and taken out of the
            // opposite list.
            var add = !on.Contains(row.Key);
            if (add) { on.Add(row.Key); other.Remove(row.Key); }   // a conversation can't be both
            else on.Remove(row.Key);
            _settings.Save();
            foreach (ListViewItem item in _list.Items) if (((Row)item.Tag).Key == row.Key) UpdateItem(item);
            ScreenReader.Speak(this, add
                ? (watch ? "Watching this conversation." : "Ignoring this conversation.")
                : (watch ? "No longer watching this conversation." : "No longer ignoring this conversation."), true);
            // Only ignoring can hide rows, so watching never needs the view reapplied.
            if (!watch && _settings.HideIgnored) ApplyView();   // it disappears right away
        }

        internal async Task DeleteAsync()
        {
            // With the folder tree focused, the Delete command deletes the folder instead of
            // messages.
            if (_tree.Focused) { await DeleteFolderAsync(); return; }
            if (_current is not { } t) return;
            var items = SelectedItems();
            if (items.Count == 0) return;
            var inTrash = IsTrash(t);
            // Confirmation is asked in the trash (or below, when there is no trash to move to), and No
            // is the default button.
            bool Sure() => MessageBox.Show(this, "Are you sure you want to permanently delete " + (items.Count == 1 ? "this message" : $"these {items.Count} messages") + "?",
                    "TalkMail", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
            // Inside the trash the question comes first; elsewhere it is asked only later, when an
            // IMAP account has no separate trash to move to.
            if (inTrash && !Sure()) return;

            bool? movedToTrash;
            if (t.IsLocal)
            {
                // Local messages in the trash are deleted as files; elsewhere they are moved to
                // the local "Deleted Items" folder.
                foreach (var item in items.Select(i => (Row)i.Tag)) { if (inTrash) LocalStore.Delete(t.Local!, item.File!); else LocalStore.Move(t.Local!, item.File!, "Deleted Items"); }
                movedToTrash = !inTrash;
                LocalFolderChangedCountOnly("Deleted Items");
            }
            else
            {
                var uids = items.Select(i => ((Row)i.Tag).Uid).ToList();
                // The three-valued result is true when moved to the trash, false when expunged,
                // and null when the user answered No.
                movedToTrash = await t.Conn!.RunAsync<bool?>(async imap =>
                {
                    await OpenFolder(t.Folder);
                    // In the trash the lookup is skipped, so messages are expunged there. If no
                    // trash folder is found, or it is the current folder, messages are deleted for
                    // good after the same question as in the trash, and movedToTrash stays false.
                    var trash = inTrash ? null : await MailConnection.FindSpecialFolderAsync(imap, SpecialFolder.Trash, new[] { "Trash", "Deleted Items", "Deleted Messages", "INBOX.Trash", "[Gmail]/Trash" }, CancellationToken.None);
                    // A trash whose name matches the current folder is treated as no trash,
                    // leading to the confirmed permanent delete below.
                    if (trash != null && trash.FullName != t.Folder.FullName) { await t.Folder.MoveToAsync(uids, trash); return true; }
                    if (!inTrash && !Sure()) return null;
                    await t.Folder.AddFlagsAsync(uids, MessageFlags.Deleted, true);
                    if (imap.Capabilities.HasFlag(ImapCapabilities.UidPlus)) await t.Folder.ExpungeAsync(uids);
                    else await t.Folder.ExpungeAsync();
                    return false;
                });
            }
            // A cancelled delete leaves the list and the server untouched.
            if (movedToTrash == null) return;
            RemoveFromList(t, items);
            ScreenReader.Speak(this, (items.Count == 1 ? "Message" : Plural(items.Count, "message")) + (movedToTrash == true ? " moved to Deleted Items." : " deleted."), true);
        }

        private void LocalFolderChangedCountOnly(string folder)
        {
            var node = LocalNode(folder);
            // The Outbox also passes its total message count; other folders pass null for it.
            if (node != null) SetUnread(node, LocalStore.Unread(folder), folder == "Outbox" ? LocalStore.Count(folder) : null);
        }

        private async Task EmptyDeletedItemsAsync()
        {
            // The scope is Local Folders while a local folder is open, otherwise the open folder's
            // account, otherwise the selected account if it is not POP3, otherwise Local Folders.
            var scope = _current?.IsLocal == true ? null : _current?.Conn ?? (SelectedConnection is { Account.Pop3: false } c ? c : null);
            var name = scope == null ? "Local Folders" : scope.Account.Name;
            if (MessageBox.Show(this, "Are you sure you want to permanently delete all the messages in the Deleted Items folder of " + name + "?",
                    "TalkMail", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

            if (scope == null || _current?.IsLocal == true)
            {
                // Every file listed in the local Deleted Items folder is deleted one at a time.
                foreach (var f in LocalStore.List("Deleted Items")) LocalStore.Delete("Deleted Items", f.File);
                LocalFolderChanged("Deleted Items");
            }
            else
            {
                await EmptyTrashAsync(scope);
                // An open trash folder is reloaded so the list shows it emptied.
                if (_current is { } t && IsTrash(t)) await LoadFolderAsync(t);
            }
            ScreenReader.Speak(this, "Deleted Items emptied.", true);
        }

        private async Task EmptyTrashAsync(MailConnection conn)
        {
            await conn.RunAsync(async imap =>
            {
                // An account with no trash found by special use or these names is left alone.
                var trash = await MailConnection.FindSpecialFolderAsync(imap, SpecialFolder.Trash, new[] { "Trash", "Deleted Items", "Deleted Messages", "INBOX.Trash", "[Gmail]/Trash" }, CancellationToken.None);
                if (trash == null) return;
                await OpenFolder(trash);
                // An empty trash skips the search; otherwise every UID is flagged Deleted, and a
                // plain expunge is enough because the whole folder is being cleared.
                if (trash.Count == 0) return;
                var all = await trash.SearchAsync(SearchQuery.All);
                await trash.AddFlagsAsync(all, MessageFlags.Deleted, true);
                await trash.ExpungeAsync();
            });
        }

        internal async Task MoveOrCopyToFolderAsync(bool copy)
        {
            var t = _current;
            var items = SelectedItems();
            if (t == null || items.Count == 0) { ScreenReader.Speak(this, "Choose a message first.", true); return; }

            // Targets are local folders plus account folders with CanSendFrom; a folder created
            // from the dialog is offered only if it passes the same filter.
            var all = AllFolders().Where(f => f.Folder.IsLocal || f.Folder.CanSendFrom).ToList();
            var names = all.Select(f => f.Label).ToList();
            var accountId = t.AccountId;
            var last = _lastMoveTarget.GetValueOrDefault(accountId);
            // The last folder chosen for this account is preselected; if it no longer exists,
            // FindIndex returns -1 and Math.Max turns it into 0.
            var start = last == null ? 0 : Math.Max(0, all.FindIndex(x => FolderCode(x.Folder) == last));
            var what = items.Count == 1 ? "the message" : $"the {items.Count} messages";
            var chosen = PickDialog.PickWithNew(this, copy ? "Copy" : "Move", $"&{(copy ? "Copy" : "Move")} {what} to the selected folder:", names, start, "OK",
                async owner =>
                {
                    var made = await NewFolderAsync(owner);
                    if (made == null) return null;
                    var match = AllFolders().FirstOrDefault(f => FolderCode(f.Folder) == FolderCode(made));
                    return (match.Folder != null && (match.Folder.IsLocal || match.Folder.CanSendFrom)) ? match.Label : null;
                });
            if (chosen == null) { _list.Focus(); return; }
            // The chosen label is mapped back to its folder by the first exact label match; with
            // no match the default tuple gives a null folder and nothing is done.
            var target = AllFolders().FirstOrDefault(f => f.Label == chosen).Folder;
            if (target == null) return;
            // Remembered per account id before the transfer, so the folder is preselected next
            // time even if the transfer fails.
            _lastMoveTarget[accountId] = FolderCode(target);
            await TransferAsync(t, items, target, copy);
        }

        private async Task TransferAsync(FolderTag from, List<ListViewItem> items, FolderTag to, bool copy)
        {
            var rows = items.Select(i => (Row)i.Tag).ToList();
            SetStatus((copy ? "Copying" : "Moving") + " " + Plural(rows.Count, "message") + "...");

            // Three paths: local to local uses file operations, the same IMAP connection copies or
            // moves on the server, and any other pair downloads full messages and writes them to
            // the target.
            if (from.IsLocal == true && to.IsLocal == true)
            {
                foreach (var r in rows) { if (copy) LocalStore.Copy(from.Local!, r.File!, to.Local!); else LocalStore.Move(from.Local!, r.File!, to.Local!); }
            }
            else if (from.IsLocal != true && to.IsLocal != true && ReferenceEquals(from.Conn, to.Conn))
            {
                // same IMAP account: move the messages on the server without re-downloading them
                var uids = rows.Select(r => r.Uid).ToList();
                await from.Conn!.RunAsync(async imap =>
                {
                    await OpenFolder(from.Folder);
                    if (copy) await from.Folder.CopyToAsync(uids, to.Folder);
                    else await from.Folder.MoveToAsync(uids, to.Folder);
                });
                // The inbox has gained messages, so the stored UIDNEXT for this account is
                // dropped.
                if (IsInbox(to)) ForgetInboxUidNext(to.Conn!);
            }
            else
            {
                var messages = new List<(MimeMessage m, MessageFlags flags)>();
                // Every message is loaded before anything is written, so one failed load stops the
                // transfer with nothing copied or deleted.
                foreach (var r in rows) { var m = await GetFullAsync(r) ?? throw new IOException("A selected message could not be loaded. The transfer was stopped."); messages.Add((m, r.Flags)); }
                if (to.IsLocal == true) { foreach (var (m, f) in messages) LocalStore.Save(to.Local!, m, f); }
                else
                {
                    await to.Conn!.RunAsync(async imap =>
                    {
                        foreach (var (m, f) in messages) await to.Folder.AppendAsync(m, f);
                    });
                    if (IsInbox(to)) ForgetInboxUidNext(to.Conn!);
                }
                // Sources are removed only after every message reached the target; an exception
                // while writing stops before this point.
                if (!copy)
                {
                    if (from.IsLocal == true) { foreach (var r in rows) LocalStore.Delete(from.Local!, r.File!); }
                    else
                    {
                        var uids = rows.Select(r => r.Uid).ToList();
                        await from.Conn!.RunAsync(async imap =>
                        {
                            await OpenFolder(from.Folder);
                            await from.Folder.AddFlagsAsync(uids, MessageFlags.Deleted, true);
                            // As elsewhere, without UIDPLUS the expunge also removes other
                            // messages already flagged Deleted in the source folder.
                            if (imap.Capabilities.HasFlag(ImapCapabilities.UidPlus)) await from.Folder.ExpungeAsync(uids);
                            else await from.Folder.ExpungeAsync();
                        });
                    }
                }
            }

            // Only a local target's count is refreshed here.
            if (to.IsLocal == true) LocalFolderChangedCountOnly(to.Local!);
            var targetName = FolderName(to);
            // Moved rows leave the source list; copies stay visible.
            if (!copy) RemoveFromList(from, items);
            SetStatus(Plural(rows.Count, "message") + " " + (copy ? "copied" : "moved") + " to " + targetName + ".");
            ScreenReader.Speak(this, (rows.Count == 1 ? "Message" : Plural(rows.Count, "message")) + (copy ? " copied" : " moved") + " to " + targetName + ".", true);
        }

        private void ForgetInboxUidNext(MailConnection conn)
        {
            _inboxUidNext.Remove(conn.Account.Id);
        }
    }
}

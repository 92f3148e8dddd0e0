/*
 * Loads a folder's messages into the message list, either from local files or from an IMAP server,
 * and shows, prefetches and flags individual messages. Each folder load, preview and prefetch gets
 * its own cancellation token, held in a shared field and cancelled when the next one starts. Every
 * load also re-checks _current after each await, so a superseded load stops before touching the
 * list. Remote folders fill in stages: the newest batch first, then older batches back to the
 * per-folder limit. Fetched messages go into _textCache and _fullCache, both keyed by CacheKey.
 * Meeting saves are handled here too, sending invitations and cancellations.
 */
using Microsoft.Win32;
using NAudio.Wave;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Search;
using MimeKit;
using System.Text.Json;
using Microsoft.Toolkit.Uwp.Notifications;

namespace TalkMail;

public partial class MainForm : Form
{
    /// <summary>
    /// find drives a server-side search, and findLocal filters local files. _current is set before
    /// any await, so an older load still in flight sees _current != t and stops.
    /// </summary>
    private async Task LoadFolderAsync(FolderTag t, SearchQuery find = null, Func<MimeMessage, bool> findLocal = null, string findDescription = null)
    {
        _folderCancel?.Cancel();
        _previewCancel?.Cancel();
        _folderCancel = new CancellationTokenSource();
        CancellationToken token = _folderCancel.Token;
        // The folder being left is kept so it can be purged after _current moves on.
        FolderTag previous = _current;
        _current = t;
        _findDescription = findDescription;
        _list.Items.Clear();
        _hiddenItems.Clear();
        ClearReader("No message selected.");
        RetitleColumns();
        string name = FolderName(t);
        Text = (name + $" - {(t.IsLocal ? "Local Folders" : t.Conn.Account.Name)} - TalkMail");
        SetStatus("Opening " + name + "...");
        // Purging only happens when leaving a different remote folder. PurgeAsync is not awaited,
        // so it runs alongside the new load rather than before it.
        if (_settings.PurgeOnLeave && previous != null && !previous.IsLocal && previous != t)
        {
            PurgeAsync(previous, true);
        }

        if (t.IsLocal)
        {
            List<Row> result;
            try
            {
                // Local files are read off the UI thread. The token reaches LocalRows, which
                // checks it once per message.
                result = await Task.Run(() => LocalRows(t.Local, findLocal, token), token);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            // During the await, Stop or another folder load may have run; either one means these
            // rows no longer belong in the list.
            if (token.IsCancellationRequested || _current != t)
            {
                return;
            }

            _list.BeginUpdate();
            AddItems(result.Select(MakeItem));
            SortList();
            _list.EndUpdate();
            SelectFirst();
            ShowFolderStatus(t, result.Count, false);
            // The count is spoken only for a find, not for plain folder opening.
            if (findDescription != null)
            {
                ScreenReader.Speak(this, Plural(result.Count, "message") + " found.", true);
            }

            return;
        }

        try
        {
            // A search fetches every match in one go: the server returns UIDs, then summaries for
            // exactly those UIDs, with no batching.
            if (find != null)
            {
                IList<IMessageSummary> found = await t.Conn.RunAsync(async (ImapClient imap) =>
                {
                    await OpenFolder(t.Folder, token);
                    IList<UniqueId> uids = await t.Folder.SearchAsync(find, token);
                    return await t.Folder.FetchAsync(uids, ListRequest, token);
                }, token);
                if (token.IsCancellationRequested || _current != t)
                {
                    return;
                }

                AppendRows(found);
                SelectFirst();
                ShowFolderStatus(t, found.Count, false);
                ScreenReader.Speak(this, Plural(found.Count, "message") + " found.", true);
                return;
            }

            (int total, IList<IMessageSummary> first) = await t.Conn.RunAsync((ImapClient imap) => FetchWindowAsync(t.Folder, t.IsSearch ? null : ListRequest, token), token);
            if (token.IsCancellationRequested || _current != t)
            {
                return;
            }

            // FetchWindowAsync already holds indexes total-FirstBatch through total-1. next is the
            // exclusive upper end of what is still missing, so with total 500 and FirstBatch 50 it
            // is 450.
            int next = Math.Max(0, total - FirstBatch);
            AppendRows(first);
            SelectFirst();
            // The true third argument tells the status that older messages are still coming.
            ShowFolderStatus(t, total, next > 0);
            // floor is the oldest index to load: with total 500 and MessagesPerFolder 200 it is
            // 300. With LaterBatch 100, the loop fetches 350..449 and then 300..349. If
            // MessagesPerFolder is no bigger than FirstBatch, next <= floor and the loop never
            // runs.
            int floor = Math.Max(0, total - _settings.MessagesPerFolder);
            while (next > floor)
            {
                int from = Math.Max(floor, next - LaterBatch);
                int to = next - 1;
                IList<IMessageSummary> more = await t.Conn.RunAsync(async (ImapClient imap) =>
                {
                    await OpenFolder(t.Folder, token);
                    return await t.Folder.FetchAsync(from, to, ListRequest, token);
                }, token);
                if (token.IsCancellationRequested || _current != t)
                {
                    return;
                }

                AppendRows(more);
                // Moving next down to from makes the loop stop once it reaches floor.
                next = from;
            }

            ShowFolderStatus(t, total, false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Failures from a load that another folder has replaced are dropped without logging or
            // messages.
            if (_current == t)
            {
                Log.Error(ex, "LoadFolderAsync");
                SetStatus("Couldn't open " + name + ": " + Friendly(ex));
                ShowError(ex, t.Conn);
            }
        }
    }

    private async Task OpenSelectedFolderAsync()
    {
        // The TalkMail entry at the top of the folder list shows the start page.
        if (_tree.SelectedNode?.Tag is RootTag) ShowStartPage();
        // Reselecting the folder already shown does not reload it.
        if (_tree.SelectedNode?.Tag is not FolderTag t || t == _current) return;
        await LoadFolderAsync(t);
    }

    // MailKit keeps a folder open once it is opened; opening it again for every fetch would be wasted work.
    private static async Task OpenFolder(IMailFolder f, CancellationToken cancel = default)
    {
        // A folder already open read-write is reused; one that is closed or open read-only is
        // opened read-write.
        if (f.IsOpen && f.Access == FolderAccess.ReadWrite) return;
        await f.OpenAsync(FolderAccess.ReadWrite, cancel);
    }

    // Adds rows to the list, newest of the batch first.
    private void AppendRows(IList<IMessageSummary> summaries)
    {
        _list.BeginUpdate();
        // SortList afterwards reorders every row by the list's current sort, old and new together.
        AddItems(summaries.OrderByDescending(s => s.Index).Select(s => MakeItem(new Row(s))));
        SortList();
        _list.EndUpdate();
    }

    private void SelectFirst()
    {
        // SelectionChanged runs even when the list is empty, so the reader and status follow the
        // new contents.
        if (_list.Items.Count > 0) { _list.Items[0].Selected = true; _list.Items[0].Focused = true; }
        SelectionChanged();
    }

    /// <summary>Opens the folder and fetches its newest FirstBatch messages; also says how many it holds.</summary>
    private static async Task<(int, IList<IMessageSummary>)> FetchWindowAsync(IMailFolder folder, FetchRequest? request, CancellationToken token)
    {
        await OpenFolder(folder, token);
        var count = folder.Count;
        if (count == 0) return (0, new List<IMessageSummary>());
        // FetchAsync with -1 as the end index runs to the last message. With 30 messages and
        // FirstBatch 50, from is 0 and all 30 come back.
        var from = Math.Max(0, count - FirstBatch);
        var batch = await folder.FetchAsync(from, -1, request, token);
        return (count, batch);
    }

    // Adds whatever has arrived since the folder was opened, without reloading it.
    private static async Task<IList<IMessageSummary>> OpenAndFetchSinceAsync(FolderTag t, uint highest)
    {
        await OpenFolder(t.Folder);
        var uids = await t.Folder.SearchAsync(SearchQuery.Uids(new UniqueIdRange(new UniqueId(highest + 1), UniqueId.MaxValue)));
        // An IMAP UID range ending in * can still return the highest existing message when its UID
        // is below highest+1, so results are filtered again here.
        var newer = uids.Where(u => u.Id > highest).ToList();
        if (newer.Count == 0) return new List<IMessageSummary>();
        return await t.Folder.FetchAsync(newer, ListRequest);
    }

    /// <summary>A local folder's messages as list rows, read from its files; with match, only the ones it takes. A
    /// row's Uid is only its place here, to tell the rows apart: its File is what names the message.</summary>
    private static List<Row> LocalRows(string folder, Func<MimeMessage, bool>? match = null, CancellationToken token = default)
    {
        var rows = new List<Row>();
        foreach (var item in LocalStore.List(folder))
        {
            // Checked once per file, so Stop or another folder load ends a long read between
            // messages.
            token.ThrowIfCancellationRequested();
            using var m = LocalStore.Load(folder, item.File);
            if (match != null && !match(m)) continue;
            var envelope = new Envelope { Subject = m.Subject, Date = m.Date, MessageId = m.MessageId, InReplyTo = m.InReplyTo };
            envelope.From.AddRange(m.From);
            envelope.To.AddRange(m.To);
            envelope.Cc.AddRange(m.Cc);
            // UniqueIds start at 1, while summary indexes start at 0. Both count only matched
            // rows, so the same file can get a different Uid under a different find.
            rows.Add(new Row(new MessageSummary(rows.Count) { UniqueId = new UniqueId((uint)rows.Count + 1), Envelope = envelope,
                Flags = item.Flags, Size = (uint)LocalStore.SizeOf(folder, item.File), Headers = m.Headers }) { File = item.File, Attach = m.Attachments.Any() });
        }
        return rows;
    }

    /// <summary>View, Stop (Esc in the message list): the folder, the preview and the fetching ahead stop where they are.</summary>
    private void Stop()
    {
        // Each loop and fetch watching these tokens returns quietly, leaving this status in place.
        _folderCancel?.Cancel();
        _previewCancel?.Cancel();
        _prefetchCancel?.Cancel();
        SetStatus("Stopped.");
    }

    private async Task PrefetchAroundAsync(FolderTag t, int index)
    {
        if (t.IsLocal)
        {
            return;
        }

        _prefetchCancel?.Cancel();
        _prefetchCancel = new CancellationTokenSource();
        CancellationToken token = _prefetchCancel.Token;
        // Index 10 gives 10, 11, 12, 9, 13: the chosen message, the two after it, the one before,
        // then one further ahead.
        int[] order = new int[5] { index, index + 1, index + 2, index - 1, index + 3 };
        foreach (int i in order)
        {
            // Checked before each fetch, because the list can change or the folder can be left
            // between awaits.
            if (token.IsCancellationRequested || _current != t || i < 0 || i >= _list.Items.Count)
            {
                continue;
            }

            Row row = (Row)_list.Items[i].Tag;
            string key = CacheKey(t, row);
            if (_textCache.ContainsKey(key))
            {
                continue;
            }

            try
            {
                (MessageView view, MimeMessage message) = await FetchRowAsync(t, row, token);
                Remember(key, view, message);
            }
            catch (OperationCanceledException)
            {
                // Any failure ends the prefetch for the rest of the order; it is logged but not
                // shown.
                return;
            }
            catch (Exception exception)
            {
                Log.Error(exception, "PrefetchAroundAsync");
                return;
            }
        }
    }

    internal async Task SaveAppointmentAsync(Appointment a, Appointment before, IWin32Window owner)
    {
        // Meetings with no attendees, or organised by someone else, are saved locally and send no
        // mail.
        if (!a.IAmOrganizer || a.Attendees.Count == 0)
        {
            Calendar.Save(a);
            ScreenReader.Speak(this, "Saved.", true);
            return;
        }

        // Attendee lists are compared through SamePeople; a new meeting, where before is null,
        // always counts as changed.
        bool changed = before == null
            || before.Title != a.Title
            || before.Location != a.Location
            || before.Start != a.Start
            || before.End != a.End
            || before.AllDay != a.AllDay
            || before.Repeat != a.Repeat
            || before.RepeatUntil != a.RepeatUntil
            || before.Notes != a.Notes
            || !SamePeople(before.Attendees, a.Attendees);

        if (before != null && changed)
        {
            // The sequence rises only when an existing meeting changes; a new one keeps the
            // sequence it already has.
            a.Sequence = before.Sequence + 1;
        }

        // The meeting is saved before any mail is sent, so failed sending still leaves it on the
        // calendar.
        Calendar.Save(a);
        if (!changed)
        {
            ScreenReader.Speak(this, "Saved.", true);
            return;
        }

        MailConnection conn = ConnectionFor(a.AccountId);
        if (conn == null)
        {
            MessageBox.Show(owner, "The meeting is saved, but no invitations went out: there's no email account to send them from.", "TalkMail");
            return;
        }

        // Matching is by email, ignoring case. Before a@x, b@x and now A@X, c@x gives removed =
        // b@x, who gets a CANCEL; everyone still invited gets the REQUEST.
        List<Attendee> removed = before?.Attendees.Where((Attendee old) => !a.Attendees.Any((Attendee now) => string.Equals(now.Email, old.Email, StringComparison.OrdinalIgnoreCase))).ToList() ?? new List<Attendee>();
        bool sent = await SendCalendarMailAsync(conn, Calendar.BuildRequest(a, conn.Account, "REQUEST"), owner);
        if (removed.Count > 0)
        {
            await SendCalendarMailAsync(conn, Calendar.BuildRequest(a, conn.Account, "CANCEL", removed), owner);
        }

        // Only the REQUEST's result decides whether anything is spoken.
        if (sent)
        {
            string text = ((before != null) ? "The update was sent to everyone invited." : $"Meeting request sent to {a.Attendees.Count} {((a.Attendees.Count == 1) ? "person" : "people")} and added to your calendar.");
            ScreenReader.Speak(this, text, true);
        }
    }

    private static async Task SetFlagsAsync(FolderTag t, List<ListViewItem> items, MessageFlags flag, bool on)
    {
        List<Row> list = items.Select((ListViewItem i) => (Row)i.Tag).ToList();
        if (t.IsLocal)
        {
            foreach (Row current in list)
            {
                MessageFlags flags = current.Flags;
                // Turning Seen on for a row flagged Flagged writes Flagged|Seen; turning it off
                // clears just Seen.
                flags = on ? (flags | flag) : (flags & ~flag);
                LocalStore.SetFlags(t.Local, current.File, flags);
            }

            return;
        }

        List<UniqueId> uids = list.Select((Row r) => r.Uid).ToList();
        await t.Conn.RunAsync(async delegate (ImapClient imap)
        {
            await OpenFolder(t.Folder);
            if (on)
            {
                // silent: true asks the server not to send the updated flags back.
                await t.Folder.AddFlagsAsync(uids, flag, silent: true);
            }
            else
            {
                await t.Folder.RemoveFlagsAsync(uids, flag, silent: true);
            }
        });
    }

    private async Task<bool> ShowRowAsync(FolderTag t, Row row, bool markRead = false)
    {
        // The same message is already in the reader, with no encoding override, so nothing is
        // fetched; only marking read remains.
        if (row.Uid == _shownUid && _readerHasMessage && _encoding == null)
        {
            if (markRead)
            {
                MarkRead(row.Uid);
            }

            return true;
        }

        // Any prefetch is cancelled before the chosen message is loaded.
        _prefetchCancel?.Cancel();
        string key = CacheKey(t, row);
        // A fetch happens when no text is cached, or when an encoding override needs the full
        // message and it isn't cached.
        if (!_textCache.TryGetValue(key, out MessageView view) || (_encoding != null && !_fullCache.ContainsKey(key)))
        {
            _previewCancel?.Cancel();
            _previewCancel = new CancellationTokenSource();
            CancellationToken token = _previewCancel.Token;
            try
            {
                // With an encoding override on a remote folder, the whole message is downloaded
                // and Remember caches it, so the step below can re-decode it.
                if (_encoding != null && !t.IsLocal)
                {
                    MimeMessage message = await t.Conn.RunAsync(async (ImapClient imap) =>
                    {
                        await OpenFolder(t.Folder, token);
                        return await t.Folder.GetMessageAsync(row.Uid, token);
                    }, token);
                    Remember(key, MessageView.From(message), message);
                    view = _textCache[key];
                }
                else
                {
                    (MessageView fetched, MimeMessage message) = await FetchRowAsync(t, row, token);
                    Remember(key, fetched, message);
                    view = fetched;
                }
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            catch (Exception exception)
            {
                Log.Error(exception, "ShowRowAsync");
                SetStatus("Couldn't load the message: " + Friendly(exception));
                return false;
            }

            // The fetched message stays cached, but it is shown only if the folder and the
            // selected row are still the ones asked for.
            if (token.IsCancellationRequested || _current != t || SelectedRow != row)
            {
                return false;
            }
        }

        if (_encoding != null && _fullCache.TryGetValue(key, out var value))
        {
            // The cached full message is decoded again with the chosen encoding.
            view = MessageView.From(value, _encoding);
        }

        ShowMessage(view);
        // Recording the shown Uid lets the next call for this row skip the fetch.
        _shownUid = row.Uid;
        if (markRead)
        {
            MarkRead(row.Uid);
        }

        return true;
    }
}

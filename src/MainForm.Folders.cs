namespace TalkMail;

public partial class MainForm
{
    #region Folder commands (New, Rename, Delete, Move, Copy)

    /// <summary>
    /// File, New, Folder: asks for the name and where the folder goes — the top of Local Folders or of an account, or
    /// inside a folder (the one selected, to start with) — makes it, and gives it back, or null when you cancel.
    /// </summary>
    private async Task<FolderTag?> NewFolderAsync(IWin32Window owner)
    {
        var name = InputDialog.Ask(owner, "New Folder", "Folder &name:")?.Trim() ?? "";
        if (name.Length == 0) return null;
        var places = new List<(object? Tag, string Label)> { (null, "Local Folders (the top)") };
        places.AddRange(AccountNodes().Select(n => (n.Tag, ((MailConnection)n.Tag).Account.Name + " (the top)")));
        places.AddRange(AllFolders().Select(f => ((object?)f.Folder, f.Label)));
        var at = PickDialog.Pick(owner, "New Folder", "Make " + name + " &inside:", places.Select(p => p.Label).ToList(),
            Math.Max(0, places.FindIndex(p => p.Tag != null && p.Tag == _tree.SelectedNode?.Tag)));
        if (at < 0) return null;
        var inside = places[at].Tag as FolderTag;
        var conn = places[at].Tag as MailConnection ?? inside?.Conn;
        if (conn == null)
        {
            var local = inside == null ? name : Path.Combine(inside.Local!, name);
            LocalStore.CreateFolder(local);
            FillLocalNode();
            return LocalNode(local)?.Tag as FolderTag;
        }
        var made = await conn.RunAsync(async imap =>
            (await (inside?.Folder ?? imap.GetFolder(imap.PersonalNamespaces[0])).CreateAsync(name, true)).FullName);
        await RefreshFoldersAsync(conn);
        return FoldersOf(conn).FirstOrDefault(f => f.Folder!.FullName == made);
    }

    private async Task RenameFolderAsync()
    {
        var tag = SelectedFolderTag();
        if (tag == null) { ScreenReader.Speak(this, "Choose a folder in the folder list first.", true); return; }
        var was = FolderName(tag);
        if (IsBuiltIn(tag))
        {
            MessageBox.Show(this, was + " is one of TalkMail's own folders, so it can't be renamed.", "Rename Folder");
            return;
        }
        var name = InputDialog.Ask(this, "Rename Folder", "New &name:", tag.IsLocal ? Path.GetFileName(tag.Local) : tag.Folder.Name)?.Trim() ?? "";
        if (name.Length == 0) return;

        if (tag.IsLocal)
        {
            LocalStore.RenameFolder(tag.Local, name);
            // The renamed folder keeps its parent directory, so this path finds its new node.
            var local = Path.Combine(Path.GetDirectoryName(tag.Local) ?? "", name);
            if (_current == tag) _current = null;
            FillLocalNode(local);
            await OpenSelectedFolderAsync();
        }
        else
        {
            await tag.Conn.RunAsync(async imap =>
            {
                // The folder is closed before the rename when it's open.
                if (tag.Folder.IsOpen) await tag.Folder.CloseAsync();
                // A folder with no parent is renamed at the top of the first personal namespace.
                var parent = tag.Folder.ParentFolder ?? imap.GetFolder(imap.PersonalNamespaces[0]);
                await tag.Folder.RenameAsync(parent, name);
            });
            if (_current == tag) _current = null;
            // RenameAsync updates FullName, so the refreshed tree can select the folder under its
            // new name.
            await RefreshFoldersAsync(tag.Conn, tag.Folder.FullName);
        }
        ScreenReader.Speak(this, "Folder renamed to " + name + ".", true);
        _tree.Focus();
    }

    private async Task DeleteFolderAsync()
    {
        var tag = _tree.SelectedNode?.Tag as FolderTag;
        if (tag == null) { ScreenReader.Speak(this, "Choose a folder in the folder list first.", true); return; }
        var name = FolderName(tag);

        if (IsBuiltIn(tag))
        {
            MessageBox.Show(this, name + " is one of TalkMail's own folders, so it can't be deleted.", "Delete Folder");
            return;
        }

        if (tag.IsLocal)
        {
            // The messages of a local folder go to Deleted Items rather than being lost with it.
            var held = LocalStore.Count(tag.Local);
            if (MessageBox.Show(this, held == 0
                    ? "Are you sure you want to delete the folder " + name + "?"
                    : $"Are you sure you want to delete the folder {name} and the {Plural(held, "message")} in it? They go to Deleted Items.",
                "Delete Folder", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

            foreach (var item in LocalStore.List(tag.Local))
                LocalStore.Move(tag.Local, item.File, "Deleted Items");
            LocalStore.DeleteFolder(tag.Local);
            if (_current == tag) _current = null;
            FillLocalNode("Inbox");
            SetStatus("Folder " + name + " deleted.");
            ScreenReader.Speak(this, "Folder " + name + " deleted.", true);
            _tree.Focus();
            return;
        }

        // IMAP won't delete a folder that still has folders inside it
        var insideFolder = FoldersOf(tag.Conn).Where(f =>
            f.Folder.FullName.StartsWith(tag.Folder.FullName + tag.Folder.DirectorySeparator, StringComparison.Ordinal)).ToList();
        if (insideFolder.Count > 0)
        {
            MessageBox.Show(this, name + " has " + (insideFolder.Count == 1 ? "a folder" : insideFolder.Count + " folders")
                + " inside it: " + string.Join(", ", insideFolder.Select(FolderName))
                + ". Delete or move those first, then delete " + name + ".", "Delete Folder");
            return;
        }

        // Messages in a folder are gone for good once it goes, so ask first, saying how many
        // would be lost.
        var count = await tag.Conn.RunAsync(async imap =>
        {
            // An open folder already knows its count. Only a closed folder has to ask the server
            // for it.
            if (!tag.Folder.IsOpen) await tag.Folder.StatusAsync(MailKit.StatusItems.Count);
            return tag.Folder.Count;
        });
        var warning = count == 0 ? "Are you sure you want to delete the folder " + name + "? It's empty."
            : $"Are you sure you want to delete the folder {name} and the {Plural(count, "message")} in it for good?" +
              " This can't be undone. To keep the messages, move them to another folder first.";
        if (MessageBox.Show(this, warning, "Delete Folder",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

        await tag.Conn.RunAsync(async imap =>
        {
            if (tag.Folder.IsOpen) await tag.Folder.CloseAsync();
            await tag.Folder.DeleteAsync();
        });
        // The list and reader are cleared only when they were showing the deleted folder.
        if (_current == tag) { _current = null; _list.Items.Clear(); ClearReader("No message selected."); }
        // The Inbox is selected before the refresh so the deleted folder's node isn't the
        // selection. When there's no Inbox node, the current selection is kept.
        _tree.SelectedNode = InboxNode(tag.Conn) ?? _tree.SelectedNode;
        await RefreshFoldersAsync(tag.Conn);
        SetStatus("Folder " + name + " deleted.");
        ScreenReader.Speak(this, "Folder " + name + " deleted.", true);
        _tree.Focus();
    }

    /// <summary>
    /// Asks where to put the folder — somewhere else in the list, or the top level — and moves or
    /// copies it there, together with everything inside it. A folder can't be moved from one account
    /// to another: an IMAP server won't carry a folder across.
    /// </summary>
    private async Task MoveOrCopyFolderAsync(bool copy)
    {
        var tag = SelectedFolderTag();
        if (tag == null) { ScreenReader.Speak(this, "Choose a folder in the folder list first.", true); return; }
        var name = FolderName(tag);
        // Built-in folders can be copied but never moved.
        if (!copy && IsBuiltIn(tag))
        {
            MessageBox.Show(this, name + " is one of TalkMail's own folders, so it can't be moved.", "Move Folder");
            return;
        }

        // Local folders go to local folders, mail folders to mail folders — the two can't trade places
        var others = (tag.IsLocal ? LocalFolderTags() : FoldersOf(tag.Conn)).Where(f => f != tag).ToList();
        var choices = new List<string> { (tag.IsLocal ? "Local Folders" : tag.Conn.Account.Name) + " (the top)" };
        choices.AddRange(others.Select(FolderName));
        var index = PickDialog.Pick(this, copy ? "Copy Folder" : "Move Folder",
            "&" + (copy ? "Copy" : "Move") + " the folder " + name + " into:", choices, 0);
        if (index < 0) return;
        // Entry 0 is the top level, so every other entry is one past its place in others.
        var into = index == 0 ? null : others[index - 1];

        if (tag.IsLocal)
        {
            var leaf = Path.GetFileName(tag.Local);
            // A local folder moved or copied to the top level is just its own name.
            var destination = into == null ? leaf : Path.Combine(into.Local, leaf);
            if (copy)
            {
                LocalStore.CreateFolder(destination);
                // The copy takes the messages in this folder itself.
                foreach (var item in LocalStore.List(tag.Local))
                    LocalStore.Copy(tag.Local, item.File, destination);
            }
            else Directory.Move(LocalStore.DirOf(tag.Local), LocalStore.DirOf(destination));
            if (_current == tag) _current = null;
            FillLocalNode(destination);
        }
        else
        {
            // On the server a move is a rename under the new parent; a copy makes the folder there
            // and copies every message into it.
            var select = await tag.Conn.RunAsync(async imap =>
            {
                var parent = into?.Folder ?? imap.GetFolder(imap.PersonalNamespaces[0]);
                if (!copy)
                {
                    if (tag.Folder.IsOpen) await tag.Folder.CloseAsync();
                    // A move keeps the folder's name and only changes its parent.
                    await tag.Folder.RenameAsync(parent, tag.Folder.Name);
                    return tag.Folder.FullName;
                }
                var made = await parent.CreateAsync(tag.Folder.Name, true)
                    ?? throw new InvalidOperationException("The server didn't make the folder.");
                // The source is opened read-only, since copying leaves it unchanged.
                await tag.Folder.OpenAsync(MailKit.FolderAccess.ReadOnly);
                var uids = await tag.Folder.SearchAsync(MailKit.Search.SearchQuery.All);
                // An empty folder only needs the folder made, with nothing to copy.
                if (uids.Count > 0) await tag.Folder.CopyToAsync(uids, made);
                return made.FullName;
            });
            if (_current == tag) _current = null;
            await RefreshFoldersAsync(tag.Conn, select);
        }
        ScreenReader.Speak(this, copy ? "Folder copied." : "Folder moved.", true);
        _tree.Focus();
    }

    /// <summary>
    /// Compacting removes the deleted messages for good: each mail folder on the server is asked to
    /// take them out. Local folders are left as they are.
    /// </summary>
    private async Task CompactAsync(bool all)
    {
        var selected = all ? null : SelectedFolderTag();
        // Local folders are never compacted. When the selection is local or there's none, nothing
        // is purged, yet the status still reports the folder as compacted.
        var targets = all
            ? AllFolders().Select(f => f.Folder).Where(f => !f.IsLocal).ToList()
            : selected != null && !selected.IsLocal ? new List<FolderTag> { selected } : new List<FolderTag>();

        var failed = 0;
        foreach (var t in targets)
        {
            // A folder that fails is logged, counted and the rest still get purged.
            try { await PurgeAsync(t, quiet: true); } catch (Exception ex) { Log.Error(ex, "CompactAsync"); failed++; }
        }
        var said = failed > 0 ? Plural(failed, "folder") + " couldn't be compacted." : all ? "All folders compacted." : "Folder compacted.";
        SetStatus(said);
        ScreenReader.Speak(this, said, true);
    }

    private async Task PurgeAsync(FolderTag t, bool quiet = false)
    {
        if (t.IsLocal) return;

        await t.Conn.RunAsync(async imap =>
        {
            await OpenFolder(t.Folder);
            await t.Folder.ExpungeAsync();
        });
        if (!quiet) ScreenReader.Speak(this, "Deleted messages purged.", true);
    }

    #endregion

    #region Go to folder, Go to Inbox, next folder with unread

    /// <summary>
    /// A list of every folder in every account, and Local Folders, to pick one and go to it.
    /// </summary>
    private void GoToFolder()
    {
        var folders = AllFolders();
        var current = _current == null ? -1 : folders.FindIndex(f => f.Folder == _current);
        var choices = folders.Select(f =>
        {
            if (f.Folder.IsLocal || !_settings.GoToFolderByEmail) return f.Label;
            var acct = f.Folder.Conn.Account;
            return (string.IsNullOrWhiteSpace(acct.Email) ? acct.Name : acct.Email.Trim()) + ": " + FolderName(f.Folder);
        }).ToList();
        // When the open folder isn't in the list, the picker starts on the first entry.
        var picked = PickDialog.Pick(this, "Go to Folder", "&Folders:", choices, Math.Max(0, current));
        if (picked < 0) return;

        GoToFolder(folders[picked].Folder);
    }

    /// <summary>Moves to a folder and opens it, with no pause.</summary>
    private void GoToFolder(FolderTag t)
    {
        var node = NodeFor(t);
        if (node == null) return;
        _tree.SelectedNode = node;
        // The folder is loaded straight away below, so the timer is stopped rather than left to
        // open it a second time.
        _folderTimer.Stop();
        // This isn't awaited, so focus moves to the message list at once.
        LoadFolderAsync(t);
        _list.Focus();
    }

    /// <summary>
    /// Moves to the Inbox — the current account's when there is one, otherwise the first Inbox
    /// found, and Local Folders' Inbox when no account has one.
    /// </summary>
    private void GoToInbox()
    {
        var active = _current?.Conn ?? SelectedConnection;
        // POP accounts have no server Inbox node, so they fall through to the first account's
        // first folder and then to Local Folders' Inbox.
        var node = active != null && !active.Account.Pop3 ? InboxNode(active) : null;
        if (node == null) node = AccountNodes()
            .Select(a => a.Nodes.Count > 0 ? a.Nodes[0] : null).FirstOrDefault(n => n != null) ?? LocalNode("Inbox");
        if (node?.Tag is FolderTag t) GoToFolder(t);
    }

    /// <summary>Goes to the next folder that has unread mail, around the list.</summary>
    private void NextUnreadFolder()
    {
        var folders = AllFolders();
        var current = _current == null ? -1 : folders.FindIndex(f => f.Folder == _current);
        for (int step = 1; step <= folders.Count; step++)
        {
            // Adding folders.Count keeps the index from going negative when nothing is open
            // (current = -1 starts at folder 0). Example: with 5 folders and folder 3 open, the
            // steps visit 4, 0, 1, 2 and finally 3 itself. With no folders the loop doesn't run.
            var candidate = folders[(current + step + folders.Count) % folders.Count];
            var node = NodeFor(candidate.Folder);
            if (node == null || UnreadIn(node) <= 0) continue;
            GoToFolder(candidate.Folder);
            ScreenReader.Speak(this, node.Text, true);
            return;
        }
        ScreenReader.Speak(this, "There are no more unread folders.", true);
    }

    #endregion

    #region Other mail folders (every mail server folder besides the Inbox's)

    /// <summary>
    /// Only ordinary folders are watched. The Inbox, folders that can't be selected, folders that
    /// don't exist, special-use folders, and names in NotWatchedNames are left out. The names are
    /// compared in lower case.
    /// </summary>
    private static bool Watched(MailKit.IMailFolder f) =>
        !f.Attributes.HasFlag(MailKit.FolderAttributes.Inbox) &&
        !f.Attributes.HasFlag(MailKit.FolderAttributes.NoSelect) &&
        !f.Attributes.HasFlag(MailKit.FolderAttributes.NonExistent) &&
        (f.Attributes & (MailKit.FolderAttributes.All | MailKit.FolderAttributes.Archive |
                         MailKit.FolderAttributes.Drafts | MailKit.FolderAttributes.Flagged |
                         MailKit.FolderAttributes.Important | MailKit.FolderAttributes.Junk |
                         MailKit.FolderAttributes.Sent | MailKit.FolderAttributes.Trash)) == 0 &&
        !f.FullName.Equals("INBOX", StringComparison.OrdinalIgnoreCase) &&
        !NotWatchedNames.Contains(f.Name.ToLowerInvariant());

    /// <summary>
    /// Asks the server how many messages its other folders hold and returns the ones that grew since
    /// the last look. The first look only records where each folder stands, so turning the setting
    /// on doesn't announce every folder separately at the next check. A folder that's open just now
    /// is skipped. Nothing here is filed or changed on the server.
    /// </summary>
    private async Task<List<(string Key, string Name, int Count)>> CheckServerFoldersAsync(MailConnection conn)
    {
        var acct = conn.Account.Id;

        // Every folder's standing comes back with the folder list itself.
        var counts = await conn.RunAsync(async imap =>
        {
            var result = new List<(string Code, string Name, uint UidNext, int Unread)>();
            // The counts arrive together with the folder list, so no folder needs to be asked
            // separately.
            foreach (var folder in (await imap.GetFoldersAsync(imap.PersonalNamespaces[0],
                         MailKit.StatusItems.UidNext | MailKit.StatusItems.Unread))
                     .Where(Watched))
            {
                // A folder that's open just now is in the middle of being read
                if (!folder.IsOpen) result.Add((folder.FullName, MessageText.FolderName(folder),
                    folder.UidNext?.Id ?? 0, folder.Unread));
            }
            return result;
        });

        var grown = new List<(string Key, string Name, int Count)>();
        foreach (var (code, name, uidNext, unread) in counts)
        {
            // The account id and the folder's full name are joined by a newline so that two
            // accounts with folders of the same name keep separate readings.
            var key = acct + "\n" + code;
            // A folder with no earlier reading is only recorded, never reported. A rise in only
            // one of the two readings reports nothing, because unread alone also goes up when mail
            // is marked unread.
            if (_folderState.TryGetValue(key, out var was) && uidNext > was.UidNext && unread > was.Unread)
            {
                // How many arrived is how far both readings reach: every message numbered above the
                // UID the folder opened on is new, and so is the unread count net of what was read
                // elsewhere meanwhile — the smaller of the two is what's certain.
                int arrived = (int)Math.Min(uidNext - was.UidNext, (uint)(unread - was.Unread));
                // This key has the "imap:account:folder" form that FolderByCode looks up. The
                // grouping of filed and server folders further down relies on that form too.
                var liveKey = "imap:" + acct + ":" + code;
                var label = FolderByCode(liveKey) is FolderTag live ? FolderName(live) : name;
                grown.Add((liveKey, label, arrived));
                if (FolderByCode(liveKey) is FolderTag t && NodeFor(t) is TreeNode node) SetUnread(node, unread);
            }
            // This is stored on every look, including the first, so the next check compares
            // against this one.
            _folderState[key] = (uidNext, unread);
        }
        return grown;
    }

    #endregion

    #region Checking for mail

    private async Task CheckMailAsync(bool manual, bool send = false, bool receive = true, MailConnection only = null)
    {
        if (_connections.Count == 0) return;

        // Working offline means sending and receiving is switched off — but when the person asks
        // directly, offer to go online first.
        if (_settings.WorkOffline)
        {
            // Automatic checks stop here silently while offline. Only a check the person started
            // offers to go online.
            if (!manual) return;
            if (MessageBox.Show(this, "TalkMail is working offline. Do you want to go online and send and receive?",
                    "TalkMail", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            await ToggleOfflineAsync();
        }

        // A check asked for while one is running is not started alongside it. It is folded into
        // one later run, and any request to send along the way is kept.
        if (_checking) { _checkAgain = true; _checkAgainSend |= send; return; }
        _checking = true;
        // Each check starts with an empty tally of what the rules filed, and the finally block
        // drops it again.
        lock (_filedLock) _filedNew = new Dictionary<string, int>();

        // Automatic checks only play the check sounds when the settings ask for them
        var sounds = manual || _settings.CheckSoundsOnAutomatic;
        try
        {
            if (sounds) Sounds.Play(SoundEvent.CheckStarted, _settings);
            if (manual)
            {
                SetStatus("Checking for new mail...");
                if (_settings.SayCheckProgress) ScreenReader.Speak(this, receive ? "Sending and receiving." : "Sending.", true);
            }

            var problems = new List<string>();

            // The Outbox goes first.
            int sentCount = 0;
            if (send)
            {
                var (sentNow, sendProblems) = await SendOutboxAsync(only);
                sentCount = sentNow;
                problems.AddRange(sendProblems);
            }
            // A send-only check returns from inside the try, so the finally block still resets the
            // checking state.
            if (!receive)
            {
                if (sentCount > 0) { SetStatus(Plural(sentCount, "message") + " sent."); ScreenReader.Speak(this, Plural(sentCount, "message") + " sent.", true); }
                else if (problems.Count == 0)
                {
                    SetStatus("There was nothing in the Outbox to send.");
                    if (manual && _settings.SayCheckProgress) ScreenReader.Speak(this, "Nothing to send.", true);
                }
                if (problems.Count > 0) ReportProblems(problems, manual);
                return;
            }

            var news = new List<string>();
            var serverFolders = new List<(string, string, int)>();
            var startup = new List<string>();
            int total = 0;

            // Every account is checked at once, so one account's server being slow or unreachable
            // doesn't hold the rest up.
            await Task.WhenAll(_connections.ToList().Where(c => only == null ? c.Account.IncludeInSendReceive : c == only).Select(async conn =>
            {
                try
                {
                    if (conn.Account.Pop3)
                    {
                        // POP has one inbox and no folders on the server
                        var got = await conn.PopReceiveAsync();
                        _settings.Save();
                        var kept = await ApplyRulesLocalAsync(conn, got);
                        if (kept > 0) { total += kept; news.Add(InboxNews(kept, conn)); }
                        LocalFolderChanged("Inbox");
                        return;
                    }

                    var (first, newUids, unread) = await CheckInboxAsync(conn);

                    // Rules work over what just arrived, on the server, before anyone hears about it —
                    // a message that moves can't be announced as arriving here
                    if (newUids.Count > 0)
                    {
                        var left = await ApplyRulesImapAsync(conn, null, newUids,
                            _settings.Rules.Where(r => r.Enabled).ToList(), blocked: true);
                        // Rules moved some of the new messages away, so the unread count is read
                        // again to leave those out.
                        if (left.Count != newUids.Count) (_, _, unread) = await CheckInboxAsync(conn);
                        newUids = left;
                    }

                    SetUnread(InboxNode(conn), unread);

                    // This glances at every other mail folder as well, but only when the person has
                    // turned that on.
                    if (_settings.FolderMailAlerts)
                    {
                        try { serverFolders.AddRange(await CheckServerFoldersAsync(conn)); }
                        catch (Exception ex) { Log.Info("Couldn't look at " + conn.Account.Name + "'s other folders: " + ex.Message); }
                    }

                    // The unread total is only spoken on an account's first check, and only when
                    // there's no new mail to announce instead.
                    if (first && unread > 0) startup.Add($"{unread} unread in {conn.Account.Name}");
                    if (newUids.Count > 0)
                    {
                        total += newUids.Count;
                        news.Add(InboxNews(newUids.Count, conn));

                        // Show the new messages when this Inbox is the folder that's open
                        var open = _current;
                        // New messages are added to the list only when the folder on screen is
                        // this account's Inbox.
                        if (open != null && !open.IsLocal && open.Conn == conn &&
                            IsInbox(open)) await AddNewMessagesAsync(open);
                    }
                }
                catch (Exception ex) { Log.Error(ex, "CheckMailAsync"); problems.Add(conn.Account.Name + ": " + Friendly(ex)); }
            }));

            var sent = sentCount > 0 ? Plural(sentCount, "message") + " sent. " : "";

            Log.Info($"Mail check ({(manual ? "manual" : "automatic")}): {total} new in Inbox{(news.Count > 0 ? " (" + string.Join(", ", news) + ")" : "")}, " +
                $"{serverFolders.Count} other folders with new mail{(startup.Count > 0 ? ", first check: " + string.Join(", ", startup) : "")}{(problems.Count > 0 ? ", problems: " + problems.Count : "")}");

            // Folders the rules filed new mail into and folders that gained mail on the server,
            // each counted once.
            var grown = (_settings.FolderMailAlerts ? FiledFolders() : new List<(string, string, int)>()).Concat(serverFolders)
                .GroupBy(f => f.Item1).Select(g => (g.Key, g.First().Item2, g.Max(f => f.Item3))).ToList();

            if (total > 0 || grown.Count > 0)
            {
                Sounds.Play(grown.Count > 0 ? SoundEvent.FolderMail : SoundEvent.NewMail, _settings);
                var detail = new List<string> { "New mail." };
                detail.AddRange(news.Select(n => n + "."));
                detail.AddRange(grown.Select(f => Plural(f.Item3, "new message") + " in " + f.Item2 + "."));
                var status = sent + string.Join(" ", detail);
                SetStatus(status);
                // New mail in other folders is always announced. New mail in the Inbox alone is
                // announced only when SpeakNewMail is on or the check was manual.
                if (_settings.SpeakNewMail | manual || grown.Count > 0) AnnounceNewMail(status, grown);
            }
            else if (startup.Count > 0)
            {
                Sounds.Play(SoundEvent.NewMail, _settings);
                var status = sent + string.Join(", ", startup) + ".";
                SetStatus(status);
                if (_settings.SpeakNewMail) AnnounceNewMail(status, new List<(string, string, int)>());
            }
            else
            {
                // The finished sound and "No new mail" are held back when any account had a
                // problem, so that problem reports aren't drowned out.
                if (sounds && problems.Count == 0) Sounds.Play(SoundEvent.CheckFinished, _settings);
                if (problems.Count == 0) SetStatus(sent + $"No new mail. Checked at {DateTime.Now:t}.");
                if (manual && problems.Count == 0 && _settings.SayCheckProgress) ScreenReader.Speak(this, sent + "No new mail.", true);
            }
            if (problems.Count > 0) ReportProblems(problems, manual);
        }
        finally { _checking = false; lock (_filedLock) _filedNew = null; }
        // This runs only after the finally block has cleared _checking, so the re-run isn't turned
        // away. It always runs as an automatic check.
        if (_checkAgain) { _checkAgain = false; var again = _checkAgainSend; _checkAgainSend = false; await CheckMailAsync(false, send: again); }
    }

    #endregion
}

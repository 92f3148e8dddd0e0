/*
 * Unsubscribes from a mailing list using the List-Unsubscribe header links, then offers to block
 * the sender. One-click HTTPS is tried first, then a mailto email, then opening the web page in
 * the browser. The file also defines the tags that folder tree nodes carry and the Row model
 * behind each message-list item. RowSorter orders list items either by conversation or by the
 * chosen column, reading the form's settings on every comparison. WebKeyFilter watches key-downs
 * aimed at the web view and passes them to RunWebKey, which either keeps them for the page or
 * routes them to the program's own commands.
 */
using System.Collections;
using System.Text.RegularExpressions;
using MailKit;
using MimeKit;

namespace TalkMail;

/// <summary>The TalkMail window: folder list, message list, reading pane, and a toolbar.</summary>
public partial class MainForm : Form
{
    private async Task UnsubscribeAsync()
    {
        var msg = await GetFullAsync();
        if (msg is null) { ScreenReader.Speak(this, "Choose a message first."); return; }

        var links = Regex.Matches(msg.Headers["List-Unsubscribe"] ?? "", @"<([^>]+)>")
                         .Cast<Match>().Select(x => x.Groups[1].Value.Trim()).ToList();
        // An https link is preferred over an http one.
        var web = links.FirstOrDefault(l => l.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                  ?? links.FirstOrDefault(l => l.StartsWith("http://", StringComparison.OrdinalIgnoreCase));
        var mail = links.FirstOrDefault(l => l.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase));
        // One-click applies only to an https link, and only when List-Unsubscribe-Post contains
        // "One-Click" in any case.
        var oneClick = web is not null && web.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            && (msg.Headers["List-Unsubscribe-Post"] ?? "").Contains("One-Click", StringComparison.OrdinalIgnoreCase);

        var sender = msg.From.Mailboxes.FirstOrDefault();
        // The label is "Name (address)", or the bare address when the name is blank, or "this
        // sender" when From has no mailbox.
        var who = sender is null ? "this sender" : string.IsNullOrWhiteSpace(sender.Name) ? sender.Address : $"{sender.Name} ({sender.Address})";

        if (web is null && mail is null)
        {
            ScreenReader.Speak(this, "This message doesn't say how to unsubscribe. Look for an unsubscribe link at the end of the message, or block the sender with Ctrl+Shift+K.");
            return;
        }

        // Describes the first route that will be tried. Later routes still run as fallbacks if an
        // earlier one fails.
        var how = oneClick ? "TalkMail will tell them straight away."
            : mail is not null ? "TalkMail will send them an unsubscribe email from your account."
            : "Their unsubscribe page will open in your web browser.";
        if (MessageBox.Show(this, $"Unsubscribe from mail sent by {who}?\r\n\r\n{how}", "Unsubscribe",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        // done records whether any route worked. mailProblem keeps the friendly reason a send
        // failed, for the final error message.
        var done = false;
        string? mailProblem = null;

        if (oneClick)
        {
            try
            {
                // The body is the url-encoded form field List-Unsubscribe=One-Click.
                using var content = new FormUrlEncodedContent(new[] { new KeyValuePair<string, string>("List-Unsubscribe", "One-Click") });
                using var reply = await UnsubscribeHttp.PostAsync(web!, content);
                // A non-success status is only logged, and the code then falls through to the
                // mailto and web routes.
                done = reply.IsSuccessStatusCode;
                if (done) { ScreenReader.Speak(this, $"Unsubscribed from {who}."); } else { Log.Info($"One-click unsubscribe answered {(int)reply.StatusCode}"); }
            }
            catch (Exception ex) { Log.Error(ex, nameof(UnsubscribeAsync)); }
        }

        if (!done && mail is not null)
        {
            // Sends from the current folder's account, or from DefaultSendingAccount when no
            // folder is current. With neither, the mail route is skipped.
            var conn = _current?.Conn ?? DefaultSendingAccount();
            if (conn is not null)
            {
                var target = mail["mailto:".Length..];
                var to = Uri.UnescapeDataString(target.Split('?')[0]);
                var query = target.Contains('?') ? target[(target.IndexOf('?') + 1)..] : "";
                var email = new MimeMessage();
                email.From.Add(new MailboxAddress(conn.Account.DisplayName, conn.Account.Email));
                try
                {
                    email.To.Add(MailboxAddress.Parse(to));
                    // Subject and body come from the mailto query. Each falls back to
                    // "unsubscribe" when it is absent or empty.
                    email.Subject = Param("subject", ref query) is { Length: > 0 } s ? s : "unsubscribe";
                    email.Body = new TextPart("plain") { Text = Param("body", ref query) is { Length: > 0 } b ? b : "unsubscribe" };
                    await conn.SendAsync(email);
                    done = true;
                    ScreenReader.Speak(this, $"Unsubscribe email sent to {who}.");
                }
                catch (Exception ex) { Log.Error(ex, nameof(UnsubscribeAsync)); mailProblem = Friendly(ex); SetStatus($"The unsubscribe email wasn't sent: {mailProblem}"); }
            }
        }

        if (!done && web is not null)   // one we can't do behind your back — open it
        {
            OpenLink(web);
            done = true;
        }

        if (!done)
        {
            // This is reached only when there is no web link and the mailto route was missing, had
            // no account, or failed. Any web link would have set done above.
            ShowError(new InvalidOperationException($"TalkMail couldn't unsubscribe you" +
                (mailProblem is not null ? $", because the unsubscribe email couldn't be sent: {mailProblem}" : ".") +
                " Look for an unsubscribe link at the end of the message."));
            return;
        }

        // Offer to block the sender too, so the next mail doesn't come straight back.
        // Skipped when we know they're already blocked.
        if (sender is not null && !_settings.BlockedSenders.Contains(sender.Address, StringComparer.OrdinalIgnoreCase)
            && MessageBox.Show(this, $"Do you also want to block {sender.Address}, so any more mail from them goes " +
                    "straight to Deleted Items?", "Unsubscribe", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) == DialogResult.Yes)
            await BlockSenderAsync();
    }

    /// <summary>
    /// The tag on a folder tree node. Local holds a local folder's name, and Conn holds the
    /// connection for an account folder.
    /// </summary>
    private sealed class FolderTag
    {
        public MailConnection? Conn { get; init; }      // null for local folders
        public IMailFolder? Folder { get; init; }
        public string? Local { get; init; }
        public bool IsLocal => Local is not null;
        /// <summary>Find results load into the folder searched (LoadFolderAsync's find), so no tag stands for a search.</summary>
        public bool IsSearch => false;
        /// <summary>A folder of a mail account, which sends and keeps mail on its server; local folders have none.</summary>
        public bool CanSendFrom => Conn is not null;
        /// <summary>
        /// Local folders share the id "local".
        /// </summary>
        public string AccountId => Conn?.Account.Id ?? "local";
    }

    /// <summary>
    /// A memberless marker, so a node is recognised by the type of its tag.
    /// </summary>
    private sealed class RootTag { }

    /// <summary>The first-level entries of Local Datafiles (the built-ins, then each file), for
    /// telling a folder apart from a file. A string path can't carry that — a folder name could
    /// collide with a path.</summary>
    private sealed class LocalRootTag { }

    /// <summary>
    /// Stops the timer so it fires once per start. The message is marked read only if it is still
    /// the selected row, so moving on before the tick leaves it unread.
    /// </summary>
    private void OnMarkReadTimer(object sender, EventArgs e)
    {
        _markReadTimer.Stop();
        if (_shownUid is UniqueId uniqueId && SelectedRow?.Uid == uniqueId)
        {
            MarkRead(uniqueId);
        }
    }

    /// <summary>
    /// Searches depth-first through the items and their submenus, returning the first enabled item
    /// whose shortcut equals keys exactly. A disabled item is skipped, but its submenu is still
    /// searched.
    /// </summary>
    internal static ToolStripMenuItem? FindShortcut(ToolStripItemCollection items, Keys keys)
    {
        foreach (ToolStripMenuItem toolStripMenuItem in items.OfType<ToolStripMenuItem>())
        {
            if (toolStripMenuItem.ShortcutKeys == keys && toolStripMenuItem.Enabled)
            {
                return toolStripMenuItem;
            }
            ToolStripMenuItem? found = FindShortcut(toolStripMenuItem.DropDownItems, keys);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    private async void OnCheckForUpdates(object sender, EventArgs e)
    {
        // The check runs only when the user's setting allows it.
        if (_settings.CheckForUpdates)
        {
            await QuietUpdateCheckAsync();
        }
    }

    private void OnOfferPendingUpdate(object sender, EventArgs e)
    {
        OfferPendingUpdate();
    }

    /// <summary>A toolbar button, reachable by Alt and its letter as well, and by the keys
    /// the description names.</summary>
    private void AddToolbarButton(string text, Keys letter, string description, Func<Task> action)
    {
        // The accessible name drops the mnemonic ampersand, so "&Reply" becomes "Reply".
        Button button = new()
        {
            Text = text,
            AutoSize = true,
            AccessibleName = text.Replace("&", ""),
            AccessibleDescription = $"Alt+{letter}, or {description}",
            TabStop = true
        };
        // A click runs the action through RunCore.
        button.Click += async delegate
        {
            await RunCore(action);
        };
        _toolbar.Controls.Add(button);
        // The same action is stored under Alt plus the letter for keyboard dispatch. A later
        // button with the same letter replaces the earlier one.
        _toolbarKeys[Keys.Alt | letter] = action;
    }

    /// <summary>
    /// Splits the query on '&amp;' and each pair at its first '='. It matches the name without
    /// regard to case and returns the first match with '+' turned to a space and unescaped, or ""
    /// when none matches. For example, "subject=Stop+now&amp;body=x" with "subject" gives "Stop
    /// now".
    /// </summary>
    private static string Param(string name, ref string query)
    {
        return (from p in (from p in query.Split('&')
                           select p.Split('=', 2))
                where p.Length == 2 && p[0].Equals(name, StringComparison.OrdinalIgnoreCase)
                select Uri.UnescapeDataString(p[1].Replace('+', ' '))).FirstOrDefault() ?? "";
    }

    /// <summary>One row of the message list.</summary>
    private class Row
    {
        /// <summary>
        /// A message without flags counts as seen, unflagged and unanswered.
        /// </summary>
        public Row(IMessageSummary summary)
        {
            Summary = summary;
            Seen = summary.Flags is { } seen ? seen.HasFlag(MessageFlags.Seen) : true;   // saved drafts have no flags
            Flagged = summary.Flags is { } flagged ? flagged.HasFlag(MessageFlags.Flagged) : false;
            Answered = summary.Flags is { } answered ? answered.HasFlag(MessageFlags.Answered) : false;
            // Any exception while listing attachments leaves Attach false.
            try { Attach = summary.Body is not null && summary.Attachments.Any(); }
            catch (Exception) { }
            if (summary.Headers is not null)
                SetPriority(summary.Headers[HeaderId.XPriority], summary.Headers[HeaderId.Importance]);
        }

        public IMessageSummary Summary { get; }
        public UniqueId Uid => Summary.UniqueId;
        public bool Seen { get; set; }
        public bool Flagged { get; set; }
        public bool Answered { get; set; }
        public bool Attach { get; set; }
        public int Priority { get; set; }
        public string? File { get; init; }

        /// <summary>The conversation the row belongs to, from its subject.</summary>
        public string Key => MessageText.ConversationKey(Summary.Envelope?.Subject);

        /// <summary>A priority the sender asked for — X-Priority, or Importance when the
        /// mailer only bothers with that.</summary>
        public void SetPriority(string? xPriority, string? importance)
        {
            // The high test runs first, so X-Priority "5" with Importance "High" gives 1. "1
            // (Highest)" and "2" give 1, "4" and "5" give -1, and anything else gives 0.
            var x = (xPriority ?? "").Trim();
            var i = (importance ?? "").Trim();
            Priority = x.StartsWith('1') || x.StartsWith('2') || i.Equals("high", StringComparison.OrdinalIgnoreCase) ? 1
                : x.StartsWith('4') || x.StartsWith('5') || i.Equals("low", StringComparison.OrdinalIgnoreCase) ? -1 : 0;
        }

        /// <summary>
        /// Rebuilds the flags from the row's current booleans, so local changes to Seen and the
        /// other flags show up here.
        /// </summary>
        public MessageFlags Flags => (Seen ? MessageFlags.Seen : 0) | (Flagged ? MessageFlags.Flagged : 0)
                                     | (Answered ? MessageFlags.Answered : 0);
    }

    /// <summary>
    /// Compares list items through the Row each one carries in its Tag.
    /// </summary>
    private sealed class RowSorter(MainForm form) : IComparer
    {
        /// <summary>
        /// The newest date per conversation key. A key not in the map falls back to the row's own
        /// date.
        /// </summary>
        public Dictionary<string, DateTimeOffset> GroupNewest { get; } = new();

        public int Compare(object? x, object? y)
        {
            var xr = (Row)((ListViewItem)x!).Tag!;
            var yr = (Row)((ListViewItem)y!).Tag!;
            var s = form._settings;

            if (s.GroupByConversation)
            {
                // In conversation mode SortBy and SortDescending are ignored. Groups run newest
                // first, with ties broken by ordinal key, and rows inside a group run oldest
                // first.
                var xl = GroupNewest.GetValueOrDefault(xr.Key, Date(xr));
                var yl = GroupNewest.GetValueOrDefault(yr.Key, Date(yr));
                // Newest group first either way — and keep it first when the user has
                // asked the other way round, because a group is still one conversation.
                if (xr.Key != yr.Key) { var g = yl.CompareTo(xl); return g != 0 ? g : string.CompareOrdinal(xr.Key, yr.Key); }
                return Date(xr).CompareTo(Date(yr));
            }

            // Ascending Unread puts unread rows first, because false sorts below true. A missing
            // size counts as 0. Date and any other value give 0 and go to the tie-break.
            int c = s.SortBy switch
            {
                SortBy.Sender => string.Compare(Who(xr), Who(yr), StringComparison.CurrentCultureIgnoreCase),
                SortBy.Subject => string.Compare(xr.Key, yr.Key, StringComparison.CurrentCultureIgnoreCase),
                SortBy.Unread => xr.Seen.CompareTo(yr.Seen),
                SortBy.Size => (xr.Summary.Size ?? 0u).CompareTo(yr.Summary.Size ?? 0u),
                _ => 0
            };
            if (c != 0) return s.SortDescending ? -c : c;

            // The tie-break puts newer rows first, then higher UIDs. Only an ascending Date sort
            // flips this to oldest first. For other columns the tie-break ignores the sort
            // direction.
            var tie = Date(yr).CompareTo(Date(xr));
            if (tie == 0) { tie = yr.Uid.Id.CompareTo(xr.Uid.Id); }
            return s.SortBy == SortBy.Date && !s.SortDescending ? -tie : tie;
        }

        /// <summary>
        /// In a sent folder the sender column sorts by recipients instead.
        /// </summary>
        private string Who(Row r) => form._current is not null && form.IsSentFolder(form._current)
            ? MessageText.ShortAddresses(r.Summary.Envelope?.To)
            : MessageText.ShortAddresses(r.Summary.Envelope?.From);

        /// <summary>
        /// Falls back from the server date to the envelope date, then to MinValue, so undated rows
        /// count as the oldest.
        /// </summary>
        public static DateTimeOffset Date(Row r) => r.Summary.InternalDate ?? r.Summary.Envelope?.Date ?? DateTimeOffset.MinValue;
    }

    /// <summary>
    /// One message TalkMail found for a search, wherever it was found.
    /// </summary>
    private sealed record Found(FolderTag Tag, UniqueId Uid, string File, string? MessageId, DateTimeOffset Date,
        bool Seen, string Text);

    /// <summary>
    /// Installs the filter for the whole application and removes it once the form closes.
    /// </summary>
    private void StartWebKeyFilter()
    {
        _webKeyFilter = new WebKeyFilter(this);
        Application.AddMessageFilter(_webKeyFilter);
        FormClosed += delegate
        {
            if (_webKeyFilter is not null)
            {
                Application.RemoveMessageFilter(_webKeyFilter);
            }
        };
    }

    /// <summary>
    /// Keys the program handles while a message is on screen in the web view: Escape takes you
    /// back to the list, F6 to the folder list (Shift+F6 to the message list), and Delete deletes
    /// the message. Function keys and Ctrl or Alt shortcuts reach the program's own commands;
    /// everything else stays with the page.
    /// </summary>
    private bool RunWebKey(Keys keyData)
    {
        // The key code with the modifier bits removed.
        var key = keyData & Keys.KeyCode;
        var ctrl = keyData.HasFlag(Keys.Control);
        var alt = keyData.HasFlag(Keys.Alt);

        if (key == Keys.Escape && !ctrl && !alt)
        {
            // The focus change is deferred with BeginInvoke until after the key message has been
            // handled.
            BeginInvoke((Action)delegate
            {
                _list.Focus();
            });
            return true;
        }
        if (key == Keys.F6 && !ctrl && !alt)
        {
            BeginInvoke((Action)delegate
            {
                // Shift+F6 goes to the message list. Plain F6 goes to the folder tree only when it
                // is shown, and to the list otherwise.
                Control control = keyData.HasFlag(Keys.Shift) ? _list : _settings.ShowFolderList ? _tree : _list;
                control.Focus();
            });
            return true;
        }
        if (key == Keys.Delete && !ctrl && !alt)
        {
            Run(DeleteAsync);
            return true;
        }

        // Typing and moving about belong to the page; the function keys don't.
        if (!ctrl && !alt && (key < Keys.F1 || key > Keys.F12)) return false;

        // Nor do the page's own Ctrl keys: moving, selecting all and copying.
        if (ctrl && !alt && key is >= Keys.PageUp and <= Keys.Down or Keys.Insert or Keys.A or Keys.C) return false;

        // Tries extra keys, then toolbar keys, then menu shortcuts, and the first handler that
        // accepts the key ends the search.
        if (RunExtraKey(keyData) || RunToolbarKey(keyData) || RunMenuShortcut(keyData))
        {
            return true;
        }

        // Alt plus a letter that is a top-level menu mnemonic opens that menu and selects its
        // first enabled, visible item. Keys.A to Keys.Z share their codes with 'A' to 'Z', so the
        // cast gives the letter.
        if (alt && !ctrl && MainMenuStrip != null && key >= Keys.A && key <= Keys.Z)
        {
            var letter = (char)key;
            foreach (ToolStripMenuItem item in MainMenuStrip.Items.OfType<ToolStripMenuItem>())
            {
                if (!IsMnemonic(letter, item.Text))
                {
                    continue;
                }
                BeginInvoke((Action)delegate
                {
                    MainMenuStrip?.Focus();
                    item.Select();
                    item.ShowDropDown();
                    item.DropDown.Items.OfType<ToolStripMenuItem>().FirstOrDefault(i => i.Enabled && i.Visible)?.Select();
                });
                return true;
            }
        }
        return false;
    }

    private sealed class WebKeyFilter(MainForm form) : IMessageFilter
    {
        /// <summary>
        /// Handles key-downs, including system key-downs that carry Alt, only while the web view is
        /// visible and the target window is the view or one of its descendants.
        /// </summary>
        public bool PreFilterMessage(ref Message m)
        {
            if (m.Msg is not (WM_KEYDOWN or WM_SYSKEYDOWN)) return false;
            if (form.IsDisposed || !form._web.IsHandleCreated || !form._web.Visible) return false;
            if (m.HWnd != form._web.Handle && !IsChild(form._web.Handle, m.HWnd)) return false;
            // The low 16 bits of WParam are the virtual key, and the current modifiers are added
            // to them.
            var key = (Keys)((int)m.WParam & 0xFFFF);
            // Presses of a modifier key alone are left to the page.
            if (key is Keys.ControlKey or Keys.ShiftKey or Keys.Menu) return false;
            // An exception is logged and the key is passed on, rather than letting it escape the
            // message filter.
            try { return form.RunWebKey(key | ModifierKeys); }
            catch (Exception ex) { Log.Error(ex, nameof(PreFilterMessage)); return false; }
        }
    }
}

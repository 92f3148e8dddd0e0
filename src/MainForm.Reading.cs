/*
 * Reads mail for the main form: it builds the toolbar, opens the selected message in the preview
 * pane or its own window, moves through the list and answers read-receipt requests. Fetched
 * messages are cached in _textCache and _fullCache under a key made from the account, folder and
 * UID, or from the local folder and file. Both caches share one queue, _cacheOrder, which keeps
 * them to a fixed size. Opening a message runs in this order: ShowRowAsync, then prefetching the
 * rows around it, then CheckReadReceiptAsync. Folder-level state such as _current, _encoding,
 * _typed and _typedAt is shared among these methods.
 */
#nullable enable
using System.Diagnostics;
using System.Drawing;
using System.Media;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Search;
using MimeKit;

namespace TalkMail;

public partial class MainForm : Form
{
    // The encoding with this name, or null for automatic or one that
    // isn't available.
    static Encoding? GetEncoding(string? code)
    {
        // Null names and names that Encoding.GetEncoding rejects both come back as null, so
        // callers can't tell them apart.
        if (code is null) return null;
        try
        {
            return Encoding.GetEncoding(code);
        }
        catch { return null; }
    }

    void BuildToolbar()
    {
        // Actions that do their work synchronously return Task.CompletedTask, so every button can
        // take the same Task-returning delegate.
        AddToolbarButton("&Create Mail", Keys.C, "Ctrl+N", () =>
        {
            Compose(null, null, null, null);
            return Task.CompletedTask;
        });
        AddToolbarButton("&Reply", Keys.R, "Ctrl+R", () => ReplyAsync("reply"));
        AddToolbarButton("Reply A&ll", Keys.L, "Ctrl+Shift+R", () => ReplyAsync("replyall"));
        AddToolbarButton("For&ward", Keys.W, "Ctrl+F", () => ReplyAsync("forward"));
        AddToolbarButton("&Print", Keys.P, "Ctrl+P", PrintAsync);
        AddToolbarButton("&Delete", Keys.D, "Delete", DeleteAsync);
        AddToolbarButton("&Send/Recv", Keys.S, "Ctrl+M", () => CheckMailAsync(true, true, true, null));
        AddToolbarButton("&Addresses", Keys.A, "Ctrl+Shift+B", () =>
        {
            OpenContacts(false);
            return Task.CompletedTask;
        });
        AddToolbarButton("F&ind", Keys.I, "Ctrl+Shift+F", FindMessageAsync);
        _toolbar.TabIndex = 3;
    }

    bool RunToolbarKey(Keys keys)
    {
        // Returns false for a key with no toolbar action, so the caller can let the key go on to
        // its normal handling.
        if (!_toolbarKeys.TryGetValue(keys, out var action)) return false;
        Run(action);
        return true;
    }

    void NewContact()
    {
        using var dialog = new NewContactDialog(null);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The new contact is saved straight away, so the contacts on disk match the list.
        Contacts.All.Add(new() { Name = dialog.ContactName, Email = dialog.ContactEmail, Phone = dialog.ContactPhone, Notes = dialog.ContactNotes });
        Contacts.Save();
        ScreenReader.Speak(this, "Contact added.", true);
    }

    void CopyText()
    {
        // A selection in the focused reader is copied as it is. Otherwise the whole message text
        // is copied, but only when a message is shown; with neither, nothing happens and nothing
        // is spoken.
        if (_reader.Focused && _reader.SelectionLength > 0)
        {
            _reader.Copy();
            return;
        }
        if (_readerHasMessage)
        {
            Clipboard.SetText(_reader.Text);
            ScreenReader.Speak(this, "Message copied.", true);
        }
    }

    void SelectAllHere()
    {
        if (_reader.Focused)
        {
            _reader.SelectAll();
            return;
        }
        SelectAllMessages();
    }

    void SetView(bool hideRead, bool hideIgnored)
    {
        _settings.HideRead = hideRead;
        _settings.HideIgnored = hideIgnored;
        _settings.Save();
        ApplyView();
        // The spoken text looks only at hideRead first, so SetView(false, true) says "Showing all
        // messages."
        ScreenReader.Speak(this,
            hideRead
                ? hideIgnored ? "Hiding read and ignored messages." : "Hiding read messages."
                : "Showing all messages.",
            true);
    }

    void ToggleGroup()
    {
        _settings.GroupByConversation = !_settings.GroupByConversation;
        _settings.Save();
        SortList();
        ScreenReader.Speak(this,
            _settings.GroupByConversation ? "Messages grouped by conversation." : "Messages not grouped.", true);
    }

    void SetTextSize(int size)
    {
        _settings.TextSize = size;
        _settings.Save();
        ApplyTextSize();
    }

    void ChooseColumns()
    {
        // The dialog starts from the saved columns and header setting; both are replaced only when
        // it returns OK.
        using var dialog = new ColumnsDialog(_settings.MessageColumns, _settings.ShowColumnNames);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        _settings.MessageColumns = dialog.Columns;
        _settings.ShowColumnNames = dialog.ShowColumns;
        _settings.Save();
        ApplySettingsChanges();
    }

    void ToggleColumns()
    {
        _settings.ShowColumnNames = !_settings.ShowColumnNames;
        _settings.Save();
        ApplySettingsChanges();
        // The same text goes to the status bar and to the screen reader.
        var said = _settings.ShowColumnNames ? "Columns on." : "Columns off. One line per message.";
        SetStatus(said);
        ScreenReader.Speak(this, said, true);
    }

    void ChooseLayout()
    {
        using var dialog = new LayoutDialog(_settings);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Nothing is copied back from the dialog; the settings object it was given is saved as it
        // stands once OK is pressed.
        _settings.Save();
        ApplyLayout();
    }

    void OpenReadMe()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "ReadMe.txt");
        // The second name is tried only when the first isn't found; with neither file present, the
        // built-in help text is shown instead.
        if (!File.Exists(path)) path = Path.Combine(AppContext.BaseDirectory, "README.txt");
        if (!File.Exists(path))
        {
            ShowHelp();
            return;
        }
        try
        {
            // UseShellExecute lets the shell open the file with its associated program.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ShowError(ex, null);
        }
    }

    void ShowHelp() => PropertiesDialog.Show(this, "TalkMail Help", HelpText, "");

    Row? SelectedRow =>
        _list.SelectedItems.Count > 0 ? (Row)_list.SelectedItems[0].Tag : null;

    List<ListViewItem> SelectedItems() =>
        _list.SelectedItems.Cast<ListViewItem>().ToList();

    /// <summary>
    /// For example, account "a1", folder "INBOX" and UID 42 give "a1|INBOX|42". A local message is
    /// keyed by its local folder and file name.
    /// </summary>
    static string CacheKey(FolderTag t, Row r) =>
        t.IsLocal ? $"local|{t.Local}|{r.File}" : $"{t.Conn!.Account.Id}|{t.Folder!.FullName}|{r.Uid.Id}";

    void Remember(string key, MessageView text, MimeMessage? full)
    {
        // A key joins the queue only the first time it is seen, so updating an entry keeps its
        // place in the eviction order.
        if (!_textCache.ContainsKey(key)) _cacheOrder.Enqueue(key);
        _textCache[key] = text;
        // When full is null, any whole message already cached under this key is kept.
        if (full is not null) _fullCache[key] = full;
        // Holds at most 300 keys. Adding the 301st drops the oldest key from both caches, which
        // keeps _fullCache no larger than _textCache.
        while (_cacheOrder.Count > 300 && _cacheOrder.TryDequeue(out var old))
        {
            _textCache.Remove(old);
            _fullCache.Remove(old);
        }
    }

    static async Task<(MessageView, MimeMessage?)> FetchTextAsync(IMailFolder folder, IMessageSummary s)
    {
        // A small message, or one whose structure the server didn't give,
        // is fetched whole; for a large one only its text part.
        if (s.Body is null || !(s.Size > WholeMessageLimit))
        {
            // A null Size makes the comparison false, so a message of unknown size is also fetched
            // whole.
            var msg = await folder.GetMessageAsync(s.UniqueId);
            return (MessageView.From(msg), msg);
        }
        // The HTML part is preferred over plain text. With neither, the view is built from the
        // summary alone.
        var body = s.HtmlBody ?? s.TextBody;
        var text = body is null ? null : await folder.GetBodyPartAsync(s.UniqueId, body) as TextPart;
        // No whole message is returned here, so nothing goes into _fullCache for a large message.
        return (MessageView.From(s, text), null);
    }

    async Task<(MessageView, MimeMessage?)> FetchRowAsync(FolderTag t, Row row, CancellationToken cancel)
    {
        if (t.IsLocal)
        {
            // The token only stops the load before it starts; a load already running on the thread
            // pool runs to the end.
            var msg = await Task.Run(() => LocalStore.Load(t.Local!, row.File!), cancel);
            return (MessageView.From(msg), msg);
        }
        return await t.Conn!.RunAsync(async imap =>
        {
            // The folder is opened on the connection before each fetch, and the opening isn't
            // cancelled with the fetch.
            await OpenFolder(t.Folder!, default);
            return await FetchTextAsync(t.Folder!, row.Summary);
        }, cancel);
    }

    async Task OpenMessageAsync()
    {
        if (_current is not { } t || SelectedRow is not { } row) return;
        _previewTimer.Stop();   // this one is being opened for real

        // Drafts and Outbox messages are edited rather than read.
        if (IsDrafts(t) || t.Local == "Outbox") { await EditDraftAsync(); return; }

        // With no preview pane there's nowhere else to look at it, so
        // opening gets the window as well.
        if (!_settings.ShowPreviewPane) { await OpenInWindowAsync(); return; }

        // Focus, prefetch and the receipt check happen only when the row was actually shown.
        if (await ShowRowAsync(t, row, markRead: _settings.MarkRead != MarkReadMode.Never))
        {
            FocusReader();   // it's there to be read
            // The prefetch isn't awaited. It centres on the first selected index, or on 0 when
            // nothing is selected.
            _ = PrefetchAroundAsync(t, _list.SelectedIndices.Count > 0 ? _list.SelectedIndices[0] : 0);
            await CheckReadReceiptAsync(t, row);
        }
    }

    // Opens the selected message in its own window.
    internal async Task OpenInWindowAsync()
    {
        if (_current is not { } t || SelectedRow is not { } row)
        {
            ScreenReader.Speak(this, "Choose a message first.", true);
            return;
        }

        if (IsDrafts(t) || t.Local == "Outbox") { await EditDraftAsync(); return; }

        // ShowRowAsync fills _reader even when the preview pane is hidden, and the window copies
        // its text from there.
        if (!await ShowRowAsync(t, row, markRead: _settings.MarkRead != MarkReadMode.Never)) return;

        // Only one reading window exists at a time. An open one is reused and given the new text;
        // a new one is shown only when none exists.
        var form = OwnedForms.OfType<ReadForm>().FirstOrDefault();
        var win = form ?? new ReadForm(this, _settings);
        win.ShowText(WindowTitle(row), _reader.Text);
        if (form is null) win.Show(this);
        win.Activate();

        await CheckReadReceiptAsync(t, row);
    }

    /// <summary>
    /// A subject that is missing, empty or only whitespace becomes "(no subject)".
    /// </summary>
    static string WindowTitle(Row row) =>
        string.IsNullOrWhiteSpace(row.Summary.Envelope?.Subject)
            ? "(no subject)" : row.Summary.Envelope!.Subject!;

    // Opens the message before or after the selected one in the window
    // already showing it.
    internal async Task ShowNeighbourInWindowAsync(int step, bool unreadOnly = false)
    {
        // When unreadOnly is true, step is ignored and the next unread message is found instead,
        // including ones in the same conversation.
        if (unreadOnly) await NextUnreadAsync(sameConversation: true);
        else await MoveToMessageAsync(step);

        if (_current is not { } t || SelectedRow is not { } row) return;
        var form = OwnedForms.OfType<ReadForm>().FirstOrDefault();
        // With no reading window open, the selection still moves but nothing is shown in a window.
        if (form is null || !await ShowRowAsync(t, row, markRead: _settings.MarkRead != MarkReadMode.Never)) return;

        form.ShowText(WindowTitle(row), _reader.Text);
        form.Activate();
    }

    // Marks a row read in the list and in its folder, on disk or on the server.
    void MarkRead(UniqueId uid)
    {
        if (_current is not { } t) return;
        // _hiddenItems is searched too, so a row hidden by the current view can still be marked.
        var item = _list.Items.Cast<ListViewItem>()
            .Concat(_hiddenItems)
            .FirstOrDefault(i => ((Row)i.Tag).Uid == uid);
        // A row already seen returns here, so no flag is written and no server call is made.
        if (item is null || ((Row)item.Tag).Seen) return;

        var row = (Row)item.Tag;
        row.Seen = true;
        UpdateItem(item);
        // The unread count is recounted over every row, hidden ones included.
        SetUnread(NodeFor(t), AllRows().Count(r => !r.Seen));

        if (t.IsLocal)
        {
            LocalStore.SetFlags(t.Local!, row.File!, row.Flags);
            return;
        }

        // Nothing waits for this call. A failure is only logged, and the list keeps showing the
        // row as read.
        _ = t.Conn!.RunAsync(async imap =>
        {
            await OpenFolder(t.Folder!, default);
            await t.Folder!.AddFlagsAsync(uid, MessageFlags.Seen, true);
        }, default).ContinueWith(task => Log.Error(task.Exception!, "MarkRead"), TaskContinuationOptions.OnlyOnFaulted);
    }

    // The whole message, from the cache if it's there.
    async Task<MimeMessage?> GetFullAsync(Row? row = null)
    {
        row ??= SelectedRow;
        if (_current is not { } t || row is null) return null;

        var key = CacheKey(t, row);
        // A cache hit skips the status messages and the fetch.
        if (_fullCache.TryGetValue(key, out var cached)) return cached;

        try
        {
            SetStatus("Getting the whole message...");
            MimeMessage full;
            if (t.IsLocal)
                full = await Task.Run(() => LocalStore.Load(t.Local!, row.File!));
            else
                full = await t.Conn!.RunAsync(async imap =>
                {
                    await OpenFolder(t.Folder!, default);
                    return await t.Folder!.GetMessageAsync(row.Uid);
                }, default);
            // A text view already cached is kept. Remember also gives the key a place in the
            // eviction order.
            Remember(key, _textCache.GetValueOrDefault(key) ?? MessageView.From(full), full);
            SetStatus("Ready");
            return full;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "GetFullAsync");
            // Every failure ends up here, and callers get null, the same as when no message is
            // selected.
            SetStatus("Couldn't get the message: " + Friendly(ex));
            return null;
        }
    }

    internal async Task ShowAttachmentsAsync()
    {
        var message = await GetFullAsync();
        if (message is null)
        {
            ScreenReader.Speak(this, "Choose a message first.", true);
            return;
        }
        // Each attachment's position is passed along with it, so every entry gets a name, whether
        // or not it has one of its own.
        var attachments = MessageText.AttachmentsOf(message)
            .Select((e, i) => (MessageText.AttachmentName(e, i), e))
            .ToList();
        if (attachments.Count == 0)
        {
            ScreenReader.Speak(this, "This message has no attachments.", true);
            return;
        }
        using var dialog = new AttachmentsDialog(attachments);
        dialog.ShowDialog(this);
    }

    // Shows the selected message again in the chosen encoding.
    async Task SetEncodingAsync(Encoding? encoding)
    {
        // The chosen encoding also applies to messages opened later, until it is changed again.
        _encoding = encoding;
        if (_current is { } t && SelectedRow is { } row)
        {
            _shownUid = null;
            // The message is shown again with markRead false, so changing the encoding never marks
            // a message read.
            await ShowRowAsync(t, row, markRead: false);
        }
        ScreenReader.Speak(this,
            encoding is null ? "Encoding: automatic." : "Encoding: " + encoding.EncodingName + ".", true);
    }

    internal Task MoveToMessageAsync(int step)
    {
        if (_list.Items.Count == 0) return Task.CompletedTask;
        // There is no wrap-around. With 10 items, 9 selected and step 1, the index is 10 and "last
        // message" is spoken; with nothing selected, step 1 gives index 0.
        var index = (_list.SelectedIndices.Count > 0 ? _list.SelectedIndices[0] : -1) + step;
        if (index < 0 || index >= _list.Items.Count)
        {
            ScreenReader.Speak(this, step > 0 ? "This is the last message." : "This is the first message.", true);
            return Task.CompletedTask;
        }
        SelectIndex(index);
        return Task.CompletedTask;
    }

    // Typing in the list jumps to the next message whose sender (or
    // subject, when sorted by it) starts with what was typed.
    bool TypeToFind(char c)
    {
        if (char.IsControl(c) || _list.Items.Count == 0) return false;

        // The time in milliseconds; a gap of more than a second starts a new search.
        var now = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
        var fresh = now - _typedAt > 1000;
        _typedAt = now;
        // A space that starts a new search isn't used, so the list's own handling of the space key
        // still runs.
        if (fresh && c == ' ') return false;

        var typed = fresh ? c.ToString() : _typed + c;
        // The same letter pressed again steps through those starting with it.
        var prefix = typed.Length > 1
                     && typed.All(ch => char.ToLowerInvariant(ch) == char.ToLowerInvariant(typed[0]))
            ? typed[0].ToString() : typed;
        _typed = typed;

        var current = _list.FocusedItem?.Index
                      ?? (_list.SelectedIndices.Count > 0 ? _list.SelectedIndices[0] : -1);
        // A longer prefix starts at the current item, so it stays selected while it still matches.
        // A single letter starts after it, so pressing the letter again moves on to the next
        // match. The modulo wraps the search round to the top.
        var start = prefix.Length > 1 ? Math.Max(current, 0) : current + 1;
        var bySubject = _settings.SortBy == SortBy.Subject;

        for (int n = 0; n < _list.Items.Count; n++)
        {
            var index = (start + n) % _list.Items.Count;
            if (TypeToFindText((Row)_list.Items[index].Tag, bySubject)
                .StartsWith(prefix, StringComparison.CurrentCultureIgnoreCase))
            {
                if (index != current) SelectIndex(index);
                return true;
            }
        }

        // When nothing matches, the key is still used up (true), after a beep and a spoken
        // message.
        SystemSounds.Beep.Play();
        ScreenReader.Speak(this, (bySubject ? "No subject starts with " : "No sender starts with ") + prefix, true);
        return true;
    }

    string TypeToFindText(Row row, bool bySubject)
    {
        var envelope = row.Summary.Envelope;
        if (bySubject)
        {
            // Reply and forward prefixes are removed again and again, so "Re: Fwd: Lunch" becomes
            // "Lunch".
            var subject = (envelope?.Subject ?? "").TrimStart();
            while (true)
            {
                var m = Regex.Match(subject, @"^(re|fw|fwd)\s*:\s*", RegexOptions.IgnoreCase);
                if (!m.Success) break;
                subject = subject.Substring(m.Length);
            }
            return subject;
        }
        // In a sent folder the match is on the recipients instead of the sender. Leading quotes
        // and spaces are trimmed from the result.
        var who = _current is not null && IsSentFolder(_current) ? envelope?.To : envelope?.From;
        return MessageText.ShortAddresses(who).TrimStart('"', '\'', ' ');
    }

    void SelectIndex(int index)
    {
        _list.SelectedItems.Clear();
        var item = _list.Items[index];
        item.Selected = true;
        item.Focused = true;
        item.EnsureVisible();
        // Read before the list takes focus, so it records where the user was.
        var inReader = PreviewFocused;
        // The list takes focus only when this form is active and neither the list nor the reader
        // holds focus.
        if (!_list.ContainsFocus && !inReader && ActiveForm == this) _list.Focus();
        SelectionChanged();
        // Not awaited: the message is shown and focus goes back to the reader.
        if (inReader) _ = ShowAndStayInReaderAsync();
    }

    async Task ShowAndStayInReaderAsync()
    {
        if (_current is { } t && SelectedRow is { } row
            && await ShowRowAsync(t, row, markRead: _settings.MarkRead != MarkReadMode.Never))
            FocusReader();
    }

    internal async Task NextUnreadAsync(bool sameConversation)
    {
        var selected = _list.SelectedIndices.Count > 0 ? _list.SelectedIndices[0] : -1;
        var key = SelectedRow?.Key;

        for (int i = selected + 1; i < _list.Items.Count; i++)
        {
            var row = (Row)_list.Items[i].Tag;
            // The first pass runs from just after the selection to the end. When sameConversation
            // is false, it skips unread rows with the same Key as the selected one.
            if (!row.Seen && (sameConversation || key is null || row.Key != key))
            {
                SelectIndex(i);
                return;
            }
        }
        // The second pass wraps round to the top and includes the selected row. It doesn't look at
        // the conversation.
        for (int i = 0; i <= selected && i < _list.Items.Count; i++)
        {
            if (!((Row)_list.Items[i].Tag).Seen)
            {
                SelectIndex(i);
                return;
            }
        }

        if (MessageBox.Show(this,
                "There are no more unread messages in this folder. Do you want to go to the next folder with unread messages?",
                "TalkMail", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            NextUnreadFolder();
        await Task.CompletedTask;
    }

    MailConnection? DefaultSendingAccount()
    {
        // Tried in order: the saved default account, the account of the open folder, the account
        // selected in the tree, and then the first connection.
        return _connections.FirstOrDefault(c => c.Account.Id == _settings.DefaultAccountId)
               ?? _current?.Conn
               ?? SelectedConnection
               ?? _connections.FirstOrDefault();
    }

    private async Task CheckReadReceiptAsync(FolderTag t, Row row)
    {
        // A sent folder never gets a receipt. With replies set to Never and no headers fetched,
        // the message returns without being recorded as handled.
        if (IsSentFolder(t) || (_settings.ReceiptResponse == ReceiptMode.Never && row.Summary.Headers is null))
        {
            return;
        }
        string requestedBy = row.Summary.Headers?[HeaderId.DispositionNotificationTo];
        // When the summary lacks the header, a whole message in the cache is checked for it.
        if (requestedBy == null && _fullCache.TryGetValue(CacheKey(t, row), out MimeMessage cached))
        {
            requestedBy = cached.Headers[HeaderId.DispositionNotificationTo];
        }
        if (string.IsNullOrWhiteSpace(requestedBy))
        {
            return;
        }
        // Handled requests are keyed by Message-Id, or by the cache key when there isn't one. This
        // way a message is asked about only once.
        string handledKey = row.Summary.Envelope?.MessageId ?? CacheKey(t, row);
        if (_settings.ReceiptsHandled.Contains(handledKey))
        {
            return;
        }
        _settings.ReceiptsHandled.Add(handledKey);
        // Over 2000 entries, the oldest 500 are dropped, so a list of 2001 goes down to 1501.
        if (_settings.ReceiptsHandled.Count > 2000)
        {
            _settings.ReceiptsHandled.RemoveRange(0, 500);
        }
        _settings.Save();
        // With Never, the request is still recorded above, so the message isn't checked again.
        if (_settings.ReceiptResponse == ReceiptMode.Never)
        {
            return;
        }
        if (_settings.ReceiptResponse == ReceiptMode.Ask && MessageBox.Show(this, "The sender of this message has requested a read receipt. Do you want to send a receipt?", "TalkMail", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }
        // A local folder has no connection, so the default sending account is used for it.
        MailConnection mailConnection = t.Conn ?? DefaultSendingAccount();
        // When there is no account or the requested address can't be parsed, the method returns
        // without saying anything.
        if (mailConnection == null || !InternetAddressList.TryParse(requestedBy, out InternetAddressList recipients))
        {
            return;
        }
        Envelope envelope = row.Summary.Envelope;
        MimeMessage receipt = new MimeMessage();
        receipt.From.Add(new MailboxAddress(mailConnection.Account.DisplayName, mailConnection.Account.Email));
        receipt.To.AddRange(recipients);
        receipt.Subject = "Read: " + envelope?.Subject;
        // Uses the local date and time of the message and of reading, in the full "f" format.
        receipt.Body = new TextPart("plain")
        {
            Text = $"Your message\r\n\r\n  To: {mailConnection.Account.DisplayName}\r\n  Subject: {envelope?.Subject}\r\n  Sent: {envelope?.Date?.LocalDateTime:f}\r\n\r\nwas read on {DateTime.Now:f}.\r\n"
        };
        try
        {
            await mailConnection.SendAsync(receipt);
            ScreenReader.Speak(this, "Read receipt sent.", true);
        }
        catch (Exception exception)
        {
            Log.Error(exception, "CheckReadReceiptAsync");
            // A failed send is logged and shown in the status bar; it isn't retried, and it stays
            // recorded as handled.
            SetStatus("The read receipt wasn't sent: " + Friendly(exception));
        }
    }
}

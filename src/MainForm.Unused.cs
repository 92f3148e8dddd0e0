/*
 * Nested helper classes for MainForm, each holding state in public fields that its creator sets
 * before any method runs. Each method is a callback: finding recent messages in a folder that
 * match no rule and do not mention a short name, building message and folder context menus whose
 * clicks run through RunCore, fetching a message or changing flags on an open folder, picking a
 * target folder, matching senders, and answering tray icon events and a cross-process signal.
 * Several classes build a delegate once, store it in a field with ??=, and reuse it on later
 * calls.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO.Compression;
using System.Net.Http;
using Microsoft.Win32;
using Toast = Microsoft.Toolkit.Uwp.Notifications.ToastContentBuilder;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Security;
using MailKit.Search;
using MimeKit;
using MimeKit.Utils;

namespace TalkMail;

public partial class MainForm : Form
{
    private sealed partial class MisfiledSearch
    {
        /// <summary>
        /// Returns an empty list when the folder is not watched, is flagged as junk, or has no
        /// message in the window. The window starts at today's midnight minus outer.days, so with
        /// days = 7 it covers messages delivered after midnight seven days ago. Every other message
        /// is returned by UID if the unmatched filter accepts it.
        /// </summary>
        internal async Task<List<UniqueId>> FindUnmatchedAsync(ImapClient imap)
        {
            IMailFolder f = await imap.GetFolderAsync(fullName);
            if (!MainForm.Watched(f) || f.Attributes.HasFlag(FolderAttributes.Junk))
            {
                return new List<UniqueId>();
            }
            // The folder is opened read-only because this code only searches and fetches; it needs
            // no write access.
            await f.OpenAsync(FolderAccess.ReadOnly);
            IList<UniqueId> found = await f.SearchAsync(SearchQuery.DeliveredAfter(DateTime.Today.AddDays(-outer.days)));
            if (found.Count == 0)
            {
                return new List<UniqueId>();
            }
            // Only the UID, envelope and size are fetched, since the filter and the result read
            // nothing else.
            IList<IMessageSummary> summaries = await f.FetchAsync(found, MessageSummaryItems.UniqueId | MessageSummaryItems.Envelope | MessageSummaryItems.Size);
            // The filter is built once and stored. A message counts as unmatched only when it does
            // not mention the short name and every rule reports false for its envelope, size and
            // account.
            unmatched ??= (IMessageSummary s) =>
                !MentionsName(s.Envelope) && rules.All((MailRule r) => r.MatchesEnvelope(s.Envelope, s.Size, accountId) == false);
            return summaries.Where(unmatched).Select((IMessageSummary s) => s.UniqueId).ToList();
        }

        /// <summary>
        /// Returns false for a null envelope and whenever shortName is under three characters.
        /// Otherwise the subject is searched first, as a case-insensitive substring; the sender
        /// mailboxes are checked only when the subject misses. For example, with shortName "Ann",
        /// the subject "ANNual report" already matches.
        /// </summary>
        internal bool MentionsName(Envelope e)
        {
            if (shortName.Length >= 3 && e is not null)
            {
                if (!(e.Subject ?? "").Contains(shortName, StringComparison.OrdinalIgnoreCase))
                {
                    return e.From.Mailboxes.Any(addressMentionsName ??= AddressMentionsName);
                }
                return true;
            }
            return false;
        }

        internal bool AddressMentionsName(MailboxAddress m)
        {
            return (m.Name + " " + m.Address).Contains(shortName, StringComparison.OrdinalIgnoreCase);
        }

        internal async Task MoveBackToInboxAsync()
        {
            // The delegate is created on the first call and reused after that; conn.RunAsync
            // supplies the ImapClient it receives.
            moveBack ??= async (ImapClient imap) =>
            {
            };
            await conn.RunAsync(moveBack);
        }
    }

    /// <summary>
    /// Turns form actions into context menu items; form and m must be set before AddItem is called.
    /// The remaining methods wrap one MainForm operation each as a Func&lt;Task&gt;, picking the
    /// reply mode by string or passing the mark or copy flag.
    /// </summary>
    private sealed class MessageMenuBuilder
    {
        public MainForm form;

        public ContextMenuStrip m;

        public void AddItem(string text, string keys, Func<Task> action)
        {
            // Each item gets its own handler object so every click runs the action that was
            // captured for that item.
            MessageMenuHandler handler = new MessageMenuHandler();
            handler.builder = this;
            handler.action = action;
            // ShortcutKeyDisplayString only shows the key text beside the item; it does not bind
            // the keys.
            ToolStripMenuItem toolStripMenuItem = new ToolStripMenuItem(text)
            {
                ShortcutKeyDisplayString = keys
            };
            toolStripMenuItem.Click += handler.OnClick;
            m.Items.Add(toolStripMenuItem);
        }

        internal Task Reply()
        {
            return form.ReplyAsync("reply");
        }

        internal Task ReplyAll()
        {
            return form.ReplyAsync("replyall");
        }

        internal Task Forward()
        {
            return form.ReplyAsync("forward");
        }

        internal Task ForwardAsAttachment()
        {
            return form.ReplyAsync("forwardattach");
        }

        internal Task SetMark()
        {
            return form.MarkAsync(on: true);
        }

        internal Task ClearMark()
        {
            return form.MarkAsync(on: false);
        }

        internal Task MoveToFolder()
        {
            return form.MoveOrCopyToFolderAsync(copy: false);
        }

        internal Task CopyToFolder()
        {
            return form.MoveOrCopyToFolderAsync(copy: true);
        }

        internal Task AddSender()
        {
            // Adding a sender runs synchronously, so a completed task is returned to fit the
            // Func<Task> shape.
            form.AddSenderToContacts();
            return Task.CompletedTask;
        }
    }

    private sealed class MessageMenuHandler
    {
        public Func<Task> action;

        public MessageMenuBuilder builder;

        /// <summary>
        /// The method is async void because it is an event handler. The stored action is run
        /// through the form's RunCore.
        /// </summary>
        internal async void OnClick(object a, EventArgs b)
        {
            await builder.form.RunCore(action);
        }
    }

    /// <summary>
    /// Same pattern as MessageMenuBuilder, but for folder actions; form and m must be set first.
    /// </summary>
    private sealed class FolderMenuBuilder
    {
        public MainForm form;

        public ContextMenuStrip m;

        public void AddItem(string text, string keys, Func<Task> action)
        {
            FolderMenuHandler handler = new FolderMenuHandler();
            handler.builder = this;
            handler.action = action;
            ToolStripMenuItem toolStripMenuItem = new ToolStripMenuItem(text)
            {
                ShortcutKeyDisplayString = keys
            };
            toolStripMenuItem.Click += handler.OnClick;
            m.Items.Add(toolStripMenuItem);
        }

        internal Task FocusList()
        {
            form._list.Focus();
            return Task.CompletedTask;
        }

        internal async Task CreateFolder()
        {
            // The form itself is passed as the owner window for the new-folder prompt.
            await form.NewFolderAsync(form);
        }

        internal Task MoveFolder()
        {
            return form.MoveOrCopyFolderAsync(copy: false);
        }

        internal Task CopyFolder()
        {
            return form.MoveOrCopyFolderAsync(copy: true);
        }

        internal Task Compact()
        {
            return form.CompactAsync(record: false);
        }
    }

    private sealed class FolderMenuHandler
    {
        public Func<Task> action;

        public FolderMenuBuilder builder;

        internal async void OnClick(object a, EventArgs b)
        {
            await builder.form.RunCore(action);
        }
    }

    private sealed class AttendeeFilter
    {
        public Appointment a;

        internal bool IsNew(Attendee p)
        {
            return !a.Attendees.Any((Attendee x) => {
                return x.Email.Equals(p.Email, StringComparison.OrdinalIgnoreCase);
            });
        }
    }

    private sealed class MessageFetch
    {
        public FolderTag t;

        public Row row;

        /// <summary>
        /// The folder must be opened through OpenFolder before the message can be fetched by the
        /// row's UID.
        /// </summary>
        internal async Task<MimeMessage> FetchAsync(ImapClient imap)
        {
            await MainForm.OpenFolder(t.Folder);
            return await t.Folder.GetMessageAsync(row.Uid);
        }
    }

    private sealed class TypedPrefix
    {
        public string typed;

        /// <summary>
        /// Compares only the first typed character, using invariant lower case; typed must be
        /// non-empty or indexing throws.
        /// </summary>
        internal bool MatchesFirst(char ch)
        {
            return char.ToLowerInvariant(ch) == char.ToLowerInvariant(typed[0]);
        }
    }

    private sealed class FlagChange
    {
        public FolderTag t;

        public bool on;

        public List<UniqueId> uids;

        public MessageFlags flag;

        /// <summary>
        /// on selects between adding and removing the flag on all the UIDs. The true argument asks
        /// the server not to echo the updated flags.
        /// </summary>
        internal async Task ApplyAsync(ImapClient imap)
        {
            await MainForm.OpenFolder(t.Folder);
            if (on)
            {
                await t.Folder.AddFlagsAsync(uids, flag, true);
            }
            else
            {
                await t.Folder.RemoveFlagsAsync(uids, flag, true);
            }
        }
    }

    private sealed class FolderPicker
    {
        public FolderTag t;

        public string last;

        public MainForm form;

        public List<(FolderTag Folder, string Code)> all;

        public string chosen;

        public Func<(FolderTag Folder, string Code), bool> notSelf;

        /// <summary>
        /// Compares by reference: the entry counts as another folder when it is not t itself.
        /// </summary>
        internal bool IsOther((FolderTag Folder, string Code) f)
        {
            return f.Folder != t;
        }

        internal bool IsLast((FolderTag Folder, string Code) f)
        {
            // Matches entries whose code, as given by FolderCode, equals the last one used.
            return MainForm.FolderCode(f.Folder) == last;
        }

        /// <summary>
        /// Returns null when the new-folder prompt yields nothing. Otherwise it rebuilds the list
        /// without t and returns the code of the entry holding the new folder. If that folder is
        /// absent, FirstOrDefault gives a default tuple whose Code is also null.
        /// </summary>
        internal async Task<string> CreateAndPickAsync(IWin32Window owner)
        {
            CreatedFolder created = new CreatedFolder();
            created.made = await form.NewFolderAsync(owner);
            if (created.made == null)
            {
                return null;
            }
            all = form.AllFolders().Where(notSelf ??= ((FolderTag Folder, string Code) f) => f.Folder != t).ToList();
            return all.FirstOrDefault(created.IsMade).Code;
        }

        internal bool IsOtherFolder((FolderTag Folder, string Code) f)
        {
            return f.Folder != t;
        }

        internal bool IsChosen((FolderTag Folder, string Code) f)
        {
            return f.Code == chosen;
        }
    }

    private sealed class CreatedFolder
    {
        public FolderTag made;

        internal bool IsMade((FolderTag Folder, string Code) f)
        {
            // The cast to object forces a reference comparison with the folder just created.
            return (object)f.Folder == made;
        }
    }

    private sealed class SenderMatch
    {
        public MailboxAddress from;

        public Func<MailboxAddress, bool> sameAddress;

        /// <summary>
        /// Rows without an envelope never match. Otherwise the row matches when any From mailbox
        /// has the same full address, ignoring case.
        /// </summary>
        internal bool FromSender(ListViewItem i)
        {
            Envelope e = ((Row)i.Tag).Summary.Envelope;
            if (e is null)
            {
                return false;
            }
            return e.From.Mailboxes.Any(sameAddress ??= IsSameAddress);
        }

        internal bool IsSameAddress(MailboxAddress a)
        {
            return a.Address.Equals(from.Address, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class TrayContext
    {
        public ContextMenuStrip menu;

        public MainForm form;

        public EventWaitHandle signal;

        public Func<Task> checkMail;

        /// <summary>
        /// The Action is wrapped in a click handler that ignores the event arguments.
        /// </summary>
        internal void AddItem(string text, Action a)
        {
            ToolStripMenuItem toolStripMenuItem = new ToolStripMenuItem(text);
            toolStripMenuItem.Click += delegate
            {
                a();
            };
            menu.Items.Add(toolStripMenuItem);
        }

        internal void CheckNow()
        {
            form.ShowFromTray();
            form.Run(CheckMailNowAsync);
        }

        internal Task CheckMailNowAsync()
        {
            // Mail is checked with all three options set to true.
            return form.CheckMailAsync(what: true, next: true, silent: true);
        }

        internal void NewMessage()
        {
            form.ShowFromTray();
            form.Compose();
        }

        internal void OpenCalendar()
        {
            form.ShowCalendar();
        }

        internal void OnTrayMouseClick(object a, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                form.ShowFromTray();
            }
        }

        internal void OnBalloonClick(object a, EventArgs b)
        {
            form.ShowFromTray();
        }

        internal void OnResize(object a, EventArgs b)
        {
            // Hides to the tray only when the window is minimized, the setting is on, and it is
            // not already hidden.
            if (form.WindowState == FormWindowState.Minimized && form._settings.MinimizeToTray && !form._hiddenToTray)
            {
                form.HideToTray(quiet: true);
            }
        }

        internal void OnReminderTick(object a, EventArgs b)
        {
            form.CheckReminders();
        }

        /// <summary>
        /// Blocks on the wait handle, so it has to run off the UI thread. Each signal shows the
        /// window by posting ShowFromTray to the UI thread with BeginInvoke. The loop ends when the
        /// wait throws, when the form is disposed, or when BeginInvoke throws.
        /// </summary>
        internal void WatchSignal()
        {
            while (true)
            {
                try
                {
                    signal.WaitOne();
                }
                catch (Exception)
                {
                    break;
                }
                if (!form.IsDisposed)
                {
                    try
                    {
                        form.BeginInvoke(new Action(form.ShowFromTray));
                    }
                    catch (Exception)
                    {
                        break;
                    }
                    continue;
                }
                break;
            }
        }

        internal void HideWindow()
        {
            form.HideToTray();
        }
    }

}

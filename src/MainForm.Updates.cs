/*
 * Exports a folder's messages as .eml files, imports and exports the Address Book through
 * Contacts, and runs update checks. A quiet check and a manual check both call Updater.CheckAsync
 * and share _checkingForUpdates, so only one runs at a time. A quiet check chooses, in turn, an
 * automatic install, a toast, a pending offer kept in _pendingUpdate for OfferPendingUpdate, or a
 * direct prompt. _laterVersion holds the version already announced or put off, so later checks
 * stay quiet about it. Every install path ends in InstallUpdate, which closes the compose windows,
 * downloads the update, puts it in place and exits. The last helpers build menu items whose clicks
 * go through RunCore.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Toolkit.Uwp.Notifications;
using MimeKit;

namespace TalkMail
{
    public partial class MainForm : Form
    {
        private async Task ExportMessagesAsync()
        {
            // The folder is read once into a local, and the dialog text uses this value even if
            // _current changes while the export awaits.
            FolderTag folder = _current;
            if (folder == null)
            {
                MessageBox.Show(this, "First choose the folder to export.", "Export Messages");
                return;
            }

            using var pick = new FolderBrowserDialog
            {
                Description = "Choose where to save the messages of " + FolderName(folder),
            };
            if (pick.ShowDialog(this) != DialogResult.OK)
                return;

            // With one message or none selected, the whole folder is exported; only a selection of
            // two or more limits the export to those rows.
            IEnumerable<Row> source = _list.SelectedItems.Count <= 1
                ? AllRows()
                : SelectedItems().Select(i => (Row)i.Tag);
            // Rows are copied into a list before the loop awaits anything, so a change in the
            // selection during the export doesn't change what is written.
            List<Row> rows = source.ToList();

            int count = 0;
            foreach (Row row in rows)
            {
                // A null result means the full message couldn't be had; it is skipped and left out
                // of the count.
                MimeMessage message = await GetFullAsync(row);
                if (message == null)
                    continue;

                // Splitting on the invalid file-name characters and joining the pieces deletes
                // those characters, for example "Re: plans?" becomes "Re plans", and the result is
                // trimmed.
                string name = string.Concat(WindowTitle(row).Split(Path.GetInvalidFileNameChars())).Trim();
                if (name.Length > 80)
                    name = name.Substring(0, 80);
                // A title made only of invalid characters or blanks leaves an empty name, which
                // falls back to "message".
                string baseName = name.Length > 0 ? name : "message";
                string path = Path.Combine(pick.SelectedPath, baseName + ".eml");
                int n = 2;
                // Existing files are never overwritten: if "Hello.eml" exists the next is "Hello
                // (2).eml", then "Hello (3).eml", and so on.
                while (File.Exists(path))
                {
                    path = Path.Combine(pick.SelectedPath, $"{baseName} ({n}).eml");
                    n++;
                }
                message.WriteTo(path);
                count++;
            }
            // The count covers only the messages actually written, not the rows that were skipped.
            MessageBox.Show(this, Plural(count, "message") + " exported to " + pick.SelectedPath + ".", "Export Messages");
        }

        private void ImportAddressBook()
        {
            using var dialog = new OpenFileDialog
            {
                Title = "Import Address Book",
                Filter = "Address books (*.csv;*.vcf)|*.csv;*.vcf|All files (*.*)|*.*",
            };
            if (dialog.ShowDialog(this) != DialogResult.OK)
                return;

            // Contacts.Import returns how many contacts it added, and zero gets its own message
            // instead of "0 contacts".
            int count = Contacts.Import(dialog.FileName);
            MessageBox.Show(this,
                count == 0 ? "No contacts were found in that file." : Plural(count, "contact") + " imported into the Address Book.",
                "Import Address Book");
        }

        private void ExportAddressBook()
        {
            using var dialog = new SaveFileDialog
            {
                Title = "Export Address Book",
                Filter = "Comma Separated Values (*.csv)|*.csv|vCard (*.vcf)|*.vcf",
                FileName = "Address Book.csv",
            };
            if (dialog.ShowDialog(this) != DialogResult.OK)
                return;

            // vCard is written when the second filter is chosen or the name ends in .vcf in any
            // case; "Friends.VCF" with the CSV filter still gives vCard.
            Contacts.Export(dialog.FileName,
                dialog.FilterIndex == 2 || dialog.FileName.EndsWith(".vcf", StringComparison.OrdinalIgnoreCase));
            // The number shown counts the non-group entries in Contacts.All after the export, not
            // a figure returned by Export.
            MessageBox.Show(this, Plural(Contacts.All.Count(c => !c.IsGroup), "contact") + " exported.", "Export Address Book");
        }

        private void ApplyUpdateInterval()
        {
            // Minutes are clamped to 1 through 1440 and turned into milliseconds: 0 gives 60,000,
            // 30 gives 1,800,000, and 5000 is cut to 1440, giving 86,400,000, which fits in an
            // int.
            _updateTimer.Interval = Math.Clamp(_settings.UpdateCheckMinutes, 1, 1440) * 60 * 1000;
        }

        /// <summary>
        /// Background check: failures are only logged, and the user sees nothing unless a newer
        /// version is found.
        /// </summary>
        private async Task QuietUpdateCheckAsync()
        {
            // The flag is shared with CheckForUpdatesAsync, so a quiet check never runs while any
            // check is in progress.
            if (_checkingForUpdates || IsDisposed)
                return;

            _checkingForUpdates = true;
            UpdateInfo info;
            try
            {
                info = await Updater.CheckAsync(default);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "QuietUpdateCheckAsync");
                return;
            }
            finally
            {
                // The finally clears the flag on success, on failure and on the early return from
                // the catch.
                _checkingForUpdates = false;
            }

            // The form may have closed during the await, so it is checked again; a null result is
            // the case the manual check reports as up to date.
            if (info == null || IsDisposed)
                return;

            // A portable copy with no portable download only gets a status line, once per version;
            // versions go through Updater.Parse, so two spellings of one version compare equal.
            if (Settings.Portable && !Updater.CanUpdatePortable(info))
            {
                if (Updater.Parse(info.Version) == Updater.Parse(_laterVersion))
                    return;
                _laterVersion = info.Version;
                SetStatus("TalkMail " + info.DisplayVersion + " is available. Get the portable version from talkmail.example.");
                return;
            }

            if (_settings.InstallUpdatesAutomatically)
            {
                // While a visible compose window is open the install waits, is announced once per
                // version, and a later check installs it once writing is done.
                if (OwnedForms.OfType<ComposeForm>().Any(f => f.Visible))
                {
                    if (Updater.Parse(info.Version) != Updater.Parse(_laterVersion))
                    {
                        _laterVersion = info.Version;
                        SetStatus("TalkMail " + info.DisplayVersion + " is available. It installs by itself when you're not writing a message.");
                        ScreenReader.Speak(this, "TalkMail " + info.DisplayVersion + " is available. It will install when you finish the message you're writing.", false);
                    }
                    return;
                }
                Log.Info("Installing TalkMail " + info.DisplayVersion + " by itself");
                ScreenReader.Speak(this, "TalkMail " + info.DisplayVersion + " is available. Installing it now. TalkMail will open again in a moment.", true);
                InstallUpdate(info);
                return;
            }

            // Skipped and put-off versions end the quiet check, so the same version isn't offered
            // on every timer tick.
            if (Updater.Parse(info.Version) == Updater.Parse(_settings.SkippedVersion))
                return;
            if (Updater.Parse(info.Version) == Updater.Parse(_laterVersion))
                return;

            // After a toast, _laterVersion is set so the next checks don't toast the same version
            // again; the user's answer reaches UpdateToastAnswered.
            if (ShowUpdateToast(info))
            {
                ScreenReader.Speak(this, "TalkMail " + info.DisplayVersion + " is available. To install it, choose Update now in the notification, or Help, Check for updates.", false);
                SetStatus("TalkMail " + info.DisplayVersion + " is available. To install it, choose Help, Check for updates.");
                _laterVersion = info.Version;
                return;
            }

            // When the toast fails and another window is open, another application is active, or
            // TalkMail is hidden, the offer is kept in _pendingUpdate for OfferPendingUpdate and a
            // tray balloon is shown if the tray exists.
            if (OwnedForms.Length != 0 || ActiveForm != this || !Visible)
            {
                _pendingUpdate = info;
                SetStatus("TalkMail " + info.DisplayVersion + " is available. To install it, choose Help, Check for updates.");
                if (Visible)
                    ScreenReader.Speak(this, "TalkMail " + info.DisplayVersion + " is available.", false);
                _tray?.ShowBalloonTip(10000, "TalkMail", "TalkMail " + info.DisplayVersion + " is available. Open TalkMail to install it.", ToolTipIcon.Info);
                return;
            }

            // Reached only when the main window is visible, active and owns no forms, so the
            // prompt, with its Skip choice, can open right away.
            OfferUpdate(info, true);
        }

        /// <summary>
        /// Returns false on any failure so the caller can fall back to the pending offer or the
        /// direct prompt. _toastInfo is replaced by each toast, and answers to an older toast are
        /// rejected by the version check in UpdateToastAnswered. Clicking the toast body sends
        /// "show", which only brings the window forward; the two buttons send "update" and "later".
        /// </summary>
        private bool ShowUpdateToast(UpdateInfo info)
        {
            try
            {
                HookToasts();
                _toastInfo = info;
                new ToastContentBuilder()
                    .AddArgument("action", "show")
                    .AddArgument("version", info.Version)
                    .AddText("TalkMail " + info.DisplayVersion + " is available")
                    .AddText(info.Headline.Length > 0 ? info.Headline : "Do you want to update TalkMail now?")
                    .AddText("Update now closes TalkMail, installs the update and opens TalkMail again.")
                    .AddButton(new ToastButton()
                        .SetContent("Update now")
                        .AddArgument("action", "update")
                        .AddArgument("version", info.Version))
                    .AddButton(new ToastButton()
                        .SetContent("Not now")
                        .AddArgument("action", "later")
                        .AddArgument("version", info.Version))
                    .Show();
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "ShowUpdateToast");
                return false;
            }
        }

        /// <summary>
        /// The handler is attached only once per form; without the flag each toast click would be
        /// handled once for every toast shown.
        /// </summary>
        private void HookToasts()
        {
            if (_toastHooked)
                return;

            ToastNotificationManagerCompat.OnActivated += e =>
            {
                // Every branch uses BeginInvoke, so the work runs on the form's UI thread
                // whichever thread raised the activation.
                ToastArguments args = ToastArguments.Parse(e.Argument);
                try
                {
                    // Folder toasts carry action "folder" and a folder code. Any action other than
                    // "folder" or "show", a missing one included, goes to UpdateToastAnswered.
                    if (args.TryGetValue("action", out string action) && action == "folder"
                        && args.TryGetValue("folder", out string code))
                    {
                        BeginInvoke(new Action(() => OpenFolderFromToast(code)));
                    }
                    else if (args.TryGetValue("action", out string show) && show == "show")
                    {
                        BeginInvoke(new Action(() =>
                        {
                            if (!IsDisposed)
                                ShowFromTray();
                        }));
                    }
                    else
                    {
                        BeginInvoke(new Action(() => UpdateToastAnswered(args)));
                    }
                }
                catch (Exception)
                {
                }
            };
            _toastHooked = true;
        }

        private void UpdateToastAnswered(ToastArguments args)
        {
            if (IsDisposed)
                return;
            UpdateInfo info = _toastInfo;
            if (info == null)
                return;

            // A click on an older toast is ignored, for example one for version 2.1 clicked after
            // a toast for 2.2 replaced _toastInfo.
            if (!args.TryGetValue("version", out string version) || Updater.Parse(version) != Updater.Parse(info.Version))
                return;

            // The result of TryGetValue is ignored: a missing action stays null and takes the
            // default branch, which opens the full prompt.
            args.TryGetValue("action", out string action);
            switch (action)
            {
                case "update":
                    ShowFromTray();
                    InstallUpdate(info);
                    break;
                case "later":
                    SetStatus("TalkMail " + info.DisplayVersion + " is available. To install it, choose Help, Check for updates.");
                    break;
                default:
                    ShowFromTray();
                    OfferUpdate(info, true);
                    break;
            }
        }

        /// <summary>
        /// While forms are open or a check is running, _pendingUpdate is kept so a later call can
        /// try again. It is cleared before the offer so each pending update is offered once, and
        /// the prompt is posted with BeginInvoke to open after the current message is handled.
        /// </summary>
        private void OfferPendingUpdate()
        {
            UpdateInfo info = _pendingUpdate;
            if (info == null || OwnedForms.Length != 0 || _checkingForUpdates)
                return;

            _pendingUpdate = null;
            if (Updater.Parse(info.Version) == Updater.Parse(_settings.SkippedVersion))
                return;

            BeginInvoke(new Action(() => OfferUpdate(info, true)));
        }

        /// <summary>
        /// Manual check from the menu: it ignores SkippedVersion and _laterVersion, reports errors
        /// and "up to date" in dialogs, and passes false so the prompt has no Skip choice.
        /// </summary>
        private async Task CheckForUpdatesAsync()
        {
            if (_checkingForUpdates)
            {
                ScreenReader.Speak(this, "Already checking for updates.", true);
                return;
            }

            _checkingForUpdates = true;
            SetStatus("Checking for updates...");
            ScreenReader.Speak(this, "Checking for updates.", true);
            UpdateInfo info;
            try
            {
                info = await Updater.CheckAsync(default);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "CheckForUpdatesAsync");
                SetStatus("Could not check for updates.");
                MessageBox.Show(this, "Could not check for updates:\n" + UpdateErrors.Friendly(ex), "TalkMail",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            finally
            {
                _checkingForUpdates = false;
            }

            if (info == null)
            {
                SetStatus("TalkMail " + Updater.CurrentDisplay + " is up to date.");
                MessageBox.Show(this, "You have the newest version of TalkMail, " + Updater.CurrentDisplay + ".", "TalkMail",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            SetStatus("TalkMail " + info.DisplayVersion + " is available.");
            OfferUpdate(info, false);
        }

        private void OfferUpdate(UpdateInfo info, bool offerSkip)
        {
            // Any owned compose window counts, hidden or not, so the dialog can warn that writing
            // will be closed.
            bool composing = OwnedForms.OfType<ComposeForm>().Any();
            UpdateChoice choice = UpdateAvailableDialog.Ask(this, info, composing, offerSkip);

            if (choice == UpdateChoice.Later)
            {
                // Later keeps the quiet checks silent about this version; Skip is written to
                // settings, and only the manual check offers it again.
                _laterVersion = info.Version;
                SetStatus("TalkMail " + info.DisplayVersion + " is available. To install it, choose Help, Check for updates.");
                return;
            }
            if (choice == UpdateChoice.Skip)
            {
                _settings.SkippedVersion = info.Version;
                _settings.Save();
                SetStatus("Skipped TalkMail " + info.DisplayVersion + ". You can still install it from Help, Check for updates.");
                ScreenReader.Speak(this, "Skipped. You can still install it from Help, Check for updates.", true);
                return;
            }

            InstallUpdate(info);
        }

        private void InstallUpdate(UpdateInfo info)
        {
            // Each compose window is asked to close; a window that is still open and visible
            // afterwards stops the whole install. The loop runs over a list taken before any
            // window closes.
            foreach (ComposeForm compose in OwnedForms.OfType<ComposeForm>().ToList())
            {
                compose.Close();
                if (!compose.IsDisposed && compose.Visible)
                {
                    SetStatus("Update not installed: a message you're writing is still open.");
                    ScreenReader.Speak(this, "Update not installed. Send or close the message you're writing first.", true);
                    return;
                }
            }

            // Without a portable package there is nothing to install, so the user is only offered
            // the web page.
            if (Settings.Portable && !Updater.CanUpdatePortable(info))
            {
                if (MessageBox.Show(this,
                        "TalkMail " + info.DisplayVersion + " is out, but there's no portable download for it yet. Open the TalkMail page to get it?",
                        "TalkMail", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                {
                    OpenLink("https://talkmail.example/");
                }
                return;
            }

            string download = UpdateDownloadDialog.Download(this, info);
            // A null path from the download dialog is treated as a cancel, and the running copy is
            // left alone.
            if (download == null)
            {
                SetStatus("Update cancelled.");
                ScreenReader.Speak(this, "Update cancelled.", true);
                return;
            }

            if (Settings.Portable)
            {
                try
                {
                    // The new files are put in place and a fresh copy is started with "--restart"
                    // before this one exits; if either step throws, this copy keeps running and
                    // shows the error.
                    Updater.ApplyPortable(download);
                    Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "TalkMail.exe"), "--restart")
                    {
                        UseShellExecute = false,
                    });
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "InstallUpdate");
                    MessageBox.Show(this, "The update couldn't be put in place, so this copy of TalkMail was left as it was:\n" + ex.Message,
                        "TalkMail", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                ScreenReader.Speak(this, "TalkMail " + info.DisplayVersion + " is in place. TalkMail will open again in a moment.", true);
                ExitTalkMail();
                return;
            }

            try
            {
                // An installed copy hands over to the installer and then exits; if the installer
                // won't start, the error is shown and TalkMail stays open.
                Updater.RunInstaller(download);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "InstallUpdate");
                MessageBox.Show(this, "Could not start the installer:\n" + ex.Message, "TalkMail",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            ScreenReader.Speak(this, "Installing TalkMail " + info.DisplayVersion + ". TalkMail will open again when it's done.", true);
            ExitTalkMail();
        }

        /// <summary>
        /// Builds a menu item: a shortcut is set only when keys isn't Keys.None, keysText replaces
        /// the shown shortcut text, and a click awaits RunCore with the action.
        /// </summary>
        private ToolStripMenuItem Item(string text, Keys keys, Func<Task> action, string keysText = null)
        {
            var item = new ToolStripMenuItem(text);
            if (keys != Keys.None)
                item.ShortcutKeys = keys;
            if (keysText != null)
                item.ShortcutKeyDisplayString = keysText;
            item.Click += async (_, _) => await RunCore(action);
            return item;
        }

        /// <summary>
        /// Wraps a synchronous action in an already completed Task so it goes through the same
        /// RunCore path as the async items.
        /// </summary>
        private ToolStripMenuItem Sync(string text, Keys keys, Action action, string keysText = null)
        {
            return Item(text, keys, () =>
            {
                action();
                return Task.CompletedTask;
            }, keysText);
        }

        /// <summary>
        /// Builds a submenu from the given items in the order they are passed.
        /// </summary>
        private static ToolStripMenuItem Sub(string text, params ToolStripItem[] items)
        {
            var item = new ToolStripMenuItem(text);
            item.DropDownItems.AddRange(items);
            return item;
        }

        private static ToolStripSeparator Sep()
        {
            return new ToolStripSeparator();
        }
    }
}

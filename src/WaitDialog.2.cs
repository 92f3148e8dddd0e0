using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TalkMail
{
   /// <summary>Small modal wait form. It hosts an async operation without duplicating operation code.</summary>
   public class WaitDialog : Form
   {
      private readonly CancellationTokenSource _cancel;

      private WaitDialog(string title, string message)
      {
         _cancel = new CancellationTokenSource();
         Text = title;
         FormBorderStyle = FormBorderStyle.FixedDialog;
         MaximizeBox = MinimizeBox = false;
         ShowInTaskbar = false;
         StartPosition = FormStartPosition.CenterParent;
         AutoSize = true;
         AutoSizeMode = AutoSizeMode.GrowAndShrink;
         Font = SystemFonts.MessageBoxFont ?? Font;
         var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(12) };
         var label = new Label { Text = message, AutoSize = true, MaximumSize = new System.Drawing.Size(460, 0) };
         var cancel = new Button { Text = "Cancel", AutoSize = true };
         cancel.AccessibleName = "Cancel";
         cancel.AccessibleDescription = message;
         // Cancel only sends a request to the work. The button is disabled, but the form stays
         // open until the task ends.
         cancel.Click += (_, _) => { _cancel.Cancel(); cancel.Enabled = false; };
         layout.Controls.Add(label);
         layout.Controls.Add(cancel);
         Controls.Add(layout);
         CancelButton = cancel;
      }

      /// <summary>Runs work while a modal form is open, then closes that form when done.</summary>
      public static async Task<T> RunAsync<T>(IWin32Window owner, string title, string message, Func<CancellationToken, Task<T>> work)
      {
         using var dlg = new WaitDialog(title, message);
         var task = work(dlg._cancel.Token);
         // The form is closed from a pool thread through BeginInvoke. The catch covers a form that
         // was never shown or is already disposed.
         _ = task.ContinueWith(_ =>
         {
            try { dlg.BeginInvoke(new Action(dlg.Close)); }
            catch (Exception) { }
         }, TaskScheduler.Default);
         // Slow connections and retries can take seconds. Keep the form open until the
         // owned operation really finishes; if it already finished, do not show at all.
         dlg.Shown += (_, _) => { if (task.IsCompleted) dlg.Close(); };
         // While the task runs, every close attempt, including Escape, becomes a cancel request,
         // so the form closes only when the task finishes.
         dlg.FormClosing += (_, e) => { if (!task.IsCompleted) { dlg._cancel.Cancel(); e.Cancel = true; } };
         // Work that finished synchronously skips showing the form entirely.
         if (!task.IsCompleted) dlg.ShowDialog(owner);
         // Awaiting the task passes on its result or its exception, including cancellation.
         return await task;
      }
   }
}

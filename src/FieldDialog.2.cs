using System;
using System.Drawing;
using System.Windows.Forms;

namespace TalkMail
{
   /// <summary>Small accessible dialog base with explicit tab order.</summary>
   public class FieldDialog : Form
   {
      /// <summary>Container for controls that should be added by derived dialogs.</summary>
      protected readonly TableLayoutPanel Grid = new()
      { ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(10), TabIndex = 0 };

      /// <summary>
      /// TabIndex 1 puts the button row after the field grid, which has TabIndex 0, when the user
      /// tabs through the dialog.
      /// </summary>
      private readonly FlowLayoutPanel _buttons = new() { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, Padding = new Padding(10), TabIndex = 1 };
      /// <summary>
      /// A running counter gives every label, field and row its next tab stop in the order they are
      /// added.
      /// </summary>
      private int _tab;

      protected FieldDialog(string title)
      {
         Text = title;
         AccessibleName = title;
         FormBorderStyle = FormBorderStyle.FixedDialog;
         MaximizeBox = MinimizeBox = false;
         ShowInTaskbar = false;
         StartPosition = FormStartPosition.CenterParent;
         AutoSize = true;
         AutoSizeMode = AutoSizeMode.GrowAndShrink;
         // The message box font is the system dialog font, and the form keeps its own font if that
         // one is null.
         Font = SystemFonts.MessageBoxFont ?? Font;
         Grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
         Grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
         var stack = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false };
         stack.Controls.Add(Grid);
         stack.Controls.Add(_buttons);
         Controls.Add(stack);
      }

      protected T AddField<T>(string label, T control, int width = 320) where T : Control
      {
         // The label takes the tab stop just before its field, so its mnemonic key moves focus to
         // that field.
         var lab = new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, TabIndex = _tab++ };
         // The spoken name drops the mnemonic marker and the trailing colon, so "&Name:" becomes
         // "Name".
         control.AccessibleName = label.Replace("&", "").TrimEnd(':');
         control.Width = width;
         control.TabIndex = _tab++;
         control.Anchor = AnchorStyles.Left;
         Grid.Controls.Add(lab);
         Grid.Controls.Add(control);
         return control;
      }

      protected T AddRow<T>(T control) where T : Control
      {
         control.TabIndex = _tab++;
         // A name that is already set wins; otherwise the control's text is used without the
         // mnemonic marker.
         if (string.IsNullOrEmpty(control.AccessibleName)) control.AccessibleName = control.Text.Replace("&", "");
         if (control is CheckBox or Button) control.AutoSize = true;
         Grid.Controls.Add(control);
         // A full row spans both columns of the label and field grid.
         Grid.SetColumnSpan(control, 2);
         return control;
      }

      protected TextBox AddText(string name, string text, int height = 160)
      {
         var box = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Text = text, Width = 520, Height = height, BackColor = SystemColors.Window };
         box.AccessibleName = name;
         return AddRow(box);
      }

      protected Button AddButtons(string okText = "OK", bool cancel = true)
      {
         var ok = new Button { Text = okText, AutoSize = true, DialogResult = DialogResult.OK };
         ok.AccessibleName = okText.Replace("&", "");
         _buttons.Controls.Add(ok);
         Button cancelButton = null;
         if (cancel)
         {
            cancelButton = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
            _buttons.Controls.Add(cancelButton);
            CancelButton = cancelButton;
         }
         // The tab indexes here count inside the button panel, so OK comes before Cancel.
         ok.TabIndex = 0;
         if (cancelButton != null) cancelButton.TabIndex = 1;
         else CancelButton = ok;
         AcceptButton = ok;
         return ok;
      }

      protected void Fail(Control field, string message)
      {
         MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
         field.Focus();
         // The whole text is selected so typing replaces the bad value.
         if (field is TextBox textBox) textBox.SelectAll();
      }
   }
}

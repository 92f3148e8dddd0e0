using System.Drawing;
using System.Windows.Forms;

namespace TalkMail;

/// <summary>
/// A small dialog that builds itself from a list of labelled fields. Every field is a
/// real control with an accessible name, so a screen reader always knows what is
/// being asked for.
/// </summary>
public class FieldDialog : Form
{
    /// <summary>
    /// Grid takes tab stop 0 and the button panel 1, so Tab walks every field before reaching OK
    /// and Cancel.
    /// </summary>
    protected readonly TableLayoutPanel Grid = new()
    {
        ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(10), TabIndex = 0
    };

    private readonly FlowLayoutPanel _buttons = new()
        { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, Padding = new Padding(10), TabIndex = 1 };

    /// <summary>
    /// One counter for the whole dialog gives each label the index just below its control, so a
    /// label's &amp; mnemonic moves focus to that control.
    /// </summary>
    private int _tab;

    protected FieldDialog(string title)
    {
        Load += (_, _) => A11y.Watch(this);

        Text = title;
        AccessibleName = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        // If MessageBoxFont is null, the form keeps its current font.
        Font = SystemFonts.MessageBoxFont ?? Font;

        // Column 0 holds labels and column 1 their controls; AddRow spans both.
        Grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        Grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        FlowLayoutPanel root = new()
        {
            FlowDirection = FlowDirection.TopDown, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false
        };
        root.Controls.Add(Grid);
        root.Controls.Add(_buttons);
        Controls.Add(root);
    }

    /// <summary>
    /// Add a labelled control to the form and return it. The control's AccessibleName
    /// is set from the label, which is how the screen reader announces the field.
    /// </summary>
    protected T AddField<T>(string label, T control, int width = 320) where T : Control
    {
        Label l = new()
        {
            Text = label, AutoSize = true, Anchor = AnchorStyles.Left, TabIndex = _tab++
        };
        // "&Email address:" is announced as "Email address": the mnemonic sign and any trailing
        // colons are dropped.
        control.AccessibleName = label.Replace("&", "").TrimEnd(':');
        control.Width = width;
        control.TabIndex = _tab++;
        control.Anchor = AnchorStyles.Left;
        // Grid fills left to right, so the label must go in before its control to sit on the same
        // row.
        Grid.Controls.Add(l);
        Grid.Controls.Add(control);
        return control;
    }

    protected T AddRow<T>(T control) where T : Control
    {
        control.TabIndex = _tab++;
        // A name set beforehand, as AddText does, is kept.
        if (string.IsNullOrEmpty(control.AccessibleName)) control.AccessibleName = control.Text.Replace("&", "");
        if (control is CheckBox or Button) control.AutoSize = true;
        Grid.Controls.Add(control);
        Grid.SetColumnSpan(control, 2);
        return control;
    }

    protected TextBox AddText(string name, string text, int height = 160)
    {
        TextBox box = new()
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            Text = text, Width = 520, Height = height, BackColor = SystemColors.Window
        };
        box.AccessibleName = name;
        return AddRow(box);
    }

    /// <summary>The OK button, once AddButtons has put it in.</summary>
    protected Button Ok { get; private set; } = null!;

    /// <summary>Call once after every field is added, to put the buttons in.</summary>
    protected Button AddButtons(string okText = "OK", bool cancel = true)
    {
        Button ok = Ok = new() { Text = okText, AutoSize = true, DialogResult = DialogResult.OK };
        ok.AccessibleName = okText.Replace("&", "");
        _buttons.Controls.Add(ok);
        Button? c = null;
        if (cancel)
        {
            c = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
            _buttons.Controls.Add(c);
            CancelButton = c;
        }
        // These indexes order the buttons inside their panel: OK first, then Cancel.
        ok.TabIndex = 0;
        if (c is not null) c.TabIndex = 1;
        else CancelButton = ok;
        AcceptButton = ok;
        return ok;
    }

    /// <summary>
    /// Show a problem and put the focus back on the field that is wrong, instead of
    /// just refusing to close. A blind user can then fix it without hunting around.
    /// </summary>
    protected void Fail(Control field, string message)
    {
        MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        field.Focus();
        // Selecting the text lets the next keystrokes replace the wrong value.
        if (field is TextBox tb) tb.SelectAll();
    }
}

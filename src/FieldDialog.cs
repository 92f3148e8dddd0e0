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
        // Mono sizes AutoSize columns from the controls in one column only, and squeezes a row that
        // spans both; a dialog of whole rows alone has one column, as the tabbed one has.
        Load += (_, _) =>
        {
            if (!Grid.Controls.Cast<Control>().All(c => Grid.GetColumnSpan(c) == 2)) return;
            Grid.SuspendLayout();
            Grid.ColumnCount = 1;
            foreach (Control c in Grid.Controls) Grid.SetColumnSpan(c, 1);
            Grid.ResumeLayout();
        };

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

    /// <summary>The item is there to read, not to change. AppointmentForm's second argument only says the item
    /// repeats, and a repeating item is edited (and deleted) as a whole series, so the constructor leaves this off.</summary>
    protected bool ReadOnly { get; }

    /// <summary>The OK button of a dialog laid out in tabs.</summary>
    protected Button? OKButton { get; }

    private readonly TabControl? _tabs;

    /// <summary>A dialog laid out in tabs (Tab, then Add for each row), with OK and Cancel already in.</summary>
    protected FieldDialog(string title, bool readOnly) : this(title)
    {
        _tabs = AddRow(new TabControl { Width = 660, Height = 420 });
        Grid.SetColumnSpan(_tabs, 1);
        OKButton = AddButtons();
    }

    protected TabPage Tab(string text)
    {
        TabPage page = new(text);
        page.Controls.Add(new TableLayoutPanel { ColumnCount = 2, Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(10) });
        _tabs!.TabPages.Add(page);
        return page;
    }

    /// <summary>
    /// One row of a tab: the label, then its controls side by side. Each control but a check box
    /// (which has its own text) is named from the label, and the label's mnemonic reaches the first.
    /// </summary>
    protected void Add(TabPage page, string label, params Control[] controls)
    {
        FlowLayoutPanel row = new() { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        page.Controls[0].Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, TabIndex = _tab++ });
        row.TabIndex = _tab++;
        foreach (var c in controls)
        {
            if (c is not CheckBox) c.AccessibleName = label.Replace("&", "").TrimEnd(':');
            c.TabIndex = row.Controls.Count;
            row.Controls.Add(c);
        }
        page.Controls[0].Controls.Add(row);
    }

    protected static TextBox Box(string text) => new() { Text = text, Width = 240 };

    protected static TextBox Multi(string text) =>
        new() { Text = text, Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, Width = 480, Height = 180 };

    protected static ComboBox Drop(string[] items)
    {
        ComboBox box = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
        box.Items.AddRange(items);
        return box;
    }

    protected static CheckBox Check(string text, bool on) => new() { Text = text, Checked = on, AutoSize = true };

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

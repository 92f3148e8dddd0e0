/*
 * Shows the given problems in a checked list, every item ticked at the start, inside a fixed-size
 * modal form. The fix button copies the ticked problems, in list order, into ToFix and closes with
 * OK. The leave button, or Escape through CancelButton, closes with Cancel and leaves ToFix empty.
 */
using System.Collections.Generic;

namespace TalkMail;

/// <summary>Shows what the Rule Doctor found, with a tick box in front of each, so the user chooses which ones to fix.</summary>
public sealed class RuleDoctorDialog : System.Windows.Forms.Form
{
    /// <summary>
    /// Stays empty unless the fix button is pressed; it holds the same Problem objects that were
    /// passed in.
    /// </summary>
    public List<RuleDoctor.Problem> ToFix { get; } = new();

    readonly System.Windows.Forms.CheckedListBox _list;

    public RuleDoctorDialog(List<RuleDoctor.Problem> problems)
    {
        // CheckOnClick makes a single click toggle an item's tick instead of first only selecting
        // it.
        _list = new() { Width = 640, Height = 220, CheckOnClick = true, HorizontalScrollbar = true };
        Load += (_, _) => A11y.Watch(this);
        Text = "Problems with your message rules - TalkMail";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        AutoSize = true;
        AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        Padding = new(10);

        var flow = new System.Windows.Forms.FlowLayoutPanel { AutoSize = true, FlowDirection = System.Windows.Forms.FlowDirection.TopDown,
            WrapContents = false, Dock = System.Windows.Forms.DockStyle.Fill };
        string many = problems.Count == 1 ? "1 problem" : $"{problems.Count} problems";
        flow.Controls.Add(new System.Windows.Forms.Label { AutoSize = true, MaximumSize = new(640, 0),
            Text = $"TalkMail found {many} that can move or delete new mail before it reaches your Inbox. Each one is explained below. Checked ones are fixed when you press Fix the Checked Ones; uncheck any you want to keep." });
        flow.Controls.Add(new System.Windows.Forms.Label { AutoSize = true, Text = "&Problems found:" });
        // The second argument ticks each item, so by default every problem gets fixed. Items are
        // added in the same order as problems, which the fix handler relies on.
        foreach (var p in problems) _list.Items.Add(p.Text, true);
        _list.AccessibleName = "Problems found";
        flow.Controls.Add(_list);
        var fix = new System.Windows.Forms.Button { Text = "&Fix the Checked Ones", AutoSize = true, DialogResult = System.Windows.Forms.DialogResult.OK };
        var leave = new System.Windows.Forms.Button { Text = "&Leave Them as They Are", AutoSize = true, DialogResult = System.Windows.Forms.DialogResult.Cancel };
        var buttons = new System.Windows.Forms.FlowLayoutPanel { AutoSize = true, FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight };
        buttons.Controls.AddRange([fix, leave]);
        flow.Controls.Add(buttons);
        Controls.Add(flow);
        AcceptButton = fix;
        CancelButton = leave;
        // Item i in the list is problems[i], so checked indexes map straight back to problems.
        fix.Click += (_, _) => { for (int i = 0; i < problems.Count; i++) if (_list.GetItemChecked(i)) ToFix.Add(problems[i]); };
        // With no problems, SelectedIndex is left alone, because setting it to 0 on an empty list
        // would throw.
        Shown += (_, _) => { _list.Focus(); if (_list.Items.Count > 0) _list.SelectedIndex = 0; };
    }
}

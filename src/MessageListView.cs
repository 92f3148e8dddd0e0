using System.Windows.Forms;
using System.Drawing;

namespace TalkMail;

/// <summary>
/// ListView that owner-draws its Details rows so each cell's text follows
/// its column's alignment; headers keep the default paint.
/// </summary>
public class MessageListView : ListView
{
    public MessageListView()
    {
        OwnerDraw = true;
        DoubleBuffered = true;
    }

    protected override void OnDrawColumnHeader(DrawListViewColumnHeaderEventArgs e)
    {
        e.DrawDefault = true;
    }

    /// <summary>
    /// Leaving DrawDefault false in Details view lets OnDrawSubItem paint every cell of the row.
    /// </summary>
    protected override void OnDrawItem(DrawListViewItemEventArgs e)
    {
        // Only fully-custom rows in Details view; other views keep default item paint
        if (View != View.Details)
        {
            e.DrawDefault = true;
        }
    }

    protected override void OnDrawSubItem(DrawListViewSubItemEventArgs e)
    {
        if (e.Item == null || e.SubItem == null)
        {
            e.DrawDefault = true;
            return;
        }

        // Selection shows only while focused or with HideSelection off, and unfocused selection
        // paints in ButtonFace.
        bool selected = e.Item.Selected && (Focused || !HideSelection);
        var bg = selected
            ? (Focused ? SystemColors.Highlight : SystemColors.ButtonFace)
            : BackColor;
        var fg = selected
            ? (Focused ? SystemColors.HighlightText : SystemColors.ControlText)
            : ForeColor;

        using (var bgBrush = new SolidBrush(bg))
        {
            e.Graphics.FillRectangle(bgBrush, e.Bounds);
        }

        // A string Tag overrides the cell's Text for display.
        var text = e.SubItem.Tag as string ?? e.SubItem.Text;
        var flags = (e.Header?.TextAlign == HorizontalAlignment.Right)
            ? TextFormatFlags.Right
            : e.Header?.TextAlign == HorizontalAlignment.Center ? TextFormatFlags.HorizontalCenter
            : TextFormatFlags.Left;

        // Pads 4 px on each side, so a 100 px cell leaves 92 px for text.
        var textRect = System.Drawing.Rectangle.Inflate(e.Bounds, -4, 0);
        TextRenderer.DrawText(
            e.Graphics,
            text,
            e.Item.Font ?? Font,
            textRect,
            fg,
            flags | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);

        // The focus rectangle spans the whole item bounds and is drawn again with every cell, so a
        // later cell's background doesn't paint over it.
        if (e.Item.Focused && Focused)
        {
            ControlPaint.DrawFocusRectangle(e.Graphics, e.Item.Bounds);
        }
    }
}

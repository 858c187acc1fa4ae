/*
 * Fit shrinks a form to a screen rectangle and moves it inside; FitContentWidth caps the width of
 * wrapping controls so text wraps instead of widening the layout.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GardaTra.Windows
{
    internal static class WindowLayout
    {
        internal static void Fit(Form window, Rectangle area)
        {
            int width = Math.Max(160, area.Width - 16);
            int height = Math.Max(120, area.Height - 16);
            // MinimumSize is lowered first so that it cannot push the smaller Size set below back
            // up.
            window.MinimumSize = new Size(Math.Min(window.MinimumSize.Width, width), Math.Min(window.MinimumSize.Height, height));
            window.Size = new Size(Math.Min(window.Width, width), Math.Min(window.Height, height));
            // Max is applied after Min, so a window wider than the area aligns to its left or top
            // edge.
            window.Location = new Point(Math.Max(area.Left, Math.Min(window.Left, area.Right - window.Width)),
                                        Math.Max(area.Top, Math.Min(window.Top, area.Bottom - window.Height)));
        }

        internal static void FitContentWidth(TableLayoutPanel layout)
        {
            // For example, a client width of 500, horizontal padding of 20 and a 17-pixel scroll
            // bar give 459, with 80 as the floor.
            int width = Math.Max(80, layout.ClientSize.Width - layout.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 4);
            foreach (Control control in layout.Controls)
            {
                if (!(control is Label) && !(control is CheckBox) && !(control is FlowLayoutPanel)) { continue; }
                Size constraint = new Size(width, 0);
                if (control.MaximumSize != constraint) { control.MaximumSize = constraint; }
                if (control is Label && control.AutoSize) { control.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right; }
            }
        }
    }
}

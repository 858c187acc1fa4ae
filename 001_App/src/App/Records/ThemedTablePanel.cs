/*
 * A one-column header panel that stacks a caller-supplied title label above a button row and
 * paints its own themed background. ApplyTheme stores the dark and native flags, recolours the
 * panel and each button, then invalidates. OnPaintBackground then either falls back to base
 * painting or fills a horizontal gradient, draws a small DPI-scaled line icon beside the title,
 * and adds a one-pixel divider along the bottom. OnLayout invalidates after every layout pass so
 * the gradient and icon follow size and child changes. Until ApplyTheme runs, both flags are false
 * and the light custom gradient is painted.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace App.Records
{
    internal sealed class ThemedTablePanel : TableLayoutPanel
    {
        private readonly Label titleLabel;
        private readonly FlowLayoutPanel buttonPanel;
        /// <summary>
        /// Cached by ApplyTheme so the paint overrides can pick colours and choose between custom
        /// and base painting without parameters.
        /// </summary>
        private bool isDarkTheme;
        private bool useNativeStyle;

        internal ThemedTablePanel(Label title, FlowLayoutPanel buttons)
        {
            titleLabel = title;
            buttonPanel = buttons;

            this.Dock = DockStyle.Top;
            this.AutoSize = true;
            ColumnCount = 1;
            this.Padding = new Padding(4);
            // The gradient spans the whole client width, so ResizeRedraw forces a full repaint on
            // resize rather than only the newly exposed strip, and double buffering hides the
            // fill-then-draw sequence.
            this.DoubleBuffered = true;
            this.ResizeRedraw = true;
            // Transparent children show the parent's painted background, so the gradient appears
            // behind the title and buttons.
            title.BackColor = Color.Transparent;
            buttons.BackColor = Color.Transparent;
            // A single 100% column makes both rows span the full panel width.
            ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // Title goes in row 0 and buttons in row 1; PaintDpiAwareIcon checks both against the
            // icon's placement.
            Controls.Add(title, 0, 0);
            Controls.Add(buttons, 0, 1);
        }

        internal void ApplyTheme(bool dark, bool nativeStyle)
        {
            isDarkTheme = dark;
            useNativeStyle = nativeStyle;
            this.BackColor = nativeStyle ? SystemColors.Control : (dark ? Color.FromArgb(29, 33, 41) : Color.FromArgb(245, 247, 251));
            this.ForeColor = nativeStyle ? SystemColors.ControlText : (dark ? Color.FromArgb(227, 234, 244) : Color.FromArgb(37, 53, 76));
            // The foreach casts every child of the button row to Button, so that row must contain
            // only buttons.
            foreach (Button button in buttonPanel.Controls)
            {
                button.FlatStyle = nativeStyle ? FlatStyle.Standard : FlatStyle.Flat;
                button.BackColor = nativeStyle ? SystemColors.Control : (dark ? Color.FromArgb(41, 53, 70) : Color.White);
                // In native mode the system visual style supplies the back colour; in themed mode
                // this is false so the custom BackColor above is used.
                button.UseVisualStyleBackColor = nativeStyle;
                // FlatAppearance colours are set in both modes but only show while FlatStyle is
                // Flat.
                button.FlatAppearance.BorderColor = dark ? Color.FromArgb(88, 107, 135) : Color.FromArgb(176, 191, 211);
                button.FlatAppearance.MouseOverBackColor = dark ? Color.FromArgb(52, 69, 93) : Color.FromArgb(231, 239, 251);
                button.FlatAppearance.MouseDownBackColor = dark ? Color.FromArgb(60, 81, 109) : Color.FromArgb(215, 228, 247);
            }
            // Passing true also repaints the transparent children so they pick up the new
            // background.
            this.Invalidate(true);
        }

        protected override void OnLayout(LayoutEventArgs args)
        {
            base.OnLayout(args);
            // Layout can move the title or buttons, and the icon's position and visibility depend
            // on their bounds, so the background is repainted.
            this.Invalidate();
        }

        protected override void OnPaintBackground(PaintEventArgs args)
        {
            Rectangle rect = this.ClientRectangle;
            // LinearGradientBrush cannot be built on an empty rectangle, so tiny sizes and native
            // style use the base background.
            if (useNativeStyle || rect.Width <= 1 || rect.Height <= 1)
            {
                base.OnPaintBackground(args);
                return;
            }

            // Angle 0 blends left to right; 180 mirrors it so the accent and the icon sit on the
            // same leading side in right-to-left layouts.
            bool rightToLeft = this.RightToLeft == RightToLeft.Yes;
            Color accent = isDarkTheme ? Color.FromArgb(37, 52, 73) : Color.FromArgb(228, 239, 251);
            using (LinearGradientBrush brush = new LinearGradientBrush(
                rect,
                this.BackColor,
                accent,
                rightToLeft ? 180f : 0f))
            {
                // The plain BackColor holds for the first 40% and then blends to the accent; on a
                // 500 px wide panel it is solid up to x=200 and fades across the remaining 300 px.
                brush.InterpolationColors = new ColorBlend
                {
                    Colors = new Color[] { this.BackColor, this.BackColor, accent },
                    Positions = new float[] { 0f, .4f, 1f }
                };
                args.Graphics.FillRectangle(brush, rect);
            }
            PaintDpiAwareIcon(args.Graphics, rect, rightToLeft);

            using (Pen divider = new Pen(isDarkTheme ? Color.FromArgb(51, 57, 67) : Color.FromArgb(211, 222, 237)))
            {
                // Drawn at Bottom - 1 so the line stays inside the client area.
                args.Graphics.DrawLine(divider, 0, rect.Bottom - 1, rect.Right, rect.Bottom - 1);
            }
        }

        // Mono's Windows Forms has no DeviceDpi, so it is read in its own method that Mono never compiles.
        private int WindowsDpi() { return this.DeviceDpi; }

        /// <summary>
        /// Lays out a 148 x 29 unit icon scaled by DPI / 96; at 144 DPI the scale is 1.5, giving
        /// 222 x 44 pixels (29 x 1.5 = 43.5, rounded up) with a 42 pixel margin. The icon is
        /// vertically centred on the title and drawn only if it fits entirely and clears the title
        /// and every visible button.
        /// </summary>
        private void PaintDpiAwareIcon(Graphics graphics, Rectangle rect, bool rightToLeft)
        {
            float scale = (!AppEnvironment.IsMono ? WindowsDpi() : graphics.DpiX) / 96f;
            int width = (int)Math.Ceiling(148f * scale);
            int height = (int)Math.Ceiling(29f * scale);
            int margin = (int)Math.Ceiling(28f * scale);
            // Integer division truncates toward zero: a title at Top 4 and Height 20 with a 29
            // pixel icon gives 4 + (-9)/2 = 0; Math.Max keeps any negative result at 0.
            int top = Math.Max(0, titleLabel.Top + (titleLabel.Height - height) / 2);
            Rectangle iconRect = new Rectangle(
                rightToLeft ? margin : rect.Right - margin - width,
                top,
                width,
                height);
            // A panel too narrow or short for the whole icon gets no icon rather than a clipped
            // one.
            if (!rect.Contains(iconRect))
            {
                return;
            }

            // Widened by 8 scaled units on each side so the icon keeps a horizontal gap from the
            // title and buttons.
            Rectangle protectedRect = Rectangle.Inflate(iconRect, (int)Math.Ceiling(8f * scale), 0);
            if ((titleLabel.Visible && protectedRect.IntersectsWith(titleLabel.Bounds)))
            {
                return;
            }
            // Button bounds are relative to buttonPanel, while the title is a direct child in
            // panel coordinates, so only this check needs the offset.
            protectedRect.Offset(-buttonPanel.Left, -buttonPanel.Top);
            foreach (Control child in buttonPanel.Controls)
            {
                if (child.Visible && protectedRect.IntersectsWith(child.Bounds))
                {
                    return;
                }
            }

            // Restored in finally so the transform and smoothing mode do not carry over to the
            // divider drawn afterwards.
            GraphicsState state = graphics.Save();
            try
            {
                // After translating and scaling, every coordinate below is in unscaled units
                // within the 148 x 29 box.
                graphics.TranslateTransform(iconRect.X, iconRect.Y);
                graphics.ScaleTransform(scale, scale);
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Partial alpha lets the strokes blend with the gradient beneath them.
                Color shell = isDarkTheme
                    ? Color.FromArgb(148, 124, 170, 232)
                    : Color.FromArgb(150, 74, 117, 174);
                Color move = isDarkTheme
                    ? Color.FromArgb(158, 116, 204, 181)
                    : Color.FromArgb(155, 38, 128, 105);

                using (Pen shellPen = new Pen(shell, 1.35f)
                {
                    LineJoin = LineJoin.Round,
                    StartCap = LineCap.Round,
                    EndCap = LineCap.Round
                })
                using (Pen guidePen = new Pen(shell, 1.2f)
                {
                    DashPattern = new[] { 1f, 4f },
                    DashCap = DashCap.Round
                })
                using (Pen movePen = new Pen(move, 1.35f)
                {
                    StartCap = LineCap.Round,
                    EndCap = LineCap.Round
                })
                {
                    graphics.DrawLines(shellPen, new[] {
                        new Point(9, 4), new Point(3, 4), new Point(3, 27),
                        new Point(24, 27), new Point(24, 4), new Point(18, 4)
                    });
                    graphics.DrawRectangle(shellPen, 9, 2, 9, 5);
                    graphics.DrawLine(shellPen, 8, 12, 19, 12);
                    graphics.DrawLine(shellPen, 8, 17, 19, 17);
                    graphics.DrawLine(movePen, 8, 22, 15, 22);
                    // Only this horizontal stroke uses the dotted guide pen.
                    graphics.DrawLine(guidePen, 35, 14, 98, 14);
                    graphics.DrawLines(shellPen, new[] {
                        new Point(101, 10), new Point(106, 14), new Point(101, 18)
                    });
                    graphics.DrawLines(shellPen, new[] {
                        new Point(121, 22), new Point(115, 22), new Point(115, 10),
                        new Point(146, 10), new Point(146, 22), new Point(140, 22)
                    });
                    graphics.DrawLines(shellPen, new[] {
                        new Point(121, 10), new Point(121, 2), new Point(140, 2),
                        new Point(140, 10)
                    });
                    graphics.DrawRectangle(shellPen, 121, 17, 19, 10);
                    graphics.DrawLine(shellPen, 125, 22, 136, 22);
                    graphics.DrawLine(movePen, 138, 14, 141, 14);
                }
            }
            finally
            {
                graphics.Restore(state);
            }
        }
    }
}

/*
 * Loads embedded icon resources and draws status symbols as bitmaps for buttons. Bitmaps come
 * either from an embedded .ico, which WPF decodes and re-encodes as PNG, or from an embedded .png
 * when the .ico is absent, undecodable or the runtime is Mono. Symbols are stroked vector shapes
 * on a 20-unit grid, scaled to the DPI asked for. SymbolButton keeps an optional symbol and
 * renders a new bitmap whenever the symbol, its fore color or its DPI changes, disposing the
 * bitmap it replaces.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Windows.Media.Imaging;

namespace Sync
{
    internal static class IconRenderer
    {
        /// <summary>
        /// Returns a copy made with new Bitmap(decoded), so the result no longer depends on the
        /// resource stream, which is disposed on return; throws InvalidDataException when the .png
        /// fallback is missing too.
        /// </summary>
        internal static Bitmap LoadBitmap(string name)
        {
            var type = Assembly.GetExecutingAssembly();
            using (var stream = type.GetManifestResourceStream("GardaTra.Icons." + name + ".ico"))
            {
                // WPF is absent under Mono, so there only the .png is read.
                if (stream != null && Type.GetType("Mono.Runtime") == null)
                {
                    var icon = DecodeIcon(stream);
                    if (icon != null) return icon;
                }
            }
            using (var stream = type.GetManifestResourceStream("GardaTra.Icons." + name + ".png"))
            using (var decoded = new Bitmap(stream ?? throw new InvalidDataException("icon" + name)))
                return new Bitmap(decoded);
        }

        /// <summary>
        /// NoInlining keeps the WPF types inside this method, so the JIT does not need them when
        /// compiling LoadBitmap on Mono, where this method is never called.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static Bitmap DecodeIcon(Stream stream)
        {
                    try
                    {
                        // OnLoad reads the whole stream now, so the frame stays usable after the
                        // caller disposes the stream; Frames[0] takes the first image stored in
                        // the .ico.
                        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                        var frame = decoder.Frames[0];
                        // Re-encoding the frame to PNG in memory gives GDI+ a format it can read
                        // into a Bitmap.
                        var encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(frame);
                        using (var buffer = new MemoryStream())
                        {
                            encoder.Save(buffer);
                            buffer.Position = 0;
                            using (var decoded = new Bitmap(buffer)) return new Bitmap(decoded);
                        }
                    }
                    catch (NotSupportedException) { }
                    catch (FileFormatException) { }
                    catch (InvalidOperationException) { }
                    return null;
        }

        internal static Bitmap RenderSymbol(SyncSymbol symbol, Color color, int dpi)
        {
            // 18 pixels at 96 DPI, scaled linearly with a floor of 14: 144 DPI gives 27, 192 gives
            // 36, 60 DPI gives 11.25, raised to 14.
            var pixels = Math.Max(14, (int)Math.Round(18 * dpi / 96.0));
            // The caller owns the returned bitmap; a symbol not matched below leaves it blank.
            var bitmap = new Bitmap(pixels, pixels);
            using (var graphics = Graphics.FromImage(bitmap))
            using (var pen = new Pen(color, 1.65f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            {
                void Points(PointF[] points) { graphics.DrawLines(pen, points); }

                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // All coordinates below are on a 20×20 grid, and the transform also scales the pen
                // width; at 27 pixels the factor is 1.35.
                graphics.ScaleTransform(pixels / 20f, pixels / 20f);
                switch (symbol)
                {
                    case SyncSymbol.Pending:
                        graphics.DrawRectangle(pen, 2.5f, 2.5f, 15f, 15f);
                        graphics.DrawLine(pen, 2.5f, 7f, 17.5f, 7f);
                        graphics.DrawLine(pen, 8f, 7f, 8f, 17.5f);
                        break;
                    case SyncSymbol.PendingPinned:
                        Points(new[] { new PointF(1.8f, 10), new PointF(6, 10), new PointF(8.5f, 4), new PointF(12, 16), new PointF(14, 10), new PointF(18.2f, 10) });
                        break;
                    case SyncSymbol.Synced:
                        // Three horizontal lines each carry a radius-2 circle at x 7, 12, 7; the
                        // line segments stop 2 units either side of the centre, so they end at the
                        // circle's edge.
                        foreach (var y in new[] { 4, 10, 16 })
                        {
                            int x = y == 10 ? 12 : 7;
                            graphics.DrawLine(pen, 2, y, x - 2, y);
                            graphics.DrawLine(pen, x + 2, y, 18, y);
                            graphics.DrawEllipse(pen, x - 2, y - 2, 4, 4);
                        }
                        break;
                    case SyncSymbol.SyncedPinned:
                        Points(new[] { new PointF(2, 16.5f), new PointF(2, 4.5f), new PointF(7.5f, 4.5f), new PointF(9.5f, 7), new PointF(18, 7), new PointF(18, 16.5f), new PointF(2, 16.5f) });
                        break;
                    case SyncSymbol.Offline:
                        // Two 145° arcs starting at 194° and 14° leave gaps on the circle, and
                        // each polyline that follows draws a hook near one gap.
                        graphics.DrawArc(pen, 3, 3, 14, 14, 194, 145); graphics.DrawArc(pen, 3, 3, 14, 14, 14, 145);
                        Points(new[] { new PointF(17.3f, 3.4f), new PointF(17, 8), new PointF(12.8f, 7.4f) });
                        Points(new[] { new PointF(2.7f, 16.6f), new PointF(3, 12), new PointF(7.2f, 12.6f) });
                        break;
                    case SyncSymbol.OfflinePinned:
                        graphics.DrawLine(pen, 7, 4, 7, 16); graphics.DrawLine(pen, 13, 4, 13, 16);
                        break;
                    case SyncSymbol.Error:
                        Points(new[] { new PointF(6, 3), new PointF(16, 10), new PointF(6, 17), new PointF(6, 3) });
                        break;
                    case SyncSymbol.ErrorPinned:
                        graphics.DrawEllipse(pen, 2, 2, 16, 16); Points(new[] { new PointF(6, 10), new PointF(9, 13), new PointF(14, 7) });
                        break;
                    case SyncSymbol.SyncingPinned:
                        graphics.DrawEllipse(pen, 2, 2, 16, 16); graphics.DrawLine(pen, 10, 6, 10, 11); graphics.DrawEllipse(pen, 9.65f, 13.4f, .7f, .7f);
                        break;
                    case SyncSymbol.Syncing:
                        // Each Bézier starts where the previous one ended, and CloseFigure joins
                        // the last end back to (5, 15) before the outline is stroked.
                        using (var path = new GraphicsPath())
                        {
                            path.AddBezier(5, 15, 1, 15, 1, 9, 5.5f, 9);
                            path.AddBezier(5.5f, 9, 6.2f, 3, 14, 3, 15, 9.5f);
                            path.AddBezier(15, 9.5f, 19.8f, 9.1f, 19.2f, 15, 15, 15);
                            path.CloseFigure(); graphics.DrawPath(pen, path);
                        }
                        break;
                    case SyncSymbol.ConflictPinned:
                    case SyncSymbol.Conflict:
                        // ConflictPinned draws the chevron's tip at y 15 with a bar at y 18;
                        // Conflict puts the tip at y 5 with the bar at y 2, on the same vertical
                        // shaft.
                        bool down = symbol == SyncSymbol.ConflictPinned;
                        int shaft = down ? 15 : 5, head = down ? 10 : 10;
                        graphics.DrawLine(pen, 10, 5, 10, 15);
                        Points(new[] { new PointF(5, head), new PointF(10, shaft), new PointF(15, head) });
                        graphics.DrawLine(pen, 4, down ? 18 : 2, 16, down ? 18 : 2);
                        break;
                }
            }
            return bitmap;
        }
    }

    /// <summary>
    /// Button that shows a rendered symbol before its text and sizes itself to fit both.
    /// </summary>
    internal sealed class SymbolButton : Button
    {
        /// <summary>
        /// Setting the same value does nothing; any change re-renders, and null clears the image.
        /// </summary>
        SyncSymbol? symbol; internal SyncSymbol? Symbol { get => symbol; set { if (symbol != value) { symbol = value; Refresh(); } } }
        internal SymbolButton() { AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink; TextImageRelation = TextImageRelation.ImageBeforeText; ImageAlign = ContentAlignment.MiddleCenter; if (!Mono) HookDpi(); ForeColorChanged += (s, e) => Refresh(); }
        // Mono's Windows Forms has no DeviceDpi or DpiChangedAfterParent; there the button draws at 96 DPI.
        static readonly bool Mono = Type.GetType("Mono.Runtime") != null;
        /// <summary>
        /// Like WindowsDpi below, kept out of line so the JIT resolves these DPI members only when
        /// the method is actually called, which happens only off Mono.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] void HookDpi() { DpiChangedAfterParent += (s, e) => Refresh(); }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] int WindowsDpi() { return DeviceDpi; }
        /// <summary>
        /// Hides Control.Refresh, so only calls made through a SymbolButton reference re-render the
        /// image; the old bitmap is disposed only after Image has been set to its replacement.
        /// </summary>
        new void Refresh() { var previous = Image; Image = symbol.HasValue ? IconRenderer.RenderSymbol(symbol.Value, ForeColor, Mono ? 96 : WindowsDpi()) : null; previous?.Dispose(); }
        /// <summary>
        /// The image is detached before it is disposed so the base disposal never sees a disposed
        /// bitmap.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) { var image = Image; Image = null; image?.Dispose(); } base.Dispose(disposing); }
    }
}

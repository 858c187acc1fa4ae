/*
 * Shows a dialog with a localized disclaimer, a tab for each embedded legal text, and a Close
 * button bound to Esc. The constructor loads each resource through LoadLegalText into a read-only
 * text box. For languages other than one, it moves the caret to a summary marker when a tab is
 * entered or shown. ApplyLayout runs on every Layout event and resizes the middle row so the tabs
 * fill the height left by the other rows. When a size changes after the handle exists, it queues
 * one deferred PerformLayout, and the two flags stop re-entrant and duplicate work.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using GardaTra.Localization;
using App.Text;

namespace GardaTra.Windows {
    internal sealed class LegalWindow : Form {
        /// <summary>
        /// Tab order and the allow-list for LoadLegalText both come from this array; tab captions
        /// in the constructor must stay in the same order.
        /// </summary>
        internal static readonly string[] ResourceNames = new[] { ResourceStrings.CachedString223(), ResourceStrings.CachedString224(), ResourceStrings.CachedString225(), ResourceStrings.CachedString226(), ResourceStrings.CachedString227() };
        private readonly TableLayoutPanel _layout = new TableLayoutPanel {
            Name = ResourceStrings.CachedString200(), Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, AutoScroll = true, Padding = new Padding(8)
        };
        private readonly TabControl _tabs = new TabControl {
            Name = ResourceStrings.CachedString201(), Dock = DockStyle.Fill, Multiline = true, Margin = new Padding(0, 0, 0, 8)
        };
        private readonly Label _disclaimer = new Label {
            Name = ResourceStrings.CachedString202(), AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            Padding = new Padding(12), Margin = new Padding(0, 0, 0, 8)
        };
        private readonly Button _closeButton = new Button {
            Name = ResourceStrings.CachedString203(), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Fill,
            MinimumSize = new Size(0, 36), Margin = Padding.Empty, DialogResult = DialogResult.Cancel
        };
        private readonly string _language;
        /// <summary>
        /// Set while ApplyLayout runs, because changing sizes raises Layout again and would
        /// otherwise re-enter it.
        /// </summary>
        private bool _layoutPending;
        /// <summary>
        /// True while a deferred PerformLayout is queued, so at most one is pending.
        /// </summary>
        private bool _updatePending;
        private string Localize(string key, string fallback) => NativeLocale.Text(key, fallback, _language);
        /// <summary>
        /// Only names in ResourceNames are accepted. A missing resource, or one over 128 KiB,
        /// throws, and invalid UTF-8 throws rather than being replaced.
        /// </summary>
        internal static string LoadLegalText(string resource) {
            if (Array.IndexOf(ResourceNames, resource) < 0) throw new ArgumentException(ResourceStrings.CachedString197());
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceStrings.CachedString198() + resource)) {
                if (s == null || s.Length > 131072L) throw new InvalidDataException(ResourceStrings.CachedString199());
                using (StreamReader r = new StreamReader(s, new UTF8Encoding(false, true))) return r.ReadToEnd();
            }
        }
        /// <summary>
        /// true picks the first of two language strings, false the second.
        /// </summary>
        internal LegalWindow(bool greek) : this(greek ? ResourceStrings.CachedString58() : ResourceStrings.CachedString50()) { }
        internal LegalWindow(string language) {
            _language = NativeLocale.Normalize(language);
            Text = Localize(ResourceStrings.CachedString204(), ResourceStrings.CachedString205());
            Font = SystemFonts.MessageBoxFont;
            AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(850, 650);
            MinimumSize = new Size(520, 380);
            _layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            _layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The tab row starts at 180 px; ApplyLayout resizes it to fill the space left by the
            // other two rows.
            _layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 180f));
            _layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(_layout);
            _layout.Controls.Add(_disclaimer, 0, 0);
            _layout.Controls.Add(_tabs, 0, 1);
            _layout.Controls.Add(_closeButton, 0, 2);
            _closeButton.Text = Localize(ResourceStrings.CachedString206(), ResourceStrings.CachedString207());
            CancelButton = _closeButton;           // Esc closes
            _disclaimer.Text = Localize(ResourceStrings.CachedString208(), ResourceStrings.CachedString209());
            string[] tabTexts = new[] {
                Localize(ResourceStrings.CachedString210(), ResourceStrings.CachedString211()), Localize(ResourceStrings.CachedString212(), ResourceStrings.CachedString213()),
                Localize(ResourceStrings.CachedString214(), ResourceStrings.CachedString215()), Localize(ResourceStrings.CachedString216(), ResourceStrings.CachedString217()),
                Localize(ResourceStrings.CachedString218(), ResourceStrings.CachedString219())
            };
            for (int i = 0; i < ResourceNames.Length; i++) {
                TabPage page = new TabPage(tabTexts[i]) { Name = ResourceNames[i] };
                // The first and last replacements swap the same pair of strings in opposite
                // directions around the step that turns each '\r' into '\n'.
                string body = LoadLegalText(ResourceNames[i]).Replace(ResourceStrings.CachedString220(), ResourceStrings.CachedString221()).Replace('\r', '\n').Replace(ResourceStrings.CachedString221(), ResourceStrings.CachedString220());
                TextBox box = new TextBox {
                    Name = ResourceStrings.CachedString222(), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                    Dock = DockStyle.Fill, Text = body, BackColor = SystemColors.Window, RightToLeft = RightToLeft.No
                };
                page.Controls.Add(box);
                _tabs.TabPages.Add(page);
                if (_language != ResourceStrings.CachedString58()) {
                    void SelectSummary() {
                        // Ordinal search for the marker; the caret goes one character past its
                        // start and the box scrolls there. Nothing happens when the marker is
                        // absent.
                        int summary = box.Text.IndexOf(ResourceStrings.CachedText646(), StringComparison.Ordinal);
                        if (summary >= 0) { box.Select(summary + 1, 0); box.ScrollToCaret(); }
                    }
                    page.Enter += delegate { SelectSummary(); };
                    // Covers the tab already selected when the window first appears.
                    Shown += delegate { if (ReferenceEquals(_tabs.SelectedTab, page)) SelectSummary(); };
                }
            }
            NativeLocale.Apply(this, _language);
            // Reads the form's RightToLeft after NativeLocale.Apply, so tab layout mirrors
            // whatever that call left in effect.
            _tabs.RightToLeftLayout = RightToLeft == RightToLeft.Yes;
            _layout.Layout += OnLayoutChanged;
            // Called here before the handle exists, so no deferred layout is queued; the Layout
            // handler does the real sizing later.
            ApplyLayout();
            Shown += FitToWorkingArea;
        }
        private void ApplyLayout() {
            // Skips re-entrant calls and a layout that has no width yet.
            if (_layoutPending || _layout.ClientSize.Width < 1) return;
            _layoutPending = true;
            try {
                // Width left for the disclaimer after padding, a vertical scroll bar and 4 px of
                // slack, never below 1. Example: client width 834 with 8 px padding each side
                // gives 834 − 16 − 17 − 4 = 797 for a 17 px scroll bar.
                int contentWidth = Math.Max(1, _layout.ClientSize.Width - _layout.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 4);
                Size preferredWidth = new Size(contentWidth, 0);
                if (_disclaimer.MaximumSize != preferredWidth) _disclaimer.MaximumSize = preferredWidth;
                // At least 180 px or eight lines of the tab font. A 15 px font gives 120, so 180
                // wins.
                int tabMinimum = Math.Max(180, _tabs.Font.Height * 8);
                if (_tabs.MinimumSize.Height != tabMinimum) _tabs.MinimumSize = new Size(0, tabMinimum);
                int fixedHeight = _layout.Padding.Vertical
                    + _disclaimer.GetPreferredSize(new Size(contentWidth, 0)).Height + _disclaimer.Margin.Vertical
                    + Math.Max(_closeButton.MinimumSize.Height, _closeButton.GetPreferredSize(new Size(contentWidth, 0)).Height) + _closeButton.Margin.Vertical;
                // The tab row takes whatever height remains, but never less than its minimum plus
                // margins; below that the panel scrolls.
                int middle = Math.Max(tabMinimum + _tabs.Margin.Vertical, _layout.ClientSize.Height - fixedHeight);
                bool changed = _layout.RowStyles[1].Height != middle;
                if (changed) _layout.RowStyles[1].Height = middle;
                int viewportHeight = fixedHeight + middle;
                Size minimumScroll = new Size(0, viewportHeight);
                // Setting the scroll minimum to the full content height makes the panel show a
                // scroll bar when the window is shorter than the content.
                if (_layout.AutoScrollMinSize != minimumScroll) {
                    _layout.AutoScrollMinSize = minimumScroll;
                    changed = true;
                }
                // Properties are assigned only when they differ, and the relayout runs later
                // through BeginInvoke, so a layout pass does not loop.
                if (changed && _layout.IsHandleCreated && !_updatePending) {
                    _updatePending = true;
                    _layout.BeginInvoke(new Action(PerformDeferredLayout));
                }
            } finally { _layoutPending = false; }
        }
        private void OnLayoutChanged(object sender, LayoutEventArgs e) => ApplyLayout();
        /// <summary>
        /// Adjusts the form to the working area of the screen it is on, once it is shown.
        /// </summary>
        private void FitToWorkingArea(object sender, EventArgs e) => WindowLayout.Fit(this, Screen.FromControl(this).WorkingArea);
        private void PerformDeferredLayout() {
            // Cleared first so a change during this layout can queue another pass; a panel
            // disposed before the queued call ran is skipped.
            _updatePending = false;
            if (!_layout.IsDisposed) _layout.PerformLayout();
        }
    }
}

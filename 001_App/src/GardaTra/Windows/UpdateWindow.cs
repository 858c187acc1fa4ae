/*
 * Builds a window that shows the state of an UpdateManager and lets the user check for, download,
 * cancel and install an update, and turn automatic updates on or off. The constructor lays out the
 * controls from top to bottom and subscribes RefreshState to the manager's state changes.
 * RefreshState rewrites the status text and the visibility and enabled state of the controls from
 * the manager's State, Progress, Offer and Error. Installation runs through a delegate supplied by
 * the caller, and the _installing flag cancels closing and disables the controls while it runs.
 */
using App.Records;
using App.Text;
using GardaTra.Localization;
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GardaTra.Windows
{
    /// <summary>Shows and controls the in-place update process.</summary>
    internal sealed class UpdateWindow : Form
    {
        private readonly string _language;
        private readonly UpdateManager _updates;
        /// <summary>
        /// The delegate receives the manager's LaunchInstaller; its bool result decides in
        /// InstallAsync whether Close is called.
        /// </summary>
        private readonly Func<Action, Task<bool>> _install;
        private readonly Label _status = new Label { AutoSize = true };
        private readonly CheckBox _automatic = new CheckBox { AutoSize = true };
        private readonly Button _check = new Button { AutoSize = true };
        private readonly Button _download = new Button { AutoSize = true };
        private readonly Button _installButton = new Button { AutoSize = true };
        private readonly Button _cancel = new Button { AutoSize = true };
        private readonly ProgressBar _progress = new ProgressBar { Dock = DockStyle.Top };
        /// <summary>
        /// Set only while RefreshState copies the manager's Automatic value into the check box, so
        /// the CheckedChanged handler can tell that change from a user click and skip SetAutomatic.
        /// </summary>
        private bool _updating;
        /// <summary>
        /// True for the span of InstallAsync; it blocks re-entry, cancels FormClosing and disables
        /// the buttons and the check box.
        /// </summary>
        private bool _installing;

        private string L(string key, string fallback) { return NativeLocale.Text(key, fallback, _language); }

        internal UpdateWindow(UpdateManager updates, Func<Action, Task<bool>> install)
        {
            // The language is captured once, so a later change to Program.Language does not affect
            // an open window.
            _language = Program.Language;
            _updates = updates;
            _install = install;
            Text = L(ResourceStrings.CachedText526(), ResourceStrings.CachedText527());
            Font = SystemFonts.MessageBoxFont;
            AutoScaleMode = AutoScaleMode.Dpi;
            Icon = Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(640, 450);
            MinimumSize = new Size(480, 380);
            MaximizeBox = false;
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(22), AutoScroll = true };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Controls.Add(layout);
            layout.SizeChanged += delegate { WindowLayout.FitContentWidth(layout); };
            // Each call puts the control on a new auto-sized row below the previous ones by using
            // RowCount and then incrementing it, so the order of the add calls is the
            // top-to-bottom order on screen.
            Action<Control> add = delegate (Control control)
            {
                control.Margin = new Padding(0, 0, 0, 16);
                layout.Controls.Add(control, 0, layout.RowCount++);
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            };
            // The heading reuses the window title, so Text must be assigned before this line.
            add(new Label { Text = Text, AutoSize = true, Font = new Font(Font.FontFamily, 17, FontStyle.Bold) });
            add(new Label { AutoSize = true, Text = L(ResourceStrings.CachedText528(), ResourceStrings.CachedText529()) + _updates.CurrentVersion });
            _status.MaximumSize = new Size(550, 0);
            add(_status);
            add(_progress);
            _automatic.Text = L(ResourceStrings.CachedText530(), ResourceStrings.CachedText531());
            add(_automatic);
            var note = new Label { AutoSize = true, MaximumSize = new Size(550, 0), Text = L(ResourceStrings.CachedText532(), ResourceStrings.CachedText533()) };
            add(note);
            var row = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true };
            _check.Text = L(ResourceStrings.CachedText534(), ResourceStrings.CachedText535());
            _download.Text = L(ResourceStrings.CachedText536(), ResourceStrings.CachedText537());
            _installButton.Text = L(ResourceStrings.CachedText538(), ResourceStrings.CachedText539());
            _cancel.Text = L(ResourceStrings.CachedText540(), ResourceStrings.CachedText541());
            row.Controls.AddRange(new Control[] { _check, _download, _installButton, _cancel });
            add(row);
            _automatic.CheckedChanged += delegate
            {
                // When SetAutomatic returns false, the message is shown and RefreshState resets
                // the check box to the manager's Automatic value; that reset runs with _updating
                // set, so it does not call SetAutomatic again.
                if (!_updating && !_updates.SetAutomatic(_automatic.Checked))
                {
                    MessageBox.Show(this, L(ResourceStrings.CachedText743(), ResourceStrings.CachedText744()), ResourceStrings.CachedString51());
                    RefreshState();
                }
            };
            _check.Click += async delegate { await _updates.CheckForUpdatesAsync(true).ConfigureAwait(true); };
            _download.Click += async delegate { await _updates.DownloadUpdateAsync().ConfigureAwait(true); };
            _cancel.Click += delegate { _updates.CancelOperation(); };
            _installButton.Click += async delegate { await InstallAsync().ConfigureAwait(true); };
            FormClosing += delegate (object sender, FormClosingEventArgs e)
            {
                if (_installing) { e.Cancel = true; return; }
                // Closing during a download stops it through CancelOperation, the same call the cancel
                // button makes.
                if (_updates.State == UpdateState.Downloading) { _updates.CancelOperation(); }
            };
            // RefreshState is unsubscribed both on FormClosed and in Dispose.
            _updates.AddStateChanged(RefreshState);
            FormClosed += delegate { _updates.RemoveStateChanged(RefreshState); };
            NativeLocale.Apply(this, _language);
            Shown += delegate
            {
                // Fitting waits for Shown, so it measures against the working area of the screen
                // the window actually opened on, and then refits the content width.
                WindowLayout.Fit(this, System.Windows.Forms.Screen.FromControl(this).WorkingArea);
                WindowLayout.FitContentWidth(layout);
            };
            // The first fill makes the controls match the manager's current state before any
            // change event arrives.
            RefreshState();
        }

        private async Task InstallAsync()
        {
            // A second click while an install runs returns at once; the flag is set and
            // RefreshState is run before the await, so the controls are disabled while waiting.
            if (_installing) { return; }
            _installing = true;
            RefreshState();
            try
            {
                // LaunchInstaller is passed uncalled, and the supplied delegate decides when to
                // invoke it; IsDisposed is checked because the window may have been disposed
                // during the await.
                if (await _install(_updates.LaunchInstaller).ConfigureAwait(true) && !IsDisposed) { Close(); }
            }
            catch (Exception exception)
            {
                // Any exception is logged and, if the window still exists, shown as a localized
                // message mapped by Message from UpdateManager.DescribeError.
                Logger.AppendLog(ResourceStrings.GetString1041(), exception);
                if (!IsDisposed)
                {
                    MessageBox.Show(this, Message(UpdateManager.DescribeError(exception)), ResourceStrings.CachedString51(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }
            finally
            {
                // Cleared whatever the outcome, so the controls are enabled again.
                _installing = false;
                if (!IsDisposed) { RefreshState(); }
            }
        }

        private string Message(string value)
        {
            // Compares the error text with fixed strings and maps each match to a localized
            // message; three values share one message, and any value that matches none of them
            // gets the last, general message.
            if (value == ResourceStrings.CachedText493() || value == ResourceStrings.CachedText499() || value == ResourceStrings.CachedText501())
            {
                return L(ResourceStrings.CachedText542(), ResourceStrings.CachedText543());
            }
            if (value == ResourceStrings.CachedText509())
            {
                return L(ResourceStrings.CachedText544(), ResourceStrings.CachedText545());
            }
            if (value == ResourceStrings.CachedText494())
            {
                return L(ResourceStrings.CachedText546(), ResourceStrings.CachedText547());
            }
            if (value == ResourceStrings.CachedString144())
            {
                return L(ResourceStrings.CachedText548(), ResourceStrings.CachedText549());
            }
            if (value == ResourceStrings.CachedText497())
            {
                return L(ResourceStrings.CachedText550(), ResourceStrings.CachedText551());
            }
            return L(ResourceStrings.CachedText552(), ResourceStrings.CachedText553());
        }

        private void RefreshState()
        {
            // Returns early once the window is disposed, because the manager's state-change event
            // can still call this method, and setting properties on disposed controls would fail.
            if (IsDisposed) { return; }
            _updating = true;
            _automatic.Checked = _updates.Automatic;
            _updating = false;
            switch (_updates.State)
            {
                case UpdateState.Checking: _status.Text = L(ResourceStrings.CachedText554(), ResourceStrings.CachedText555()); break;
                case UpdateState.Current: _status.Text = L(ResourceStrings.CachedText556(), ResourceStrings.CachedText557()); break;
                // The Available and Ready cases read Offer.version, so the manager must hold an
                // offer in those states.
                case UpdateState.Available: _status.Text = L(ResourceStrings.CachedText558(), ResourceStrings.CachedText559()) + _updates.Offer.version; break;
                case UpdateState.Downloading: _status.Text = L(ResourceStrings.CachedText560(), ResourceStrings.CachedText561()) + _updates.Progress + ResourceStrings.CachedText562(); break;
                // The Ready text contains a placeholder that Replace fills with the offered
                // version.
                case UpdateState.Ready: _status.Text = L(ResourceStrings.CachedText563(), ResourceStrings.CachedText564()).Replace(ResourceStrings.CachedString109(), _updates.Offer.version); break;
                case UpdateState.Failed: _status.Text = ResourceStrings.CachedString34(); break;
                default: _status.Text = L(ResourceStrings.CachedText565(), ResourceStrings.CachedText566()); break;
            }
            // A non-null Error is appended in its mapped, localized form, and goes on a new line
            // only when the status already has text.
            if (_updates.Error != null) { _status.Text += (_status.Text.Length > 0 ? Environment.NewLine : ResourceStrings.CachedString34()) + Message(_updates.Error); }
            _progress.Visible = _updates.State == UpdateState.Downloading;
            // ProgressBar.Value throws if the value is outside Minimum to Maximum, which default
            // to 0 and 100, so Progress must stay in that range in every state, not only while
            // downloading.
            _progress.Value = _updates.Progress;
            // Check is disabled while the manager is busy or an install runs; download, install
            // and cancel are each shown only in the state that uses them.
            _check.Enabled = !_updates.Busy && !_installing;
            _download.Visible = _updates.State == UpdateState.Available;
            _download.Enabled = !_installing;
            _installButton.Visible = _updates.State == UpdateState.Ready;
            _installButton.Enabled = !_installing;
            _cancel.Visible = _updates.State == UpdateState.Downloading;
            _automatic.Enabled = !_installing;
        }

        protected override void Dispose(bool disposing)
        {
            // The subscription is also dropped here in case the window is disposed without being
            // closed, and the icon extracted in the constructor is disposed.
            if (disposing) { _updates.RemoveStateChanged(RefreshState); Icon?.Dispose(); }
            base.Dispose(disposing);
        }
    }
}

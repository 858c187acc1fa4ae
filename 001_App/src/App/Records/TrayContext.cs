/*
 * Runs the app as a notification-area context that opens editor windows from clipboard text or on
 * request. Requests arrive from several places: the tray menu, a double-click, a global hotkey,
 * and two cross-process events signalled through SingleInstance. Event callbacks run on
 * thread-pool threads and reach the UI thread only through PostToUi and a hidden control. The
 * shared _closing and _disposed flags block new work during an exit prompt or after shutdown.
 * Passing any TrayOverrides switches to a no-tray mode: the icon is hidden, balloons are
 * suppressed, and update, companion and preference-saving features are skipped.
 */
#nullable disable

using App.Text;
using GardaTra.Localization;
using GardaTra.Windows;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace App.Records
{
    internal sealed class TrayContext : ApplicationContext
    {
        private readonly NotifyIcon _trayIcon;
        private readonly HotKeyWindow _hotKey;
        /// <summary>
        /// Hidden control used only as a BeginInvoke target for marshalling thread-pool callbacks
        /// onto the UI thread.
        /// </summary>
        private readonly Control _dispatcher;
        private readonly RegisteredWaitHandle _importWait;
        private readonly RegisteredWaitHandle _openWait;
        private readonly Icon _appIcon;
        private readonly Func<string> _clipboardText;
        private readonly Func<string, EditorWindow> _createWindow;
        private readonly bool _noTray;
        private readonly UpdateManager _updateManager;
        private UpdateWindow _updateWindow;
        private bool _closing;
        private bool _disposed;
        private bool _closedNoticeShown;
        /// <summary>
        /// Time of the last accepted import, used by ImportClipboard's 600 ms debounce.
        /// </summary>
        private DateTime _lastImportAt = DateTime.MinValue;

        /// <summary>
        /// The key and fallback pair is kept in Tag so ChangeLanguage can re-translate this
        /// top-level item later. Items added any other way are skipped by that pass.
        /// </summary>
        private ToolStripMenuItem AddMenu(
            string key, string fallback,
            ContextMenuStrip menu, EventHandler onClick = null)
        {
            var item = new ToolStripMenuItem(
                Program.GetText(key, fallback, null));
            item.Tag = new[] { key, fallback };
            if (onClick != null) item.Click += onClick;
            menu.Items.Add(item);
            return item;
        }

        internal TrayContext(
            SingleInstance instance, bool autoImport, bool openEditor,
            TrayOverrides overrides = null)
        {
            // A non-null overrides object enables no-tray mode even when both of its delegates are
            // null.
            _noTray = overrides != null;
            // The default reader returns Unicode clipboard text, or a resource-string value when
            // the clipboard holds no text.
            _clipboardText = overrides?.textSource
                ?? (() => Clipboard.ContainsText(TextDataFormat.UnicodeText)
                    ? Clipboard.GetText(TextDataFormat.UnicodeText)
                    : ResourceStrings.CachedString34());
            _createWindow = overrides?.windowFactory
                ?? (text => new EditorWindow(
                    text,
                    new Uri(ResourceStrings.CachedText452()),
                    null, null, null));
            _dispatcher = new Control();
            // Reading Handle forces the window handle to be created now, on the constructing
            // thread. Without it, PostToUi's IsHandleCreated check would drop every posted action.
            _ = _dispatcher.Handle;
            _appIcon = Icon.ExtractAssociatedIcon(
                Application.ExecutablePath);
            _trayIcon = new NotifyIcon
            {
                Icon = _appIcon, Visible = !_noTray,
                Text = ResourceStrings.CachedString62()
            };
            var menu = new ContextMenuStrip();
            AddMenu("tray.open", "Open GardaTra",
                menu, OnOpenClicked);
            AddMenu("tray.import", "Import from clipboard",
                menu, OnImportClicked);
            AddMenu(ResourceStrings.CachedString67(),
                ResourceStrings.CachedString68(),
                menu, LaunchCompanion);
            var hotKeyItem = AddMenu(
                "tray.useEscape",
                "Use Escape to close the window",
                menu);
            // Retries hotkey registration on demand. On success the menu item is hidden, since it
            // only exists to offer this retry.
            hotKeyItem.Click += (_, _) =>
            {
                if (_hotKey.TryRegister())
                {
                    hotKeyItem.Visible = false;
                    ShowInformation(Program.GetText(
                        ResourceStrings.CachedText570(),
                        ResourceStrings.CachedText571(), null));
                    return;
                }
                ShowInformation(Program.GetText(
                    ResourceStrings.CachedText572(),
                    ResourceStrings.CachedText573(), null));
            };
            var startupItem = AddMenu(
                "tray.openOnStartup", "Open on startup",
                menu);
            // The startup item starts checked only when the stored registry value matches this
            // executable path. A lookup failure is logged and leaves it unchecked.
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser
                    .OpenSubKey(ResourceStrings.CachedString73());
                startupItem.Checked =
                    AppHelpers.MatchesExecutablePath(
                        key?.GetValue(ResourceStrings.CachedString74())
                        as string,
                        Application.ExecutablePath);
            }
            catch (Exception error)
            {
                Logger.AppendLog(
                    "Startup registry lookup failed", error);
            }
            startupItem.Click += (_, _) =>
            {
                // The new state is computed first but applied only after the registry write
                // succeeds, so a failed save leaves the checkmark unchanged.
                var desired = !startupItem.Checked;
                try
                {
                    using var key = Microsoft.Win32.Registry.CurrentUser
                        .CreateSubKey(ResourceStrings.CachedString73());
                    if (desired)
                        key.SetValue(ResourceStrings.CachedString74(),
                            ResourceStrings.CachedString128()
                            + Application.ExecutablePath
                            + ResourceStrings.CachedString129());
                    else if (AppHelpers.MatchesExecutablePath(
                        key.GetValue(ResourceStrings.CachedString74()) as string,
                        Application.ExecutablePath))
                        key.DeleteValue(ResourceStrings.CachedString74(), false);
                    startupItem.Checked = desired;
                }
                catch (Exception error)
                {
                    Logger.AppendLog(
                        "Startup preference could not be saved", error);
                    ShowInformation(Program.GetText(
                        "win.tray.error.startup",
                        "{0} could not save the startup preference.", null));
                }
            };
            // The update manager and its menu item exist only in tray mode. ShowUpdateDialog
            // relies on the manager being non-null because it can only be reached from that item.
            if (!_noTray)
            {
                _updateManager = new UpdateManager(
                    null, null, null, true);
                _updateManager.AddOfferDiscovered(ShowUpdateBalloon);
                AddMenu("tray.checkForUpdates",
                    "Check for updates",
                    menu, ShowUpdateDialog);
            }
            AddMenu(ResourceStrings.CachedString78(),
                ResourceStrings.CachedString79(), menu,
                (_, _) => MessageBox.Show(
                    ResourceStrings.CachedText567()
                    + Application.ProductVersion
                    + ResourceStrings.CachedString221()
                    + Program.GetText(
                        ResourceStrings.CachedText568(),
                        ResourceStrings.CachedText569(), null),
                    ResourceStrings.CachedString51(),
                    MessageBoxButtons.OK, MessageBoxIcon.Information));
            AddMenu(ResourceStrings.CachedString80(),
                ResourceStrings.CachedString81(), menu,
                (_, _) =>
                {
                    using var legal = new LegalWindow(Program.Language);
                    legal.ShowDialog();
                });
            var languageMenu = AddMenu("tray.changeLanguage",
                "Change language", menu);
            languageMenu.DropDown.AutoSize = true;
            foreach (var language in NativeLocale.Languages)
            {
                // The code is copied into a local so each click closure captures its own language.
                // Tag keeps the code for the checkmark refresh in ChangeLanguage.
                var code = language.Code;
                var item = new ToolStripMenuItem(language.NativeName)
                {
                    Tag = language.Code,
                    Checked = code == Program.Language,
                    RightToLeft = language.IsRtl
                        ? RightToLeft.Yes : RightToLeft.No
                };
                item.Click += (_, _) => ChangeLanguage(
                    code, menu, languageMenu);
                languageMenu.DropDownItems.Add(item);
            }
            menu.Items.Add(new ToolStripSeparator());
            AddMenu("tray.exit", "Exit", menu, ExitFromTray);
            menu.RightToLeft = NativeLocale.IsRtl
                ? RightToLeft.Yes : RightToLeft.No;
            _trayIcon.ContextMenuStrip = menu;
            _trayIcon.DoubleClick += OnTrayDoubleClick;
            // Registration of the global hotkey is requested only in tray mode. The Escape menu
            // item and the fallback notice below appear only when registration did not succeed.
            _hotKey = new HotKeyWindow(!_noTray);
            _hotKey.AddPressedHandler(ImportClipboard);
            hotKeyItem.Visible =
                !_hotKey.Registered;
            // With executeOnlyOnce false, the callback runs on a pool thread every time the event
            // is signalled, until Shutdown unregisters it.
            _importWait = ThreadPool.RegisterWaitForSingleObject(
                instance.ImportEvent, OnImportRequested,
                null, Timeout.Infinite, false);
            _openWait = ThreadPool.RegisterWaitForSingleObject(
                instance.OpenEvent, OnOpenRequested,
                null, Timeout.Infinite, false);
            if (!_hotKey.Registered)
                ShowInformation(Program.GetText(
                    "win.instance.notice.fallback",
                    "Use Escape or Ctrl+Alt+X to close.", null));
            // The startup action is posted rather than called, so it runs once the message loop is
            // pumping. autoImport takes precedence over openEditor.
            if (autoImport)
                PostToUi(ImportClipboard);
            else if (openEditor)
                PostToUi(OpenFirstWindow);
        }

        private void ShowUpdateBalloon(string version)
        {
            ShowInformation(Program.GetText(
                ResourceStrings.CachedString107(),
                ResourceStrings.CachedString108(), null)
                .Replace(ResourceStrings.CachedString109(), version));
        }

        private void ShowInformation(string message)
        {
            // Does nothing after shutdown or in no-tray mode. Callers therefore never need to
            // check before reporting.
            if (_disposed || _noTray) return;
            _trayIcon.ShowBalloonTip(6000,
                ResourceStrings.CachedString51(),
                message, ToolTipIcon.Info);
        }

        private void Track(EditorWindow window)
        {
            // The handler is attached before Show so even an immediate close is reported.
            window.FormClosed += ReportClosedWindow;
            window.Show();
        }

        private void OpenFirstWindow()
        {
            if (_closing || _disposed) return;
            // Reuses the most recently opened editor that is neither an import window nor
            // disposed, restoring it if minimized. A new empty window is created only when none
            // exists.
            var window = Application.OpenForms.OfType<EditorWindow>()
                .LastOrDefault(w => !w.IsImportWindow && !w.IsDisposed);
            if (window is not null)
            {
                if (window.WindowState == FormWindowState.Minimized)
                    window.WindowState = FormWindowState.Normal;
                window.Show();
                if (!_noTray) window.Activate();
                return;
            }
            try { Track(_createWindow(null)); }
            catch (Exception error)
            {
                Logger.AppendLog(
                    "Import window could not be opened", error);
                ShowInformation(AppHelpers.GetErrorMessage(
                    AppHelpers.ClassifyError(error)));
            }
        }

        private void ImportClipboard()
        {
            // Debounce: a hotkey press at t=0 followed by a double-click at t=0.4 s opens one
            // window, not two. The timestamp is updated before reading, so a failed read also
            // starts the 600 ms window.
            var now = DateTime.UtcNow;
            if (_closing || _disposed
                || now - _lastImportAt
                    < TimeSpan.FromMilliseconds(600)) return;
            _lastImportAt = now;
            try
            {
                var text = _clipboardText();
                if (string.IsNullOrWhiteSpace(text))
                {
                    ShowInformation(Program.GetText(
                        "win.tray.noContent",
                        "The clipboard does not contain printable content.", null));
                    return;
                }
                Track(_createWindow(TextHelpers.NormalizeText(text)));
            }
            catch (ExternalException error)
            {
                Logger.AppendLog(
                    "Clipboard could not be read", error);
                ShowInformation(Program.GetText(
                    "win.tray.error.readClipboard",
                    "{0} could not read this clipboard.", null));
            }
            catch (EncoderFallbackException)
            {
                ShowInformation(Program.GetText(
                    "win.tray.emptyContent",
                    "Nothing printable was found in the clipboard.", null));
            }
            catch (ArgumentException)
            {
                ShowInformation(Program.GetText(
                    "win.tray.unsupported",
                    "This clipboard content is not supported.", null));
            }
            catch (Exception error)
            {
                Logger.AppendLog(
                    "Clipboard import failed", error);
                // Step8 has no case in GetErrorMessage, so this shows the generic fallback text.
                ShowInformation(AppHelpers.GetErrorMessage(
                    ProcessStep.Step8));
            }
        }

        private void ChangeLanguage(
            string language, ContextMenuStrip menu,
            ToolStripMenuItem languageMenu)
        {
            // Unsupported codes and the current language are ignored. In tray mode the preference
            // is saved first, and the UI is left untouched if saving fails.
            if (!NativeLocale.IsSupported(language)
                || language == Program.Language)
                return;
            if (!_noTray
                && !NativeLocale.SavePreference(language))
            {
                ShowInformation(Program.GetText(
                    "win.tray.error.saveLanguage",
                    "Language preference could not be saved.", null));
                return;
            }
            Program.UseLanguage(language);
            // Only top-level items created by AddMenu carry a two-string Tag. The separator and
            // the language entries in the submenu are skipped by this pass.
            foreach (ToolStripItem item in menu.Items)
                if (item.Tag is string[] keys
                    && keys.Length == 2)
                    item.Text = Program.GetText(
                        keys[0], keys[1], null);
            foreach (var item in languageMenu.DropDownItems)
                if (item is ToolStripMenuItem option)
                    option.Checked = string.Equals(
                        option.Tag as string,
                        Program.Language,
                        StringComparison.Ordinal);
            menu.RightToLeft = NativeLocale.IsRtl
                ? RightToLeft.Yes : RightToLeft.No;
            if (!_noTray) TaskbarIntegration.ApplyJumpList();
            ShowInformation(Program.GetText(
                "win.tray.languageChanged",
                "Language changed.", null));
        }

        /// <summary>
        /// The flags are tested both before queueing and again when the action runs, because
        /// shutdown or an exit prompt may start in between. An InvalidOperationException from a
        /// handle destroyed concurrently is swallowed, dropping the action.
        /// </summary>
        private void PostToUi(Action action)
        {
            try
            {
                if (!_disposed && _dispatcher.IsHandleCreated
                    && !_dispatcher.IsDisposed)
                    _dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (!_disposed && !_closing) action();
                    }));
            }
            catch (InvalidOperationException) { }
        }

        private async Task ExitAfterPromptsClosedAsync()
        {
            // Setting _closing blocks re-entry and stops imports and window opening while prompts
            // are shown.
            if (_closing || _disposed) return;
            _closing = true;
            try
            {
                // OpenForms is copied with ToArray because closing windows changes the collection.
                // The loop stops at the first window that declines, which cancels the exit.
                foreach (var window
                         in Application.OpenForms.OfType<EditorWindow>().ToArray())
                {
                    var canExit = await window.ConfirmAndCloseAsync();
                    if (!canExit) return;
                }
                ExitThread();
            }
            finally
            {
                // _closing is reset unless shutdown has already run, so a cancelled exit leaves
                // the tray fully usable.
                if (!_disposed) _closing = false;
            }
        }

        /// <summary>
        /// Used by the update window. It returns false when an exit is already in progress or any
        /// editor declines to close. Otherwise it runs onClosed once all windows are closed, and
        /// ends the message loop only in tray mode.
        /// </summary>
        internal async Task<bool> CloseWindowsAsync(
            Action onClosed)
        {
            if (_closing || _disposed) return false;
            _closing = true;
            try
            {
                var windows = Application.OpenForms
                    .OfType<EditorWindow>().ToArray();
                foreach (var window in windows)
                    if (!await window.ConfirmAndCloseAsync())
                        return false;
                onClosed.Invoke();
                if (!_noTray) ExitThread();
                return true;
            }
            finally
            {
                if (!_disposed) _closing = false;
            }
        }

        /// <summary>
        /// Shutdown runs before the base call so resources are released before the message loop
        /// ends.
        /// </summary>
        protected override void ExitThreadCore()
        {
            Shutdown();
            base.ExitThreadCore();
        }

        private void Shutdown()
        {
            // Guarded by _disposed, so ExitThreadCore and Dispose can both call it safely. Setting
            // the flag first also stops any queued PostToUi actions.
            if (_disposed) return;
            _disposed = true;
            _updateManager?.Dispose();
            _updateWindow?.Dispose();
            // The waits are unregistered before the dispatcher is disposed, so no new callbacks
            // try to post to a dead handle.
            _importWait.Unregister(null);
            _openWait.Unregister(null);
            _hotKey.Dispose();
            _dispatcher.Dispose();
            // The icon is hidden before it is disposed.
            _trayIcon.Visible = false;
            _trayIcon.ContextMenuStrip.Dispose();
            _trayIcon.Dispose();
            _appIcon.Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Shutdown();
            base.Dispose(disposing);
        }

        private void OnOpenClicked(object sender, EventArgs args)
            => OpenFirstWindow();

        private void OnImportClicked(object sender, EventArgs args)
            => ImportClipboard();

        private void LaunchCompanion(object sender, EventArgs args)
        {
            // A missing file is turned into an exception so it follows the same log-and-notify
            // path as a failed start.
            if (_noTray) return;
            var path = Path.Combine(
                Path.GetDirectoryName(Application.ExecutablePath),
                ResourceStrings.CachedString103());
            try
            {
                if (!File.Exists(path))
                    throw new FileNotFoundException();
                Process.Start(new ProcessStartInfo(path)
                {
                    UseShellExecute = false
                });
            }
            catch (Exception error)
            {
                Logger.AppendLog(
                    ResourceStrings.CachedString104(), error);
                ShowInformation(Program.GetText(
                    ResourceStrings.CachedString105(),
                    ResourceStrings.CachedString106(), null));
            }
        }

        private void OnTrayDoubleClick(object sender, EventArgs args)
            => ImportClipboard();

        private void OnImportRequested(object sender, bool timedOut)
            => PostToUi(ImportClipboard);

        private void OnOpenRequested(object sender, bool timedOut)
            => PostToUi(OpenFirstWindow);

        private void ReportClosedWindow(
            object sender, FormClosedEventArgs args)
        {
            // Only the first editor closed outside an exit shows this notice, once for the life of
            // the context.
            if (_closing || _closedNoticeShown) return;
            _closedNoticeShown = true;
            ShowInformation(Program.GetText(
                "win.tray.status.disposed",
                "The editor cleaned up its printing document.", null));
        }

        private async void ExitFromTray(
            object sender, EventArgs args)
        {
            await ExitAfterPromptsClosedAsync();
        }

        private async void ShowUpdateDialog(
            object sender, EventArgs args)
        {
            // Reuses the existing update window when it is still alive, bringing it forward. A
            // check is started only when the manager is idle and does not already have an update
            // Ready.
            if (_updateWindow is null || _updateWindow.IsDisposed)
            {
                _updateWindow = new UpdateWindow(
                    _updateManager, CloseWindowsAsync);
                _updateWindow.Show();
            }
            else
            {
                _updateWindow.Show();
                _updateWindow.Activate();
            }
            if (!_updateManager.Busy
                && _updateManager.State != UpdateState.Ready)
                await _updateManager.CheckForUpdatesAsync(true);
        }
    }

    /// <summary>
    /// Test hooks: a null delegate falls back to the default clipboard reader or window factory.
    /// Supplying any instance at all puts TrayContext into no-tray mode.
    /// </summary>
    internal sealed class TrayOverrides
    {
        internal Func<string> textSource;
        internal Func<string, EditorWindow> windowFactory;
    }
}

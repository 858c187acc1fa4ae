using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CloudSync;
using EncodedStringTables;
using GardaTra.Localization;

namespace Sync
{
    /// <summary>
    /// The client's window and tray icon: device-flow sign-in, then the engine over the sync folder
    /// with status, pause/resume, sync now, open folder, keep all on the device, free up space and
    /// sign out (unregister). Closing the window hides it to the tray; Exit in the tray menu ends.
    /// With test set nothing is opened or started (the localization smoke test builds it so).
    /// </summary>
    internal sealed class SyncForm : Form
    {
        private readonly bool test;
        private bool hideOnce, exiting;
        private readonly NotifyIcon trayIcon;
        private readonly Label statusLabel, codeLabel;
        private readonly SymbolButton signInButton, syncButton, pauseButton, folderButton, pinButton, freeButton, signOutButton;
        private readonly ToolStripMenuItem openItem, syncItem, exitItem;
        private readonly System.Windows.Forms.Timer refreshTimer;
        private SecureStore store;
        private CloudClient client;
        private SyncEngine engine;
        private CancellationTokenSource signIn;
        private string lastError;

        private static string Localized(string sk, string en) { return LocaleHelper.LocalizedText(sk, en, null); }
        private static string RootPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), EncodedStringTable.ak()); } }

        private SymbolButton AddButton(FlowLayoutPanel panel, SyncSymbol? symbol, string text, Func<Task> action)
        {
            var button = new SymbolButton { Symbol = symbol, Text = text };
            button.Click += (s, e) => Run(action);
            panel.Controls.Add(button);
            return button;
        }

        internal SyncForm(bool quiet, bool test)
        {
            this.test = test;
            // A quiet start (autostart) keeps the window hidden on its first show; the tray stays.
            hideOnce = quiet;
            NativeLocale.Apply(this);
            Text = EncodedStringTable.ak();
            FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
            var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(12) };
            statusLabel = new Label { AutoSize = true, MaximumSize = new Size(480, 0) };
            codeLabel = new Label { AutoSize = true, MaximumSize = new Size(480, 0), Font = new Font(Font.FontFamily, Font.Size * 1.5f, FontStyle.Bold) };
            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            layout.Controls.AddRange(new Control[] { statusLabel, codeLabel, buttons });
            Controls.Add(layout);
            // The window follows the laid-out content, so longer translations and messages widen it.
            layout.SizeChanged += (s, e) => ClientSize = layout.Size;
            signInButton = AddButton(buttons, SyncSymbol.Syncing, Localized("Prihlásiť sa", "Sign in"), SignInAsync);
            syncButton = AddButton(buttons, SyncSymbol.Offline, Localized("Synchronizovať teraz", "Sync now"), () => { engine.RequestSync(); return Task.CompletedTask; });
            pauseButton = AddButton(buttons, SyncSymbol.OfflinePinned, Localized("Pozastaviť", "Pause"), () => { engine.SetPaused(!engine.IsPaused); return Task.CompletedTask; });
            folderButton = AddButton(buttons, SyncSymbol.SyncedPinned, Localized("Otvoriť priečinok", "Open folder"), () => { Process.Start(engine.syncState.root); return Task.CompletedTask; });
            pinButton = AddButton(buttons, SyncSymbol.ConflictPinned, Localized("Ponechať všetko v zariadení", "Keep all on this device"), () => engine.SyncAsync(true, CancellationToken.None));
            // Unpinning first lets the scan turn every settled local copy back into an online-only
            // placeholder.
            freeButton = AddButton(buttons, SyncSymbol.Conflict, Localized("Uvoľniť miesto", "Free up space"), async () => { await engine.SyncAsync(false, CancellationToken.None); await engine.ScanAsync(CancellationToken.None); });
            signOutButton = AddButton(buttons, null, Localized("Odhlásiť sa", "Sign out"), SignOutAsync);
            var menu = new ContextMenuStrip { RightToLeft = RightToLeft };
            openItem = new ToolStripMenuItem(Localized("Otvoriť", "Open"), null, (s, e) => ShowWindow());
            syncItem = new ToolStripMenuItem(syncButton.Text, null, (s, e) => syncButton.PerformClick());
            exitItem = new ToolStripMenuItem(Localized("Ukončiť", "Exit"), null, (s, e) => Run(ExitAsync));
            menu.Items.AddRange(new ToolStripItem[] { openItem, syncItem, new ToolStripSeparator(), exitItem });
            trayIcon = new NotifyIcon { Text = EncodedStringTable.ak(), ContextMenuStrip = menu, Visible = false };
            trayIcon.DoubleClick += (s, e) => ShowWindow();
            refreshTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            refreshTimer.Tick += (s, e) => UpdateView();
            // The status is refreshed only while the window shows it.
            VisibleChanged += (s, e) => { refreshTimer.Enabled = Visible && !test; UpdateView(); };
            UpdateView();
            if (test) return;
            using (var icon = IconRenderer.LoadBitmap("tray")) { Icon = Icon.FromHandle(icon.GetHicon()); trayIcon.Icon = Icon; }
            trayIcon.Visible = true;
            Resume();
        }

        /// <summary>
        /// Opens the store under the base directory and the client; saved credentials start the
        /// engine at once. A failure is shown as the status, so the window still opens.
        /// </summary>
        private void Resume()
        {
            try
            {
                store = new SecureStore(Launcher.BaseDirectory);
                client = new CloudClient(store);
                client.AuthInvalidated += () => BeginInvoke((Action)(() => Run(StopEngineAsync)));
                if (client.Credentials != null) StartEngine(client.Credentials.accountId);
            }
            catch (Exception error) { lastError = error.Message; }
            UpdateView();
        }

        private void StartEngine(string accountId)
        {
            var state = store.LoadDocument();
            bool created = state == null || state.unregistered;
            if (created) state = SyncEngine.CreateState(store, accountId, RootPath, false);
            engine = new SyncEngine(store, client, state, new CloudFilesProvider());
            engine.Start();
            // The folder is registered with the shell once, when its state is first created.
            if (created) ShellRegistration.Install(store, state, Application.ExecutablePath);
        }

        private async Task SignInAsync()
        {
            signIn?.Cancel();
            signIn = new CancellationTokenSource();
            if (client == null) client = new CloudClient(store ?? (store = new SecureStore(Launcher.BaseDirectory)));
            var device = await client.StartDeviceFlowAsync(Environment.MachineName, signIn.Token);
            codeLabel.Text = device.userCode;
            // The code stays on screen, so a browser that cannot be opened here only costs a step.
            try { Process.Start(client.GetVerificationUri(device).AbsoluteUri); }
            catch (System.ComponentModel.Win32Exception) { }
            var credentials = await client.PollTokenAsync(device, signIn.Token);
            codeLabel.Text = credentials.email;
            StartEngine(credentials.accountId);
        }

        /// <summary>
        /// The shell entries go first, then the engine runs its final sync, unregisters the folder
        /// and signs out; without an engine only the sign-out is sent.
        /// </summary>
        private async Task SignOutAsync()
        {
            signIn?.Cancel();
            if (engine == null) { await client.SignOutAsync(CancellationToken.None); return; }
            ShellRegistration.PrepareUninstall(store, engine.syncState);
            await engine.RunAsync(true, CancellationToken.None);
            await StopEngineAsync();
            codeLabel.Text = string.Empty;
        }

        private async Task StopEngineAsync()
        {
            var running = engine;
            engine = null;
            if (running != null) await running.DisposeAsync();
        }

        private async Task ExitAsync()
        {
            exiting = true;
            signIn?.Cancel();
            try { await StopEngineAsync(); }
            finally { trayIcon.Visible = false; Close(); }
        }

        private async void Run(Func<Task> action)
        {
            lastError = null;
            try { await action(); }
            catch (Exception error) { lastError = error.Message; }
            if (!IsDisposed) UpdateView();
        }

        private void UpdateView()
        {
            bool signedIn = client?.Credentials != null, running = engine != null;
            statusLabel.Text = lastError ?? (running ? engine.Status : signedIn ? Localized("Prihlásené", "Signed in") : Localized("Nie ste prihlásený", "Not signed in"));
            signInButton.Visible = !signedIn && !running;
            foreach (var button in new Control[] { syncButton, pauseButton, folderButton, pinButton, freeButton }) button.Enabled = running;
            signOutButton.Enabled = signedIn || running;
            syncItem.Enabled = running;
            bool paused = running && engine.IsPaused;
            pauseButton.Symbol = paused ? SyncSymbol.Error : SyncSymbol.OfflinePinned;
            pauseButton.Text = paused ? Localized("Pokračovať", "Resume") : Localized("Pozastaviť", "Pause");
        }

        private void ShowWindow() { Show(); WindowState = FormWindowState.Normal; Activate(); }

        protected override void SetVisibleCore(bool value)
        {
            if (hideOnce && value) { hideOnce = false; value = false; }
            base.SetVisibleCore(value);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing by the user only hides the window; the tray keeps the client running.
            if (!exiting && !test && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); return; }
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { refreshTimer.Dispose(); trayIcon.Dispose(); engine?.Dispose(); client?.Dispose(); }
            base.Dispose(disposing);
        }

        private static IEnumerable<Control> Descendants(Control parent)
        {
            foreach (Control child in parent.Controls) { yield return child; foreach (var inner in Descendants(child)) yield return inner; }
        }

        /// <summary>
        /// Builds the window in every catalogue language: each label, button and tray item must
        /// carry text, the layout direction must follow the language, and every control must lie
        /// inside the window once laid out.
        /// </summary>
        internal static int RunLocalizationSmokeTest()
        {
            var previous = NativeLocale.Current;
            try
            {
                foreach (var language in NativeLocale.Languages)
                {
                    NativeLocale.Current = language.Code;
                    using (var form = new SyncForm(false, true))
                    {
                        form.CreateControl();
                        form.PerformLayout();
                        var buttons = Descendants(form).OfType<Button>().ToList();
                        StorageContractChecks.Check(buttons.Count == 7 && buttons.All(button => !string.IsNullOrWhiteSpace(button.Text)) && !string.IsNullOrWhiteSpace(form.statusLabel.Text), "window_text_" + language.Code);
                        StorageContractChecks.Check(form.trayIcon.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().All(item => !string.IsNullOrWhiteSpace(item.Text)), "tray_text_" + language.Code);
                        StorageContractChecks.Check(form.RightToLeftLayout == language.IsRtl && form.trayIcon.ContextMenuStrip.RightToLeft == (language.IsRtl ? RightToLeft.Yes : RightToLeft.No), "direction_" + language.Code);
                        StorageContractChecks.Check(Descendants(form).All(control => control.Bounds.Right <= control.Parent.ClientSize.Width), "layout_fits_" + language.Code);
                    }
                }
                return 0;
            }
            catch (Exception error)
            {
                Console.Error.WriteLine("Localization: " + error.GetType().Name + ":" + error.Message);
                return 1;
            }
            finally { NativeLocale.Current = previous; }
        }
    }
}

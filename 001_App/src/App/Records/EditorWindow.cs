/*
 * Hosts one web page in a WebView2 control inside a WinForms window and ties the page's lifecycle
 * to the window. The constructor builds the status strip and error panel, and OnShown starts
 * InitializeWebViewAsync, which creates or reuses a browser environment, registers the injected
 * scripts and event handlers, and navigates to Destination. Web messages that carry this window's
 * session token then drive the state: editor ready, theme, dropped files, lifecycle and save
 * replies, and package or text results. Two counters, initGeneration and navigationGeneration,
 * make stale asynchronous work return without effect, and loadTimer turns a stalled load into a
 * failure. Closing, reloading and saving ask the page first and then, when needed, the user. When
 * a result path is given, the first outcome is written to that file, sets the exit code and closes
 * the window.
 */
using App.Text;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using GardaTra.Localization;
using GardaTra.Windows;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace App.Records
{
    /// <summary>
    /// Sealed form. Its public surface is the internal properties and the three awaitable entry
    /// points ReloadAsync, RequestSaveAsync and ConfirmAndCloseAsync, and all of them are meant to
    /// run on the UI thread.
    /// </summary>
    sealed class EditorWindow: Form
    {
        private const string PrintMenuScript = @"(function(expectedPageUri){
            'use strict';
            if(window!==window.top||location.href!==expectedPageUri||window.gardaTraWindowsHost?.contextMenu!==true)return false;
            const button=document.getElementById('printBtn'),dispatcher=window.gardaTraEditorCommandDispatcher;
            if(!button?.isConnected||button.matches(':disabled')||button.getAttribute('aria-disabled')==='true')return false;
            if(typeof window.gardaTraIsSessionExportAllowed!=='function'||window.gardaTraIsSessionExportAllowed()!==true)return false;
            if(document.activeElement?.closest('[role=""dialog""], dialog, #liveChat'))return false;
            if(Array.from(document.querySelectorAll('[role=""dialog""], dialog')).some(dialog=>dialog.getClientRects().length>0))return false;
            if(!dispatcher||typeof dispatcher.canExecute!=='function'||typeof dispatcher.execute!=='function'||!dispatcher.canExecute('file.print'))return false;
            dispatcher.execute('file.print',{source:'windows-native-context-menu'},{origin:'windows-native-context-menu'})
                .catch(error=>console.error('gardaTra native menu print failed:',error));
            return true;
        })";
        /// <summary>
        /// DWM window attribute id for dark title bar rendering. ApplyTitleBarTheme sends 1 to turn
        /// it on and 0 to turn it off.
        /// </summary>
        private const int ImmersiveDarkModeAttribute = 20;
        /// <summary>
        /// DWM attribute ids for the caption background color and the caption text color. Both take
        /// a COLORREF as a 4-byte int.
        /// </summary>
        private const int CaptionColorAttribute = 35;
        private const int TextColorAttribute = 36;
        /// <summary>
        /// Passed as both colors when the title bar is not dark, so DWM uses its default colors
        /// again instead of keeping a color set earlier.
        /// </summary>
        private const int ColorDefault = -1;

        /// <summary>
        /// The HRESULT this returns is not checked by any caller in this class.
        /// </summary>
        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

        /// <summary>
        /// Read once when the window is built. The readonly field keeps that language for the
        /// window's whole life.
        /// </summary>
        private readonly String language = Program.Language;
        /// <summary>
        /// Looks up a localized text through NativeLocale.Text for this window's language and
        /// passes a fallback text along with the key.
        /// </summary>
        private String Localize(String key, String fallback) => NativeLocale.Text(key, fallback, language);
        readonly Uri pageUri;
        readonly String resultFile;
        readonly WebViewSettings settings;
        readonly TextBuffer textBuffer;
        readonly SetupPackage package;
        /// <summary>
        /// Fresh GUID for each window. It is embedded in Destination and in the host script, sent
        /// in every outgoing message, and required on every incoming message, so messages from
        /// other pages or other windows are dropped.
        /// </summary>
        readonly String sessionToken = Guid.NewGuid().ToString();
        readonly ThemedTablePanel statusPanel;
        WebView2 webView;
        /// <summary>
        /// Guards InitializeWebViewAsync against re-entry. OnLoadTimeout clears it when it gives up
        /// on a stuck initialization.
        /// </summary>
        bool initializing;
        /// <summary>
        /// True only while ConfirmAndCloseAsync runs. It blocks reload, save and menu printing
        /// during the confirmation.
        /// </summary>
        bool closing;
        /// <summary>
        /// Set right before code calls Close, so OnFormClosing lets that close through. It also
        /// makes Alive false.
        /// </summary>
        bool closed;
        /// <summary>
        /// Set by the page's ready message. Cleared at each accepted navigation start, on process
        /// failure and on reload.
        /// </summary>
        bool editorReady;
        /// <summary>
        /// When set, ReloadAsync builds a new WebView instead of navigating the existing one.
        /// </summary>
        bool needsRecreate;
        /// <summary>
        /// Makes WriteResult write and close only once, even when several failure paths fire.
        /// </summary>
        bool resultWritten;
        bool darkMode;
        /// <summary>
        /// Raised by every initialization attempt and by a load timeout. An attempt whose captured
        /// value no longer matches returns after its next await without touching the UI.
        /// </summary>
        int initGeneration;
        /// <summary>
        /// Pending question from ConfirmLifecycleAsync. A reply completes it only if its id equals
        /// lifecycleRequestId.
        /// </summary>
        TaskCompletionSource<String> lifecycleResponse;
        String lifecycleRequestId;
        /// <summary>
        /// Pending save round trip from RequestSaveAsync. It is matched by saveRequestId and
        /// completed with null when a navigation or process failure cancels it.
        /// </summary>
        TaskCompletionSource<Dictionary<String, Object>> saveResponse;
        String saveRequestId;
        /// <summary>
        /// True while RequestSaveAsync waits. It keeps the save button disabled and rejects a
        /// second save.
        /// </summary>
        bool saving;
        /// <summary>
        /// Raised on each accepted navigation and on process failure. Saves and print menu contexts
        /// captured under an older value are discarded.
        /// </summary>
        int navigationGeneration;
        /// <summary>
        /// Custom print entry reused across context menus. It is tied to the CoreWebView2 in
        /// printMenuOwner, whose environment created it.
        /// </summary>
        CoreWebView2ContextMenuItem printMenuItem;
        CoreWebView2 printMenuOwner;
        /// <summary>
        /// Context recorded when the menu opened. It is taken and cleared by the item's selection,
        /// a later menu or any navigation.
        /// </summary>
        PrintMenuContext pendingPrintMenu;
        /// <summary>
        /// contentPanel holds errorPanel and, once created, the WebView on top of it. errorPanel is
        /// only brought forward by ShowFailure.
        /// </summary>
        Panel contentPanel = new Panel(){Dock=DockStyle.Fill},errorPanel = new Panel(){Dock=DockStyle.Fill,Padding=new Padding(28),BackColor=System.Drawing.SystemColors.Window};
        Label errorLabel = new Label(){Dock=DockStyle.Top,AutoSize=true,MaximumSize=new System.Drawing.Size(720,0)},statusLabel = new Label(){AutoSize=true,Anchor=AnchorStyles.Left,Margin=new Padding(8)};
        Button retryButton = new Button() {AutoSize=true,MinimumSize=new System.Drawing.Size(96,32),Margin=new Padding(4)},browserButton = new Button() {AutoSize=true,MinimumSize=new System.Drawing.Size(96,32),Margin=new Padding(4)},saveButton = new Button() {AutoSize=true,MinimumSize=new System.Drawing.Size(96,32),Margin=new Padding(4),Visible=false};
        FlowLayoutPanel buttonPanel = new FlowLayoutPanel(){Dock=DockStyle.Fill,AutoSize=true,WrapContents=true};
        /// <summary>
        /// Load watchdog, 60 seconds by default and settings.timeoutMs in automated runs.
        /// ShowLoading restarts it, and each tick means the page did not become ready or finish in
        /// time.
        /// </summary>
        System.Windows.Forms.Timer loadTimer = new System.Windows.Forms.Timer(){Interval=60000};
        /// <summary>
        /// 167772160 is 160 × 1024 × 1024 characters. This raises the serializer's limit so large
        /// package sources and save replies fit in one message.
        /// </summary>
        JavaScriptSerializer serializer = new JavaScriptSerializer(){MaxJsonLength=167772160};

        /// <summary>
        /// Takes the text to hand to the page, the page URI, an optional result path, optional
        /// settings and an optional package. The WebView is not created here but later, in OnShown.
        /// </summary>
        internal EditorWindow(String text,Uri page,String resultPath,WebViewSettings options = null,SetupPackage setupPackage = null) {
            // With no options but a result path, this is an automated run. Its browser data goes
            // in a folder next to the result file, and its confirmHandler answers every confirmation
            // with false, so prompts never block. With neither, settings stays null and the window
            // behaves interactively.
            pageUri = page;resultFile = resultPath;textBuffer = new TextBuffer(text);package = setupPackage;WebViewSettings effective=options;if(options==null){if(resultPath!=null){effective = new WebViewSettings();effective.browserFolder = Path.Combine(Path.GetDirectoryName(resultPath),ResourceStrings.CachedString154());effective.confirmHandler = _ => false;}else effective=null;}settings = effective;
            // The same title is reused as the caption of this window's message boxes.
            Text=ResourceStrings.CachedString51();

            // Respect Windows 125/150% settings on the first WinForms pass. DPI changes
            // arriving after creation repeat the same work-area calculation below.
            Font=System.Drawing.SystemFonts.MessageBoxFont;AutoScaleDimensions=new System.Drawing.SizeF(96f,96f);AutoScaleMode=AutoScaleMode.Dpi;StartPosition=FormStartPosition.CenterScreen;var area=Screen.FromPoint(Cursor.Position).WorkingArea;Size=new System.Drawing.Size(Math.Min(1320,Math.Max(640,area.Width-48)),Math.Min(920,Math.Max(420,area.Height-48)));MinimumSize=new System.Drawing.Size(Math.Min(740,area.Width),Math.Min(480,area.Height));Icon=System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            // Retry and browser buttons get hidden by ShowLoading, and saveButton starts hidden,
            // so only ShowFailure and UpdateSaveButton ever show them. Drag and drop is hooked on
            // both the form and contentPanel, and each accepts a single file.
            retryButton.Text=Localize(ResourceStrings.CachedString155(),ResourceStrings.CachedString156());retryButton.AccessibleName=retryButton.Text;browserButton.Text=Localize(ResourceStrings.CachedString157(),ResourceStrings.CachedString158());browserButton.AccessibleName=browserButton.Text;browserButton.Click+=new EventHandler(OnOpenInBrowserClick);retryButton.Click+=new EventHandler(OnRetryClick);saveButton.Text=Localize(ResourceStrings.CachedString159(),ResourceStrings.CachedString160());saveButton.AccessibleName=saveButton.Text;saveButton.Click+=new EventHandler(OnSaveClick);buttonPanel.Controls.AddRange(new Control[]{retryButton,browserButton,saveButton});statusPanel=new ThemedTablePanel(statusLabel,buttonPanel);errorPanel.Controls.Add(errorLabel);contentPanel.Controls.Add(errorPanel);Controls.Add(contentPanel);Controls.Add(statusPanel);AllowDrop=true;DragEnter+=new DragEventHandler(OnDragEnter);DragDrop+=new DragEventHandler(OnDragDrop);contentPanel.AllowDrop=true;contentPanel.DragEnter+=new DragEventHandler(OnDragEnter);contentPanel.DragDrop+=new DragEventHandler(OnDragDrop);
            // Automated runs keep the window fully transparent and off the taskbar. With
            // ShowWithoutActivation it also never takes focus.
            if(settings!=null){Opacity=0;ShowInTaskbar=false;}
            // The if only covers the interval. The Tick handler is attached in every mode.
            if(settings!=null)loadTimer.Interval=settings.timeoutMs;loadTimer.Tick+=new EventHandler(OnLoadTimeout);
            // First throws InvalidOperationException when no entry in NativeLocale.Languages has
            // this window's code, so the language must be one of them. Right-to-left languages
            // reverse the button order.
            if(!AppEnvironment.IsMono)HookDpiChanged();FormClosing+=new FormClosingEventHandler(OnFormClosing);NativeLocale.Apply(this,language);if(NativeLocale.Languages.First(IsCurrentLanguage).IsRtl)buttonPanel.FlowDirection=FlowDirection.RightToLeft;darkMode = IsDarkModePreferred();ApplyTheme();ShowLoading();
        }
        /// <summary>
        /// Starts WebView creation only once the window is shown. Failures inside
        /// InitializeWebViewAsync are caught there, so this async void handler does not throw them.
        /// </summary>
        protected override async void OnShown(EventArgs args) { base.OnShown(args); await InitializeWebViewAsync(); }
        /// <summary>
        /// Automated windows appear without stealing focus from whatever is active.
        /// </summary>
        protected override Boolean ShowWithoutActivation {get { return settings!=null; }}
        protected override void OnLoad(EventArgs args)
        {
            base.OnLoad(args);
            // Runs before the first show, because the size from the constructor may not fit the
            // screen the window actually opens on.
            FitToWorkingArea();
        }

        // Mono's Windows Forms has no DpiChanged (an override would stop the class loading), so
        // the handler is hooked in its own method, only where the runtime is not Mono.
        void HookDpiChanged()
        {
            // Anonymous delegate, so the DpiChanged event is only referenced when this method is
            // called.
            DpiChanged+=delegate { FitToWorkingArea(); };
        }

        protected override void OnHandleCreated(EventArgs args)
        {
            base.OnHandleCreated(args);
            // Handle recreation loses the DWM attributes, so they are set again for each new
            // handle.
            ApplyTitleBarTheme();
        }

        protected override void OnSystemColorsChanged(EventArgs args)
        {
            base.OnSystemColorsChanged(args);
            // This can fire during base construction, while statusPanel is still null.
            if (statusPanel!=null) ApplyTheme();
        }

        protected override void OnClientSizeChanged(EventArgs args)
        {
            base.OnClientSizeChanged(args);
            // Keeps the labels wrapping inside the client area. 56 matches errorPanel's 28-pixel
            // padding on both sides. With a 400-pixel client width the limits become 344 and 368,
            // and any width under 216 bottoms out at 160.
            if (errorLabel!=null) errorLabel.MaximumSize=new System.Drawing.Size(Math.Max(160,ClientSize.Width-56),0);
            if (statusLabel!=null) statusLabel.MaximumSize=new System.Drawing.Size(Math.Max(160,ClientSize.Width-32),0);
            if (buttonPanel!=null) buttonPanel.MaximumSize=new System.Drawing.Size(Math.Max(160,ClientSize.Width-32),0);
        }

        void FitToWorkingArea()
        {
            // Keep a restored window fully reachable if Windows changed
            // the display layout while it was hidden.
            if (WindowState!=FormWindowState.Normal) return;
            // Uses the working area of the screen holding most of the window.
            var working=Screen.FromRectangle(Bounds).WorkingArea;
            // Shrinks MinimumSize first. WinForms clamps Bounds to MinimumSize, so otherwise
            // FitRectangle could not make the window smaller than the old minimum.
            MinimumSize=new System.Drawing.Size(Math.Min(MinimumSize.Width,working.Width),Math.Min(MinimumSize.Height,working.Height));
            Bounds=AppHelpers.FitRectangle(Bounds,working);errorLabel.MaximumSize=new System.Drawing.Size(Math.Max(160,ClientSize.Width-56),0);
        }

        static Boolean IsDarkModePreferred()
        {
            // Registry.GetValue returns the default 1 when the value is missing and null when the
            // key is missing, and both mean light. Only an Int32 equal to 0 selects dark, and
            // denied access also means light.
            try{var v=Microsoft.Win32.Registry.GetValue(ResourceStrings.CachedString161(),ResourceStrings.CachedString162(),1);return v is Int32 value&&value==0;}catch(Exception e) when (e is UnauthorizedAccessException||e is System.Security.SecurityException){return false;}
        }

        Boolean IsCurrentLanguage(NativeLocale.Language item)
        {
            // Exact, case-sensitive comparison of the locale code.
            return item.Code==language;
        }

        void ApplyTheme()
        {
            // High contrast is passed along so the status strip can drop its dark colors.
            // ApplyTitleBarTheme also runs here, but it does nothing before a handle exists.
            statusPanel.ApplyTheme(darkMode,SystemInformation.HighContrast);ApplyTitleBarTheme();
        }

        void ApplyTitleBarTheme()
        {
            // Called from OnHandleCreated before the constructor has built statusPanel, and from
            // ApplyTheme before any handle exists. Both cases must be skipped, and so must Mono,
            // which has no dwmapi.
            if (statusPanel==null||!IsHandleCreated||AppEnvironment.IsMono) return;
            // High contrast always gets the default title bar. In dark mode the caption takes the
            // status strip's colors so the two match.
            var dark=darkMode&&!SystemInformation.HighContrast;int on=dark?1:0,back=dark?System.Drawing.ColorTranslator.ToWin32(statusPanel.BackColor):ColorDefault,fore=dark?System.Drawing.ColorTranslator.ToWin32(statusPanel.ForeColor):ColorDefault;
            // Each value is a 4-byte int passed by reference, matching the size argument 4.
            DwmSetWindowAttribute(Handle,ImmersiveDarkModeAttribute,ref on,4);DwmSetWindowAttribute(Handle,CaptionColorAttribute,ref back,4);DwmSetWindowAttribute(Handle,TextColorAttribute,ref fore,4);
        }

        void ShowLoading()
        {
            // Clears any earlier failure and hides the error panel and the retry and browser
            // buttons. Save stays disabled until UpdateSaveButton runs after the ready message.
            if (!Alive) return;HasFailure=false;Failure=null;retryButton.Visible=false;browserButton.Visible=false;statusPanel.Visible=true;statusLabel.Text=Localize(ResourceStrings.CachedString163(),ResourceStrings.CachedString164());saveButton.Enabled=false;errorPanel.Visible=false;
            // Stop then Start restarts the countdown. Start on a timer that is already running
            // would not reset it.
            loadTimer.Stop();loadTimer.Start();
        }

        Boolean hasFailure;
        /// <summary>
        /// Read by callers after a run to know whether the window ended in a failure. Only
        /// ShowLoading and the ready message clear it.
        /// </summary>
        internal Boolean HasFailure { get { return hasFailure; } private set { hasFailure=value; } }
        ProcessStep? failure;
        /// <summary>
        /// Last failure step, or null. Set only by ShowFailure.
        /// </summary>
        internal ProcessStep? Failure { get { return failure; } private set { failure=value; } }

        internal String StatusText { get { return statusLabel.Text; } }
        internal Boolean RetryEnabled { get { return retryButton.Enabled; } }
        /// <summary>
        /// Null before initialization finishes and after DisposeWebView.
        /// </summary>
        internal CoreWebView2 Core { get { return webView==null ? null : webView.CoreWebView2; } }
        /// <summary>
        /// There are three URL forms. With a package, CachedString153 and the token are appended to
        /// the absolute URI. An import window without a package adds the token through AppendQuery.
        /// Otherwise pageUri is used unchanged. IsPackagePage and the message filter later look for
        /// the token in the query.
        /// </summary>
        internal Uri Destination { get { return package==null ? (IsImportWindow ? TextHelpers.AppendQuery(pageUri,sessionToken) : pageUri) : new Uri(pageUri.AbsoluteUri+ResourceStrings.CachedString153()+sessionToken); } }
        /// <summary>
        /// Exposed only in automated runs, so callers outside the window can build messages the
        /// page accepts.
        /// </summary>
        internal String TestToken { get { return settings==null ? null : sessionToken; } }
        /// <summary>
        /// Saving back needs a package that allows it, a ready editor, a live window, and the
        /// WebView still showing this window's package page.
        /// </summary>
        internal Boolean CanSaveOriginal { get { return package!=null&&package.CanSaveBack&&editorReady&&Alive&&IsPackagePage(); } }
        internal Boolean IsImportWindow { get { return textBuffer.IsImport||package!=null; } }
        internal Boolean EditorReady { get { return editorReady; } }
        /// <summary>
        /// True while the text buffer still has text or the package is still pending. Closing then
        /// asks for confirmation, and menu printing is disabled.
        /// </summary>
        internal Boolean HasPendingText { get { return textBuffer.HasText||(package!=null&&package.Pending); } }
        /// <summary>
        /// False once disposal has started or code has decided to close.
        /// </summary>
        private Boolean Alive { get { return !IsDisposed&&!Disposing&&!closed; } }

        void ShowFailure(ProcessStep step)
        {
            if (!Alive) return;
            // The browser button is offered only for Step0. The error panel covers the page only
            // when the editor never became ready, so a later failure keeps the loaded page visible
            // and shows just the status strip.
            loadTimer.Stop();HasFailure=true;Failure=step;statusLabel.Text=Localize(ResourceStrings.CachedString165(),ResourceStrings.CachedString166());errorLabel.Text=AppHelpers.GetErrorMessage(step,language);statusPanel.Visible=true;retryButton.Visible=true;browserButton.Visible=step==ProcessStep.Step0;errorPanel.Visible=!editorReady;if(errorPanel.Visible)errorPanel.BringToFront();Logger.AppendLog(ResourceStrings.CachedString167()+step.ToString(),null);
        }

        async Task InitializeWebViewAsync()
        {
            // Captures a new generation before any await. A retry, timeout or later call that
            // raises initGeneration makes this attempt return after its next await.
            if (initializing||!Alive) return;int generation=initGeneration+1;initGeneration=generation;initializing=true;retryButton.Enabled=false;ShowLoading();
            // Any exception marks the WebView for recreation, shows the classified failure and, in
            // automated runs, writes a failed result. This happens only if the window is alive and
            // this is still the current attempt. The finally block re-enables Retry only for the
            // current attempt.
            try
            {
                // Detaches and disposes any earlier WebView so its events can no longer reach this
                // window.
                DisposeWebView();
                // The environment comes from a per-folder cache unless settings supply a factory.
                // Automated runs default to the folder set up in the constructor.
                String folder=settings?.browserFolder ?? AppHelpers.DefaultBrowserFolder;CoreWebView2Environment environment=settings?.environmentFactory==null ?await WebViewEnvironmentCache.GetEnvironmentAsync(folder):await settings.environmentFactory();if(!Alive||generation!=initGeneration)return;
                // BringToFront places the WebView above errorPanel inside contentPanel.
                webView = new WebView2(){Dock=DockStyle.Fill,TabIndex=0};contentPanel.Controls.Add(webView);webView.BringToFront();
                await WebViewEnvironmentCache.EnsureWebViewAsync(webView,environment);if(!Alive||generation!=initGeneration)return;
                // Host objects are off, so page script can only reach the host through web
                // messages. DevTools are enabled only in automated runs.
                var core=webView.CoreWebView2;core.Settings.AreHostObjectsAllowed=false;core.Settings.AreDevToolsEnabled=settings!=null;
                core.WebMessageReceived += new EventHandler<CoreWebView2WebMessageReceivedEventArgs>(OnWebMessageReceived);
                core.NavigationStarting += new EventHandler<CoreWebView2NavigationStartingEventArgs>(OnNavigationStarting);core.NavigationCompleted += new EventHandler<CoreWebView2NavigationCompletedEventArgs>(OnNavigationCompleted);core.ProcessFailed+= new EventHandler<CoreWebView2ProcessFailedEventArgs>(OnProcessFailed);core.NewWindowRequested+= new EventHandler<CoreWebView2NewWindowRequestedEventArgs>(OnNewWindowRequested);core.WindowCloseRequested+= new EventHandler<Object>(OnWindowCloseRequested);core.ContextMenuRequested+= new EventHandler<CoreWebView2ContextMenuRequestedEventArgs>(OnContextMenuRequested);webView.KeyDown+= new KeyEventHandler(OnWebViewKeyDown);
                // Registered for every new document, so the bootstrap values come back after each
                // navigation and reload.
                await core.AddScriptToExecuteOnDocumentCreatedAsync(BuildBootstrapScript());
                // If the resource is missing, GetManifestResourceStream returns null and
                // StreamReader throws, which ends in the failure path below.
                using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceStrings.CachedText583()))using(var stream=new StreamReader(s))await core.AddScriptToExecuteOnDocumentCreatedAsync(stream.ReadToEnd());
                String hostScript;
                using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceStrings.CachedText584()))using(var stream=new StreamReader(s))hostScript=stream.ReadToEnd();
                // Placeholders are replaced with JSON-serialized strings, so the page URI and
                // token appear in the script as quoted string literals.
                await core.AddScriptToExecuteOnDocumentCreatedAsync(hostScript.Replace(ResourceStrings.CachedText585(),serializer.Serialize(pageUri.AbsoluteUri)).Replace(ResourceStrings.CachedText586(),serializer.Serialize(sessionToken)));
                // needsRecreate is cleared only after every step has succeeded and the optional
                // initializeHandler hook has run.
                if(settings?.initializeHandler!=null)await settings.initializeHandler(core);if(!Alive||generation!=initGeneration)return;needsRecreate=false;core.Navigate(Destination.AbsoluteUri);
            }
            catch(Exception e){if(Alive&&generation==initGeneration){needsRecreate=true;Logger.AppendLog(ResourceStrings.CachedText587(),e);ShowFailure(AppHelpers.ClassifyError(e));if(resultFile!=null)WriteResult(false);}}
            finally{if(generation==initGeneration){initializing=false;if(Alive)retryButton.Enabled=true;}}
        }

        /// <summary>
        /// Joins four fixed fragments with JSON-encoded values: the page URI, the language code and
        /// that language's locale dictionary.
        /// </summary>
        String BuildBootstrapScript()
        {
            return ResourceStrings.CachedString168()+serializer.Serialize(pageUri.AbsoluteUri)+ResourceStrings.CachedString169()+serializer.Serialize(language)+ResourceStrings.CachedString170()+serializer.Serialize(NativeLocale.ForLanguageDictionary(language))+ResourceStrings.CachedString171();
        }

        /// <summary>
        /// Cancels any navigation whose scheme, host or port differs from pageUri, or whose user
        /// info is not CachedString34. In interactive runs, a user-initiated one opens through
        /// Program.OpenUrl instead.
        /// </summary>
        void OnNavigationStarting(Object sender, CoreWebView2NavigationStartingEventArgs args)
        {
            // Drops the menu context first, so a menu opened on the previous document cannot print
            // after leaving it.
            pendingPrintMenu=null;
            Uri target;
            if (!Uri.TryCreate(args.Uri,UriKind.Absolute,out target)||target.Scheme!=pageUri.Scheme||target.Host!=pageUri.Host||target.Port!=pageUri.Port||target.UserInfo!=ResourceStrings.CachedString34())
            {
                args.Cancel=true;
                if (args.IsUserInitiated&&settings==null) Program.OpenUrl(args.Uri);
                return;
            }
            // An accepted navigation invalidates older work. A waiting save gets null, the
            // lifecycle question gets CachedString172, and the editor counts as not ready until
            // the new page reports again.
            navigationGeneration++;
            saveResponse?.TrySetResult(null);
            editorReady=false;
            lifecycleResponse?.TrySetResult(ResourceStrings.CachedString172());
            ShowLoading();
        }

        void OnNavigationCompleted(Object sender, CoreWebView2NavigationCompletedEventArgs args)
        {
            if (!Alive) return;
            // A canceled navigation is ignored. It comes from the cancel in OnNavigationStarting
            // or from a navigation replaced by another, and the newer one reports on its own.
            if (!args.IsSuccess&&args.WebErrorStatus==CoreWebView2WebErrorStatus.OperationCanceled) return;
            // HTTP errors count as failures even when the transport succeeded. The WebErrorStatus
            // name decides between Step3, when it begins with CachedString174, and Step2.
            if (!args.IsSuccess||args.HttpStatusCode>=400)
            {
                String status=args.WebErrorStatus.ToString();
                Logger.AppendLog(ResourceStrings.CachedString173()+status,null);
                ShowFailure(status.StartsWith(ResourceStrings.CachedString174(),StringComparison.Ordinal) ? ProcessStep.Step3 : ProcessStep.Step2);
                if (resultFile!=null) WriteResult(false);
                return;
            }
            Uri current;
            // On a page other than pageUri's endpoint no ready message will come, so loading ends
            // here. For the page itself, loading waits for the ready message.
            if (Uri.TryCreate(Core.Source,UriKind.Absolute,out current)&&!TextHelpers.IsSameEndpoint(current,pageUri))
            {
                loadTimer.Stop();
                statusPanel.Visible=false;
            }
        }

        void OnNewWindowRequested(Object sender, CoreWebView2NewWindowRequestedEventArgs args)
        {
            // No popup window is ever opened. In interactive runs, user-initiated requests go to
            // Program.OpenUrl.
            args.Handled=true;
            if (args.IsUserInitiated&&settings==null) Program.OpenUrl(args.Uri);
        }

        /// <summary>
        /// True only for this window's current WebView, when both its source and the given URI are
        /// pageUri's endpoint and are identical as absolute URIs. A WebView being torn down can
        /// throw on Source, and that counts as false.
        /// </summary>
        Boolean IsCurrentPage(CoreWebView2 core, String uri)
        {
            try
            {
                Uri current,target;
                return Alive&&core==Core&&core!=null&&Uri.TryCreate(core.Source,UriKind.Absolute,out current)&&TextHelpers.IsSameEndpoint(current,pageUri)&&Uri.TryCreate(uri,UriKind.Absolute,out target)&&TextHelpers.IsSameEndpoint(target,pageUri)&&String.Equals(current.AbsoluteUri,target.AbsoluteUri,StringComparison.Ordinal);
            }
            catch (Exception e) when (e is InvalidOperationException||e is COMException)
            {
                return false;
            }
        }

        Boolean CanPrintFromMenu(PrintMenuContext context)
        {
            // The page has to be unchanged since the menu opened (same generation, WebView and
            // URI), the editor ready, no text or package pending, and no close in progress.
            return context!=null&&!closing&&editorReady&&!HasPendingText&&context.Generation==navigationGeneration&&IsCurrentPage(context.WebView,context.PageUri);
        }

        /// <summary>
        /// Depth-first search that returns the list containing the item and its index, so the
        /// caller can replace it in place. The first match in pre-order wins. For [A, Submenu[B,
        /// print]] it returns the submenu's children and index 1.
        /// </summary>
        static Boolean FindPrintItem(IList<CoreWebView2ContextMenuItem> items, out IList<CoreWebView2ContextMenuItem> owner, out int index)
        {
            if (items!=null)
            {
                for (int i=0;i<items.Count;i++)
                {
                    if (items[i].Kind==CoreWebView2ContextMenuItemKind.Command&&String.Equals(items[i].Name,ResourceStrings.CachedString175(),StringComparison.Ordinal))
                    {
                        owner=items;
                        index=i;
                        return true;
                    }
                    if (items[i].Kind==CoreWebView2ContextMenuItemKind.Submenu&&FindPrintItem(items[i].Children,out owner,out index)) return true;
                }
            }
            owner=null;
            index=-1;
            return false;
        }

        /// <summary>
        /// Replaces the built-in print command with a custom item that has the same label and icon,
        /// so choosing it goes through OnPrintMenuItemSelected. On any error the menu keeps what it
        /// has and the failure is only logged.
        /// </summary>
        void OnContextMenuRequested(Object sender, CoreWebView2ContextMenuRequestedEventArgs args)
        {
            pendingPrintMenu=null;
            try
            {
                var core=sender as CoreWebView2;
                String targetUri=args.ContextMenuTarget.PageUri;
                // Menus already handled by another handler, or opened on a page other than this
                // window's current one, are left alone.
                if (args.Handled||!IsCurrentPage(core,targetUri)) return;
                IList<CoreWebView2ContextMenuItem> items;
                int index;
                if (!FindPrintItem(args.MenuItems,out items,out index)) return;
                var original=items[index];
                items.RemoveAt(index);
                // The cached item is rebuilt when the WebView changed or the label differs, which
                // happens after a language change in the browser, for example. Each item is
                // created by the environment of the WebView that shows it.
                if (printMenuItem==null||printMenuOwner!=core||printMenuItem.Label!=original.Label)
                {
                    ReleasePrintMenuItem();
                    printMenuItem=core.Environment.CreateContextMenuItem(original.Label,original.Icon,CoreWebView2ContextMenuItemKind.Command);
                    printMenuOwner=core;
                    printMenuItem.CustomItemSelected+=new EventHandler<Object>(OnPrintMenuItemSelected);
                }
                var context=new PrintMenuContext(){WebView=core,Generation=navigationGeneration,PageUri=targetUri};
                // Enabled is decided when the menu opens. Selection checks the same conditions
                // again.
                printMenuItem.IsEnabled=CanPrintFromMenu(context);
                items.Insert(index,printMenuItem);
                pendingPrintMenu=context;
            }
            catch (Exception e)
            {
                pendingPrintMenu=null;
                Logger.AppendLog(ResourceStrings.CachedString176(),e);
            }
        }

        void OnPrintMenuItemSelected(Object sender, Object args)
        {
            // The context is one-shot. It is taken and cleared before any check, so a second
            // selection event finds null.
            PrintMenuContext context=pendingPrintMenu;
            pendingPrintMenu=null;
            if (sender!=printMenuItem||!CanPrintFromMenu(context)) return;
            try
            {
                // The script runs later on the message loop. The conditions are checked once more
                // there, because a navigation or close can happen in between.
                BeginInvoke(new Action(async () =>
                {
                    if (!CanPrintFromMenu(context)) return;
                    try
                    {
                        // Runs on the WebView captured in the context, with the page URI passed as
                        // a JSON string between two fixed fragments. Errors from the page are
                        // logged.
                        await context.WebView.ExecuteScriptAsync(ResourceStrings.GetString845()+serializer.Serialize(context.PageUri)+ResourceStrings.GetString748());
                    }
                    catch (Exception e)
                    {
                        Logger.AppendLog(ResourceStrings.GetString846(),e);
                    }
                }));
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Detaches the selection handler and forgets the item and its owner, so the next menu
        /// creates a new item.
        /// </summary>
        void ReleasePrintMenuItem()
        {
            pendingPrintMenu=null;
            try
            {
                // Removing with a new delegate works because delegates to the same method on the
                // same instance compare equal. Errors from an item whose WebView is already gone
                // are swallowed.
                if (printMenuItem!=null) printMenuItem.CustomItemSelected-=new EventHandler<Object>(OnPrintMenuItemSelected);
            }
            catch (Exception)
            {
            }
            printMenuItem=null;
            printMenuOwner=null;
        }

        /// <summary>
        /// Handles a close request from the page. The request goes through the same confirmation as
        /// the window's own close button.
        /// </summary>
        void OnWindowCloseRequested(Object sender, Object args)
        {
            if (!Alive) return;
            try
            {
                // Deferred through BeginInvoke, so the confirmation dialog and the awaited
                // lifecycle round trip run outside the WebView2 event.
                BeginInvoke(new Action(async () =>
                {
                    if (!Alive) return;
                    await ConfirmAndCloseAsync();
                }));
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// After a browser process failure, the next retry builds a new WebView. The lifecycle
        /// question gets CachedString178 and any waiting save gets null. Automated runs end with a
        /// failed result.
        /// </summary>
        void OnProcessFailed(Object sender, CoreWebView2ProcessFailedEventArgs args)
        {
            if (!Alive) return;
            Logger.AppendLog(ResourceStrings.CachedString177()+args.ProcessFailedKind.ToString(),null);
            needsRecreate=true;
            editorReady=false;
            lifecycleResponse?.TrySetResult(ResourceStrings.CachedString178());
            ShowFailure(ProcessStep.Step5);
            navigationGeneration++;
            saveResponse?.TrySetResult(null);
            saveButton.Enabled=false;
            if (resultFile!=null) WriteResult(false);
        }

        void OnWebViewKeyDown(Object sender, KeyEventArgs args)
        {
            bool control=args.Control;
            // Ctrl+S is taken only when the package allows save back. Otherwise it passes to the
            // page.
            if (control&&args.KeyCode==Keys.S&&(package?.CanSaveBack ?? false))
            {
                args.Handled=true;
                args.SuppressKeyPress=true;
                try
                {
                    BeginInvoke(new Action(async () => await RequestSaveAsync()));
                }
                catch (InvalidOperationException)
                {
                }
                return;
            }
            // Passes every key except F5, Ctrl+R and Ctrl+W. F5 is taken even with Ctrl held.
            if (args.KeyCode!=Keys.F5&&(!control||args.KeyCode!=Keys.R&&args.KeyCode!=Keys.W)) return;
            args.Handled=true;
            args.SuppressKeyPress=true;
            if (!Alive) return;
            // Ctrl+W closes and the other two reload. Both run later on the message loop, so
            // confirmation dialogs do not open inside the key event.
            bool closeWindow=control&&args.KeyCode==Keys.W;
            try
            {
                BeginInvoke(new Action(async () =>
                {
                    if (!Alive) return;
                    if (closeWindow) await ConfirmAndCloseAsync();
                    else await ReloadAsync();
                }));
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Reloads or rebuilds after checking with the page. Nothing happens during initialization
        /// or a close, or when the page or user declines.
        /// </summary>
        internal async Task ReloadAsync()
        {
            if (initializing||closing||!Alive) return;
            // Only a ready editor is asked. A page that never loaded reloads without a question.
            if (editorReady&&!await ConfirmLifecycleAsync()) return;
            if (!Alive) return;
            editorReady=false;
            // Uses a full rebuild when the WebView was marked broken or never came up, because
            // navigating it again cannot recover.
            if (needsRecreate||Core==null)
            {
                await InitializeWebViewAsync();
                return;
            }
            ShowLoading();
            try
            {
                Core.Navigate(Destination.AbsoluteUri);
            }
            catch (Exception e)
            {
                // A failed navigate marks the WebView for rebuild, so the next retry recreates it.
                needsRecreate=true;
                Logger.AppendLog(ResourceStrings.CachedText627(),e);
                ShowFailure(AppHelpers.ClassifyError(e));
            }
        }

        /// <summary>
        /// Dispatches messages from the page by their type field. Each branch returns, so at most
        /// one branch handles a message, and any exception is logged and, in automated runs, turns
        /// into a failed result.
        /// </summary>
        async void OnWebMessageReceived(Object sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            if (!Alive) return;
            try
            {
                Uri source;
                // Only messages whose source is pageUri's endpoint are read.
                if (!Uri.TryCreate(args.Source,UriKind.Absolute,out source)||!TextHelpers.IsSameEndpoint(source,pageUri)) return;
                var message=serializer.Deserialize<Dictionary<String,Object>>(args.WebMessageAsJson);
                // A message must carry this window's token and have field CachedString263 equal to
                // CachedString256. Anything else is ignored without a reply.
                if (TextHelpers.GetStringValue(message,ResourceStrings.CachedText588())!=sessionToken||TextHelpers.GetStringValue(message,ResourceStrings.CachedString263())!=ResourceStrings.CachedString256()) return;
                String type=TextHelpers.GetStringValue(message,ResourceStrings.CachedText589());
                if (type==ResourceStrings.CachedText590())
                {
                    String theme=TextHelpers.GetStringValue(message,ResourceStrings.CachedText591());
                    bool dark=theme==ResourceStrings.CachedText592();
                    // Only the two recognized theme values change darkMode. Unknown values and
                    // repeats of the current mode are ignored.
                    if ((dark||theme==ResourceStrings.CachedText593())&&dark!=darkMode)
                    {
                        darkMode=dark;
                        ApplyTheme();
                    }
                    return;
                }
                if (type==ResourceStrings.CachedText594())
                {
                    var objects=args.AdditionalObjects;
                    // A drop message must carry exactly one CoreWebView2File. It then takes the
                    // same path as a file dropped on the window.
                    if (objects==null||objects.Count!=1||!(objects[0] is CoreWebView2File)) return;
                    OpenDroppedFile(((CoreWebView2File)objects[0]).Path);
                    return;
                }
                if (type==ResourceStrings.CachedText595())
                {
                    editorReady=true;
                    loadTimer.Stop();
                    // While text or a package is pending the watchdog keeps running, so a page
                    // that never reports a result still times out.
                    if (HasPendingText) loadTimer.Start();
                    HasFailure=false;
                    Failure=null;
                    errorPanel.Visible=false;
                    if (!HasPendingText) statusPanel.Visible=false;
                    else statusLabel.Text=package!=null ? Localize(ResourceStrings.CachedText598(),ResourceStrings.CachedText599()) : Localize(ResourceStrings.CachedText596(),ResourceStrings.CachedText597());
                    // The package is sent only after the page reports ready, because the page's
                    // scripts must be there to receive it.
                    if (package?.Pending ?? false) SendPackage();
                    UpdateSaveButton();
                    return;
                }
                if (type==ResourceStrings.CachedText600())
                {
                    // A reply whose id does not match belongs to a replaced or finished request
                    // and is dropped.
                    if (TextHelpers.GetStringValue(message,ResourceStrings.CachedText601())==lifecycleRequestId) lifecycleResponse?.TrySetResult(TextHelpers.GetStringValue(message,ResourceStrings.CachedText602()));
                    return;
                }
                if (type==ResourceStrings.CachedText603())
                {
                    // A save reply counts only for the current request id and only while the
                    // package page is still shown.
                    if (saveResponse!=null&&TextHelpers.GetStringValue(message,ResourceStrings.CachedText601())==saveRequestId&&IsPackagePage()) saveResponse.TrySetResult(message);
                    return;
                }
                // The remaining message types are accepted only in import windows, and only from a
                // page whose CachedString187 query value is this window's token.
                if (!IsImportWindow||HttpUtility.ParseQueryString(source.Query).Get(ResourceStrings.CachedString187())!=sessionToken) return;
                if (type==ResourceStrings.CachedText604()&&(package?.Pending ?? false))
                {
                    String status=TextHelpers.GetStringValue(message,ResourceStrings.CachedText602());
                    // These three statuses end the package import. Only CachedString143 allows
                    // save back, CachedString144 forbids it, and CachedText605 leaves the
                    // permission as it was.
                    if (status==ResourceStrings.CachedString143()||status==ResourceStrings.CachedText605()||status==ResourceStrings.CachedString144())
                    {
                        if (status!=ResourceStrings.CachedText605())
                        {
                            // On success in an interactive run the document joins the
                            // recent documents. Automated runs leave it out.
                            if (status==ResourceStrings.CachedString143()&&settings==null) package.AddToRecentDocuments();
                            package.SetSaveBackAllowed(status==ResourceStrings.CachedString143());
                        }
                        loadTimer.Stop();
                        retryButton.Visible=false;
                        statusPanel.Visible=true;
                        statusLabel.Text=status==ResourceStrings.CachedString143() ? (package.IsPerUser ? Localize(ResourceStrings.CachedText612(),ResourceStrings.CachedText613()) : Localize(ResourceStrings.CachedText610(),ResourceStrings.CachedText611())) : status==ResourceStrings.CachedText605() ? Localize(ResourceStrings.CachedText608(),ResourceStrings.CachedText609()) : Localize(ResourceStrings.CachedText606(),ResourceStrings.CachedText607());
                        // When save back is allowed, this text replaces the per-user or shared
                        // text chosen above.
                        if (status==ResourceStrings.CachedString143()&&package.CanSaveBack) statusLabel.Text=Localize(ResourceStrings.CachedText614(),ResourceStrings.CachedText615());
                        UpdateSaveButton();
                    }
                    else if (status==ResourceStrings.CachedString145())
                    {
                        loadTimer.Stop();
                        retryButton.Visible=true;
                        statusPanel.Visible=true;
                        // Status CachedString145 keeps the import pending and offers Retry instead
                        // of ending the load.
                        statusLabel.Text=Localize(ResourceStrings.CachedText616(),ResourceStrings.CachedText617());
                    }
                    return;
                }
                if (type==ResourceStrings.CachedText618()&&textBuffer.HasText)
                {
                    // Answers the page's request with the pending text. This only happens while
                    // the buffer still has text.
                    Core.PostWebMessageAsJson(serializer.Serialize(new TokenMessage<String,int,String,String>(ResourceStrings.CachedText619(),1,sessionToken,textBuffer.Text)));
                    return;
                }
                // Accepted only when TextBuffer.TryConsume accepts the reported value. Any other
                // message type ends here.
                if (type!=ResourceStrings.CachedText620()||!textBuffer.TryConsume(TextHelpers.GetStringValue(message,ResourceStrings.CachedText602()))) return;
                String result=TextHelpers.GetStringValue(message,ResourceStrings.CachedText602());
                loadTimer.Stop();
                // Result CachedString145 is shown as a Step2 failure. Any other result gets one of
                // two status texts and hides Retry.
                if (result==ResourceStrings.CachedString145()) ShowFailure(ProcessStep.Step2);
                else
                {
                    statusLabel.Text=result==ResourceStrings.CachedString143() ? Localize(ResourceStrings.CachedText623(),ResourceStrings.CachedText624()) : Localize(ResourceStrings.CachedText621(),ResourceStrings.CachedText622());
                    retryButton.Visible=false;
                }
                if (resultFile!=null)
                {
                    // ExecuteScriptAsync returns the script's value as JSON. A string result is
                    // therefore decoded twice, once to the string and once to the object it
                    // contains.
                    String json=await Core.ExecuteScriptAsync(ResourceStrings.CachedText625());
                    var checks=serializer.Deserialize<Dictionary<String,Object>>(serializer.Deserialize<String>(json));
                    bool passed=result==ResourceStrings.CachedString143();
                    // Every value in the checks must be the boolean true. For
                    // {"a":true,"b":"yes"}, passed ends false because "yes" is not a bool.
                    foreach (Object value in checks.Values) passed&=value is bool&&(bool)value;
                    // Passing also needs a result of CachedString143, an editor that is still
                    // ready, and a lifecycle answer that allows leaving.
                    WriteResult(passed&&editorReady&&await ConfirmLifecycleAsync());
                }
            }
            catch (Exception e)
            {
                Logger.AppendLog(ResourceStrings.CachedText626(),e);
                if (resultFile!=null) WriteResult(false);
            }
        }

        void OnDragEnter(Object sender, DragEventArgs args)
        {
            var files=args.Data?.GetData(DataFormats.FileDrop) as String[];
            // Offers Copy only when exactly one file is dragged. Several files or non-file data
            // get None.
            args.Effect=files==null||files.Length!=1 ? DragDropEffects.None : DragDropEffects.Copy;
        }

        void OnDragDrop(Object sender, DragEventArgs args)
        {
            var files=args.Data?.GetData(DataFormats.FileDrop) as String[];
            if (files!=null&&files.Length==1) OpenDroppedFile(files[0]);
        }

        void SendPackage()
        {
            // Only PTDF sources longer than 524288 characters (512 × 1024) are split. Other
            // sources go whole in the final record with a chunk count of 0.
            String source=package.Source;
            int chunkCount=0;
            if (package.IsPtdf&&source.Length>524288)
            {
                int offset=0;
                while (offset<source.Length)
                {
                    int length=Math.Min(524288,source.Length-offset);
                    // A chunk never ends on a high surrogate while text remains, so surrogate
                    // pairs are never split. For 1,100,000 characters the chunks are 524288,
                    // 524288 and 51424, and chunkCount becomes 3.
                    if (offset+length<source.Length&&char.IsHighSurrogate(source[offset+length-1])) length--;
                    Core.PostWebMessageAsJson(serializer.Serialize(new SourceEntry<String,int,String,int,String>(ResourceStrings.CachedString179(),1,sessionToken,chunkCount++,source.Substring(offset,length))));
                    offset+=length;
                }
                // After chunking, the final record carries a null source and the number of chunks
                // already sent.
                source=null;
            }
            // The final record also carries the package's Base64, name, PTDF flag and a per-user
            // or shared marker.
            Core.PostWebMessageAsJson(serializer.Serialize(new TransferRecord<String,int,String,String,int,String,String,bool,String>(ResourceStrings.CachedString180(),1,sessionToken,source,chunkCount,package.Base64,package.Name,package.IsPtdf,package.IsPerUser ? ResourceStrings.CachedString182() : ResourceStrings.CachedString181())));
        }

        void OpenDroppedFile(String path)
        {
            try
            {
                // The file is loaded through SetupPackage.FromFile, and the package is then
                // cleared. An exception from loading ends in the catch and gets a warning dialog
                // in interactive runs.
                SetupPackage.FromFile(path).Clear();
                // Automated runs report the path to their logger, or do nothing when there is
                // none. Only interactive runs start a new instance of this executable.
                if (settings?.logger!=null)
                {
                    settings.logger(path);
                    return;
                }
                if (settings!=null) return;
                // The full path sits between the fixed CachedString183 and CachedString128
                // arguments. It is started without the shell.
                Process.Start(new ProcessStartInfo(Application.ExecutablePath,ResourceStrings.CachedString183()+Path.GetFullPath(path)+ResourceStrings.CachedString128()){UseShellExecute=false});
            }
            catch (Exception e)
            {
                Logger.AppendLog(ResourceStrings.CachedString184(),e);
                if (settings==null) MessageBox.Show(this,Localize(ResourceStrings.CachedString185(),ResourceStrings.CachedString186()),ResourceStrings.CachedString51(),MessageBoxButtons.OK,MessageBoxIcon.Exclamation);
            }
        }

        Boolean Confirm(String text)
        {
            // The dialog defaults to No. Automated runs ask confirmHandler instead, which the
            // constructor sets to always answer false when no settings were given.
            if (settings?.confirmHandler==null) return MessageBox.Show(this,text,ResourceStrings.CachedString51(),MessageBoxButtons.YesNo,MessageBoxIcon.Exclamation,MessageBoxDefaultButton.Button2)==DialogResult.Yes;
            return settings.confirmHandler(text);
        }

        Boolean IsPackagePage()
        {
            Uri current;
            // False when there is no WebView or the current source is not pageUri's endpoint.
            if (Core==null||!Uri.TryCreate(Core.Source,UriKind.Absolute,out current)||!TextHelpers.IsSameEndpoint(current,pageUri)) return false;
            var query=HttpUtility.ParseQueryString(current.Query);
            // Also needs a cloud package, this window's token in query value CachedString187, and
            // no value for CachedString188.
            return (package?.IsCloudPackage ?? false)&&query.Get(ResourceStrings.CachedString187())==sessionToken&&String.IsNullOrEmpty(query.Get(ResourceStrings.CachedString188()));
        }

        void UpdateSaveButton()
        {
            // Visible only on this window's package page when save back is allowed. Enabled also
            // needs a ready editor and no save in progress. Showing the button keeps the status
            // strip visible.
            saveButton.Visible=(package?.CanSaveBack ?? false)&&IsPackagePage();
            saveButton.Enabled=CanSaveOriginal&&!saving;
            if (saveButton.Visible) statusPanel.Visible=true;
        }

        internal async Task<String> RequestSaveAsync()
        {
            // Declined requests return CachedString269 without contacting the page.
            if (!CanSaveOriginal||saving||closing) return ResourceStrings.CachedString269();
            saving=true;
            UpdateSaveButton();
            int generation=navigationGeneration;
            String outcome=ResourceStrings.CachedText577();
            // RunContinuationsAsynchronously keeps the code after the await from running inside
            // whichever handler completes the task, such as the message handler or
            // OnNavigationStarting.
            saveResponse=new TaskCompletionSource<Dictionary<String,Object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            saveRequestId=Guid.NewGuid().ToString(ResourceStrings.CachedString246());
            try
            {
                Core.PostWebMessageAsJson(serializer.Serialize(new RequestToken<String,int,String,String>(ResourceStrings.CachedText628(),1,sessionToken,saveRequestId)));
                // Waits up to 30 seconds. On timeout the reply is null and the outcome stays
                // CachedText577.
                Dictionary<String,Object> reply=await Task.WhenAny(saveResponse.Task,Task.Delay(30000))==saveResponse.Task ? await saveResponse.Task : null;
                saveResponse=null;
                saveRequestId=null;
                // Any navigation, process failure or page change during the wait turns the result
                // into CachedString269, and nothing is saved.
                if (!Alive||!editorReady||generation!=navigationGeneration||!IsPackagePage()) return ResourceStrings.CachedString269();
                if (reply!=null&&TextHelpers.GetStringValue(reply,ResourceStrings.CachedText602())==ResourceStrings.CachedText629())
                {
                    String data=TextHelpers.GetStringValue(reply,ResourceStrings.CachedText630());
                    // 134217728 is 128 × 1024 × 1024 Base64 characters. This check runs before
                    // decoding, so an oversized reply is rejected before any bytes are allocated.
                    // The decoded size is then checked against MaxJsonBytes.
                    if (data.Length>134217728) throw new ArgumentException(ResourceStrings.CachedString260());
                    byte[] bytes=Convert.FromBase64String(data);
                    if (bytes.Length>SetupPackage.MaxJsonBytes) throw new ArgumentException(ResourceStrings.CachedString260());
                    // UTF8Encoding(false, true) throws on invalid bytes, so malformed data ends in
                    // the catch instead of being saved with replacement characters.
                    outcome=package.SaveBack(new UTF8Encoding(false,true).GetString(bytes));
                }
                // The status text depends on the outcome from SaveBack. Any outcome other than the
                // three listed, including a timeout, gets the last text.
                statusLabel.Text=outcome==ResourceStrings.CachedString274() ? Localize(ResourceStrings.CachedText637(),ResourceStrings.CachedText638()) : outcome==ResourceStrings.CachedString271() ? Localize(ResourceStrings.CachedText635(),ResourceStrings.CachedText636()) : outcome==ResourceStrings.CachedString270() ? Localize(ResourceStrings.CachedText633(),ResourceStrings.CachedText634()) : Localize(ResourceStrings.CachedText631(),ResourceStrings.CachedText632());
                statusPanel.Visible=true;
                return outcome;
            }
            catch (Exception e)
            {
                Logger.AppendLog(ResourceStrings.CachedText639(),e);
                if (Alive)
                {
                    statusLabel.Text=Localize(ResourceStrings.CachedText640(),ResourceStrings.CachedText641());
                    statusPanel.Visible=true;
                }
                return ResourceStrings.CachedText577();
            }
            finally
            {
                saveResponse=null;
                saveRequestId=null;
                saving=false;
                if (Alive) UpdateSaveButton();
            }
        }

        /// <summary>
        /// Asks the page whether leaving is fine. This returns true right away when no ready editor
        /// exists, and false if the window died while waiting.
        /// </summary>
        async Task<Boolean> ConfirmLifecycleAsync()
        {
            if (!editorReady||Core==null) return true;
            String answer=ResourceStrings.CachedText577();
            var response=new TaskCompletionSource<String>(TaskCreationOptions.RunContinuationsAsynchronously);
            lifecycleResponse=response;
            lifecycleRequestId=Guid.NewGuid().ToString();
            try
            {
                try
                {
                    Core.PostWebMessageAsJson(serializer.Serialize(new RequestToken<String,int,String,String>(ResourceStrings.CachedText578(),1,sessionToken,lifecycleRequestId)));
                    // Waits up to 4 seconds. On timeout, or when posting fails, the answer stays
                    // CachedText577 and the user is asked.
                    if (await Task.WhenAny(response.Task,Task.Delay(4000))==response.Task) answer=await response.Task;
                }
                catch (Exception e)
                {
                    Logger.AppendLog(ResourceStrings.CachedText579(),e);
                }
            }
            finally
            {
                // A newer request that replaced this one keeps its own response and id.
                if (lifecycleResponse==response)
                {
                    lifecycleResponse=null;
                    lifecycleRequestId=null;
                }
            }
            if (!Alive) return false;
            // Only CachedString274 or CachedText580 allow leaving without a prompt. Every other
            // answer leads to the user confirmation, including those set by navigation, process
            // failure or disposal.
            if (answer==ResourceStrings.CachedString274()||answer==ResourceStrings.CachedText580()) return true;
            return Confirm(Localize(ResourceStrings.CachedText581(),ResourceStrings.CachedText582()));
        }

        internal async Task<Boolean> ConfirmAndCloseAsync()
        {
            // An already disposed window counts as closed. A second request during a confirmation
            // is refused.
            if (IsDisposed) return true;
            if (closing||!Alive) return false;
            closing=true;
            try
            {
                // Pending text or package data asks first. The lifecycle question comes second, so
                // either refusal keeps the window open.
                if (HasPendingText&&!Confirm(package!=null ? Localize(ResourceStrings.CachedText644(),ResourceStrings.CachedText645()) : Localize(ResourceStrings.CachedText642(),ResourceStrings.CachedText643()))) return false;
                if (!await ConfirmLifecycleAsync()) return false;
                // closed is set before Close, so OnFormClosing lets this close through instead of
                // cancelling it again.
                closed=true;
                Close();
                return true;
            }
            finally
            {
                closing=false;
            }
        }

        void WriteResult(Boolean passed)
        {
            // One-shot. Later successes or failures after the first outcome do not change the file
            // or the exit code.
            if (resultWritten) return;
            resultWritten=true;
            loadTimer.Stop();
            // Writes the pair (passed, true) as JSON in UTF-8 without a byte order mark, replacing
            // any earlier file.
            File.WriteAllText(resultFile,serializer.Serialize(new WebViewPair<bool,bool>(passed,true)),new UTF8Encoding(false));
            // Exit code 0 means the run passed and 1 means it failed. The window then closes
            // without asking anything.
            Environment.ExitCode=passed ? 0 : 1;
            closed=true;
            Close();
        }

        void DisposeWebView()
        {
            // The print menu item belongs to the old WebView's environment, so it is released even
            // when no WebView exists.
            ReleasePrintMenuItem();
            if (webView==null) return;
            try
            {
                if (webView.CoreWebView2!=null)
                {
                    webView.CoreWebView2.WebMessageReceived-=new EventHandler<CoreWebView2WebMessageReceivedEventArgs>(OnWebMessageReceived);
                    webView.CoreWebView2.NavigationStarting-=new EventHandler<CoreWebView2NavigationStartingEventArgs>(OnNavigationStarting);
                    webView.CoreWebView2.NavigationCompleted-=new EventHandler<CoreWebView2NavigationCompletedEventArgs>(OnNavigationCompleted);
                    webView.CoreWebView2.ProcessFailed-=new EventHandler<CoreWebView2ProcessFailedEventArgs>(OnProcessFailed);
                    webView.CoreWebView2.NewWindowRequested-=new EventHandler<CoreWebView2NewWindowRequestedEventArgs>(OnNewWindowRequested);
                    webView.CoreWebView2.WindowCloseRequested-=new EventHandler<Object>(OnWindowCloseRequested);
                    webView.CoreWebView2.ContextMenuRequested-=new EventHandler<CoreWebView2ContextMenuRequestedEventArgs>(OnContextMenuRequested);
                    webView.KeyDown-=new KeyEventHandler(OnWebViewKeyDown);
                }
            }
            catch (Exception)
            {
            }
            contentPanel.Controls.Remove(webView);
            webView.Dispose();
            webView=null;
        }

        void OnOpenInBrowserClick(Object sender,EventArgs args)
        {
            // Works only in interactive runs. If Program.OpenUrl fails for the fixed address, the
            // status text says so.
            if (settings==null && !Program.OpenUrl(ResourceStrings.CachedString190())) statusLabel.Text=Localize(ResourceStrings.CachedString191(), ResourceStrings.CachedString192());
        }

        private async void OnRetryClick(Object sender, EventArgs args)
        {
            // Goes through ReloadAsync, so a broken WebView is rebuilt and a working one is asked
            // before reloading.
            await ReloadAsync();
        }

        private async void OnSaveClick(Object sender, EventArgs args)
        {
            await RequestSaveAsync();
        }

        private void OnLoadTimeout(Object sender, EventArgs args)
        {
            // Stopped first so the failure handling below runs only once per timeout.
            loadTimer.Stop();
            if (initializing)
            {
                // A stuck initialization is abandoned. Raising initGeneration makes its pending
                // awaits return, and dropping the cached environment for the folder makes the next
                // attempt create a new one.
                initGeneration++;initializing=false;needsRecreate=true;retryButton.Enabled=true;WebViewEnvironmentCache.RemoveEnvironment(settings?.browserFolder ?? AppHelpers.DefaultBrowserFolder);DisposeWebView();
            }
            ShowFailure(ProcessStep.Step4);
            if (resultFile!=null) WriteResult(false);
        }

        private async void OnFormClosing(Object sender, FormClosingEventArgs args)
        {
            // Windows shutdown and Task Manager closes pass straight through. Every other close is
            // cancelled before the first await and handed to ConfirmAndCloseAsync, which calls
            // Close again with closed set.
            if (closed||args.CloseReason==CloseReason.WindowsShutDown||args.CloseReason==CloseReason.TaskManagerClosing) return;
            args.Cancel=true;
            await ConfirmAndCloseAsync();
        }

        protected override void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                // Completes any waiting lifecycle question with CachedString189 and any waiting
                // save with null, so their awaiting code can finish after disposal. Text and
                // package data are cleared, and the WebView is disposed.
                closed=true;loadTimer.Stop();loadTimer.Dispose();textBuffer.Clear();if(package!=null)package.Clear();lifecycleResponse?.TrySetResult(ResourceStrings.CachedString189());saveResponse?.TrySetResult(null);DisposeWebView();if(Icon!=null)Icon.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Snapshot taken when the context menu opened. A selection prints only while the current
        /// WebView, navigation generation and page URI all still match it.
        /// </summary>
        private sealed class PrintMenuContext
        {
            internal CoreWebView2 WebView;
            internal int Generation;
            internal String PageUri;
        }
    }
}

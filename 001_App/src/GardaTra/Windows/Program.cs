/*
 * Starts the process and chooses a mode from the command line. Test and smoke modes are tried
 * first, and each returns 2 on any exception; they run before the UI exception handler or the
 * instance guard are set up. Otherwise an instance guard must allow startup and the jump list is
 * applied. The arguments then select opening an address for --update, the privacy window, a direct
 * document launch, or the single-instance tray path that forwards print or activation requests to
 * a running copy. The window that registers the global hot key and raises its handlers is also
 * defined here.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Shell;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using App;
using App.Records;
using App.Text;
using Application = System.Windows.Forms.Application;
using Button = System.Windows.Forms.Button;
using TextBox = System.Windows.Forms.TextBox;
using MessageBox = System.Windows.Forms.MessageBox;
using GardaTra.Localization;

namespace GardaTra.Windows
{
    /// <summary>Process entry point that dispatches the command-line modes.</summary>
    static class Program
    {
        internal static bool Slovak = NativeLocale.Current == "sk-SK";
        static bool slovak = Slovak;
        /// <summary>
        /// Slovak is a writable field, so the getter compares it with the copy last applied. If
        /// other code set Slovak to true while the copy is still false, reading Language switches
        /// the locale to sk-SK and both flags agree again.
        /// </summary>
        internal static string Language { get { if (slovak != Slovak) UseLanguage(Slovak ? "sk-SK" : "en-GB"); return NativeLocale.Current; } }
        internal static void UseLanguage(string language)
        {
            NativeLocale.Current = NativeLocale.Normalize(language);
            slovak = Slovak = NativeLocale.Current == "sk-SK";
        }
        internal static string GetText(string en, string sk, string language = null) { return NativeLocale.Text(en, sk, language ?? Language); }
        /// <summary>Opens only absolute web links through the operating system.</summary>
        internal static bool OpenUrl(string url)
        {
            Uri uri;
            // Only absolute addresses that AppHelpers.IsSafeWebUri accepts reach the shell; any
            // other address, or a failed start, returns false.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || !AppHelpers.IsSafeWebUri(uri)) return false;
            try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); return true; }
            catch (Exception exception) { Logger.AppendLog("An open web request failed.", exception); return false; }
        }
        [STAThread]
        static int Main(string[] arguments)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Flag position does not matter for these test modes, and none of them sets up the
            // unhandled-exception handling further down.
            if (Array.IndexOf(arguments, "--center") >= 0) return SelfTestRunner.RunSelfTest();
            if (Array.IndexOf(arguments, "--recover-pending") >= 0)
            {
                // Arg throws when the flag or its value is missing. That exception, like a failure
                // while writing the report, becomes exit code 2.
                try { return TaskbarIntegration.RunJumpListSelfTest(Path.GetFullPath(Arg(arguments, "--pending-output"))); }
                catch { return 2; }
            }
            if (Array.IndexOf(arguments, "--native-head") >= 0)
            {
                try { return PrintRunner.Run(Arg(arguments,"--pending-output"),Arg(arguments,"--result")); }
                catch { return 2; }
            }
            if (Array.IndexOf(arguments, "--native-terminal-localized") >= 0)
            {
                // Slovak is used unless --en-GB is also present.
                try { UseLanguage(Array.IndexOf(arguments, "--en-GB") < 0 ? "sk-SK" : "en-GB"); return PrintRunner.Run(Arg(arguments,"--pending-output"),Arg(arguments,"--result")); }
                catch { return 2; }
            }
            if (Array.IndexOf(arguments, "--native-product") >= 0 || Array.IndexOf(arguments, "--standard") >= 0
                || Array.IndexOf(arguments, "--native-body") >= 0 || Array.IndexOf(arguments, "--native-failure") >= 0
                || Array.IndexOf(arguments, "--native-stage-body") >= 0)
            {
                try
                {
                    var launch = new Uri(Arg(arguments, "--gardaTra-launch-url"));
                    // Any launch address other than plain loopback http, with no query, fragment
                    // or user information, ends the run with 2.
                    if (launch.Scheme != Uri.UriSchemeHttp || !launch.IsLoopback || launch.Query != "" || launch.Fragment != "" || launch.UserInfo != "") return 2;
                    string output = Path.GetFullPath(Arg(arguments, "--pending-output"));
                    Logger.LogFolder = Path.Combine(Path.GetDirectoryName(output), "native-smoke-owned-state");
                    // When several of these flags are given, the first match in this order
                    // decides. --native-product alone falls through to the editor window, whose
                    // exit code comes from Environment.ExitCode. The finally block waits for
                    // WebView environments on every exit path.
                    if (Array.IndexOf(arguments, "--native-stage-body") >= 0) return ConverterHost.RunHost(launch, output, Arg(arguments, "--expected-failure"));
                    if (Array.IndexOf(arguments, "--native-failure") >= 0) return SnapshotLauncher.Launch(launch, output, Arg(arguments, "--expected-failure"));
                    if (Array.IndexOf(arguments, "--native-body") >= 0) return Launcher.Run(launch, output, Arg(arguments, "--expected-failure"));
                    if (Array.IndexOf(arguments, "--standard") >= 0) return SelfTestRunner.RunProbeWindow(launch, output);
                    Application.Run(new EditorWindow(ResourceStrings.CachedText446(), launch, output, null, null));
                    return Environment.ExitCode;
                }
                catch { return 2; }
                finally { WebViewEnvironmentCache.WaitForEnvironments(); }
            }
            // From here on, exceptions on the UI thread go to this handler, which logs them and
            // shows a warning instead of ending the process.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (sender, exception) => { Logger.AppendLog("An unhandled UI exception occurred.", exception.Exception); MessageBox.Show(GetText("An unexpected problem occurred.", "Vyskytol sa neočakávaný problém."), ResourceStrings.CachedString51(), MessageBoxButtons.OK, MessageBoxIcon.Warning); };
            try
            {
                using (var guard = new InstanceGuard(null))
                {
                    // When the guard refuses startup, nothing else runs and the exit code is 2.
                    if (!guard.CanStart) { MessageBox.Show(GetText("GardaTra is already completing its previous update.", "GardaTra už dokončuje predchádzajúcu aktualizáciu."), ResourceStrings.CachedString51(), MessageBoxButtons.OK, MessageBoxIcon.Information); return 2; }
                    try
                    {
                        // Runs before any argument handling or window is created; its failures are
                        // only logged.
                        TaskbarIntegration.ApplyJumpList();
                        // --update and --privacy count only as the sole argument; --update exits
                        // with 1 when OpenUrl refuses the address or cannot open it.
                        if (arguments.Length == 1 && arguments[0] == "--update") return OpenUrl(ResourceStrings.CachedText450()) ? 0 : 1;
                        if (arguments.Length == 1 && arguments[0] == "--privacy")
                        {
                            using (var privacy = new EditorWindow(null, new Uri(ResourceStrings.CachedText452()), null, null, SetupPackage.CreateBundled()))
                                Application.Run(privacy);
                            return 0;
                        }
                        bool print = Array.IndexOf(arguments, "--print-and-exit") >= 0, copy = Array.IndexOf(arguments, "--copy-and-exit") >= 0;
                        if (Array.IndexOf(arguments, "--launch-url") >= 0 || Array.IndexOf(arguments, "--launch-file") >= 0 || Array.IndexOf(arguments, "--launch-base64") >= 0)
                        {
                            // A direct launch needs exactly the flag followed by one value.
                            // Anything else, including --print-and-exit given beside it, is
                            // refused with 2.
                            if (arguments.Length != 2 || (arguments[0] != "--launch-url" && arguments[0] != "--launch-file" && arguments[0] != "--launch-base64"))
                            { MessageBox.Show(GetText("GardaTra needs one document source and may use only one action.", "GardaTra potrebuje jeden zdroj dokumentu a najviac jednu akciu."), ResourceStrings.CachedString51(), MessageBoxButtons.OK, MessageBoxIcon.Information); return 2; }
                            SetupPackage launch;
                            try { launch = arguments[0] == "--launch-base64" ? SetupPackage.FromInstallation(arguments[1]) : SetupPackage.FromFile(arguments[1]); }
                            catch (Exception exception) { Logger.AppendLog("A direct-launch request could not be decoded.", exception); MessageBox.Show(GetText("The launch request could not be prepared.", "Spustovaciu požiadavku nebolo možné pripraviť."), ResourceStrings.CachedString51(), MessageBoxButtons.OK, MessageBoxIcon.Warning); return 2; }
                            // For URL and file launches, IsPerUser is set from the flag and is
                            // true only for --launch-file. A base64 launch keeps the value that
                            // FromInstallation produced.
                            if (arguments[0] != "--launch-base64") launch.IsPerUser = arguments[0] == "--launch-file";
                            using (var window = new EditorWindow(null, new Uri(ResourceStrings.CachedText452()), null, null, launch))
                                Application.Run(window);
                            return 0;
                        }
                        using (var instance = new SingleInstance(null))
                        {
                            // A second instance exits with 0. With print it calls ActivateOwner
                            // and SignalEvent(true); with no action flag it calls ActivateOwner
                            // and SignalEvent(false); with only --copy-and-exit it calls neither.
                            if (!instance.IsPrimary)
                            {
                                if (print || !copy)
                                {
                                    instance.ActivateOwner();
                                    instance.SignalEvent(print);
                                }
                                return 0;
                            }
                            // The primary instance runs the tray context with the print flag and a
                            // second flag that is true only when neither copy nor print was
                            // requested. For example, no arguments give (false, true).
                            Application.Run(new TrayContext(instance, print, !copy && !print, null));
                        }
                        return 0;
                    }
                    finally { WebViewEnvironmentCache.WaitForEnvironments(); }
                }
            }
            catch (Exception exception) { Logger.AppendLog("Application start failed.", exception); MessageBox.Show(AppHelpers.GetErrorMessage(AppHelpers.ClassifyError(exception), null), ResourceStrings.CachedString51(),MessageBoxButtons.OK,MessageBoxIcon.Error); return 1; }
        }
        /// <summary>
        /// Returns the argument after the flag's first occurrence: for ["--result", "r.json"] it
        /// returns "r.json". If the flag is absent or is the last argument, it throws
        /// ArgumentException naming the flag.
        /// </summary>
        static string Arg(string[] arguments,string name)
        {
            int index=Array.IndexOf(arguments,name);
            if(index<0||index+1>=arguments.Length) throw new ArgumentException(name);
            return arguments[index+1];
        }
    }
}

namespace App
{
    /// <summary>Registers the global Ctrl+Alt+P hot key and raises its handlers when it is pressed.</summary>
    sealed class HotKeyWindow : NativeWindow, IDisposable
    {
        const int Id=1,Modifiers=1|2|16384, Key=0x50, HotKeyMessage=0x0312; // MOD_ALT|MOD_CONTROL|MOD_NOREPEAT.
        [DllImport("user32.dll")]static extern bool RegisterHotKey(IntPtr h,int id,uint mod,uint key);
        [DllImport("user32.dll")]static extern bool UnregisterHotKey(IntPtr h,int id);
        [DllImport("user32.dll")]static extern bool PostMessage(IntPtr h,uint msg,IntPtr w,IntPtr l);
        /// <summary>
        /// Handlers are added and removed only through the two methods below, and only WndProc
        /// raises them.
        /// </summary>
        event Action Activated;
        internal void AddPressedHandler(Action handler) { Activated+=handler; }
        internal void RemovePressedHandler(Action handler) { Activated-=handler; }
        internal bool Registered { get; private set; }
        bool disposed;
        internal HotKeyWindow(bool register=true)
        {
            // Mono's NativeWindow needs a caption; an empty one is the same on Windows.
            CreateHandle(new CreateParams { Caption = "" });
            if(register) TryRegister();
        }
        internal bool TryRegister()
        {
            if(disposed) return false;
            // A failed registration leaves Registered false, so a later call may try again. Mono
            // has no user32, so there the registration counts as refused.
            if(!Registered&&!AppEnvironment.IsMono) Registered=RegisterHotKey(Handle,Id,Modifiers,Key);
            return Registered;
        }
        protected override void WndProc(ref Message message)
        {
            // The handler list is copied to a local before it is invoked. Messages that arrive
            // after Dispose, or that carry another id, are passed on without raising it.
            if(!disposed&&message.Msg==HotKeyMessage&&message.WParam.ToInt32()==Id) { var action=Activated; if(action!=null) action(); }
            base.WndProc(ref message);
        }
        public void Dispose()
        {
            // Dispose may run more than once, but only the first call unregisters the key and
            // destroys the handle.
            if(disposed) return;
            disposed=true;
            if(Registered) UnregisterHotKey(Handle,Id);
            Registered=false;
            // Mono's NativeWindow fails to destroy a handle it created itself (InvalidCastException);
            // the handle then goes with the process.
            try { DestroyHandle(); } catch (InvalidCastException) { }
        }
        internal void PostHotKeyMessage()
        {
            // Posts the hot-key message to this window's own handle, so the handlers run through
            // WndProc when the message loop delivers it, as for a real key press. A failed post
            // throws.
            if(!PostMessage(Handle,HotKeyMessage,new IntPtr(Id),IntPtr.Zero)) throw new InvalidOperationException();
        }
    }
}

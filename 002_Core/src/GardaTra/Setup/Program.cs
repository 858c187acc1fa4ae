using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using App.Text;
using Core;
using GardaTra.Localization;

namespace GardaTra.Setup {
    static class Program {
        /// <summary>
        /// Waits for the program that started the update, opens the package and runs the wizard,
        /// or without a window the quiet run. Exit codes: 0 done, 1 refused by the engine, 3
        /// cancelled before the run, 8 any other failure.
        /// </summary>
        [STAThread]
        static int Main(string[] args) {
            Arguments arguments = new Arguments(args);
            if (arguments.Parent > 0) try { using (Process parent = Process.GetProcessById(arguments.Parent)) parent.WaitForExit(30000); } catch (ArgumentException) { }
            try {
                Engine engine = new Engine();
                if (arguments.Validate) return 0;
                if (arguments.Quiet) { Environment.ExitCode = Installer.Run(engine, arguments, delegate { }); Installer.LogFailure(engine, Environment.ExitCode, Installer.LastError); }
                else { Application.EnableVisualStyles(); Application.Run(new Wizard(engine, arguments)); }
            } catch (Exception e) {
                Installer.LastError = e is SetupException ? ((SetupException)e).ErrorText : null;
                Environment.ExitCode = e is SetupException ? 1 : 8;
                string text = Localizer.Text(Installer.LastError ?? Messages.cY(), arguments.Language);
                if (arguments.Quiet) Console.Error.WriteLine(text); else MessageBox.Show(text, Messages.l(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            if (arguments.LanguageChosen) NativeLocale.SavePreference(arguments.Language);
            return Environment.ExitCode;
        }
    }

    /// <summary>
    /// The setup's command line: the switches the engine registers for itself (uninstall and
    /// modify entries, the quiet uninstall, the remove link, validation) and the parent process id
    /// the program appends to its own switch when it starts an update.
    /// </summary>
    sealed class Arguments {
        /// <summary>The UI language, and whether the user picked it in the wizard.</summary>
        internal string Language = NativeLocale.Current;
        internal bool LanguageChosen;
        /// <summary>The desktop, startup and cancel choices, and the image given to the requirement check.</summary>
        internal InstallOptions Options = new InstallOptions();
        internal string Image;
        internal bool Uninstall, Quiet, Validate;
        internal int Parent;
        internal Arguments(string[] args) {
            foreach (string a in args) {
                if (a == Messages.UninSuffix() || a == Messages.UninArg()) Uninstall = true;
                else if (a == Messages.ModSuffix()) Uninstall = false;
                else if (a == Messages.Quiet()) Quiet = true;
                else if (a == Messages.ValidateArg()) Validate = true;
                else if (a.StartsWith(ResourceStrings.CachedText523(), StringComparison.Ordinal)) int.TryParse(a.Substring(ResourceStrings.CachedText523().Length), out Parent);
            }
        }
    }

    static class Installer {
        /// <summary>The message of the last refused run, or null.</summary>
        internal static string LastError;
        /// <summary>
        /// Runs the install or removal; a refusal by the engine gives 1 and its message in
        /// LastError, any other exception is left to the caller.
        /// </summary>
        internal static int Run(Engine engine, Arguments arguments, Action<int, string> progress) {
            LastError = null;
            try { engine.Install(arguments.Uninstall, arguments.Options, arguments.Image, null, progress); return 0; }
            catch (SetupException e) { LastError = e.ErrorText; return 1; }
        }
        /// <summary>Records a failed run in the setup log.</summary>
        internal static void LogFailure(Engine engine, int exitCode, string message) {
            if (exitCode != 0) FileOps.Log(engine.Plan, message ?? Messages.cY(), null);
        }
        /// <summary>Opens a link through the shell; a failure to open it is ignored.</summary>
        internal static void OpenLink(string link) {
            try { using (Process.Start(new ProcessStartInfo(link) { UseShellExecute = true })) { } } catch (Exception) { }
        }
    }

    static class Localizer {
        /// <summary>A catalogue text in the language, or the text itself when the catalogue lacks it.</summary>
        internal static string Text(string text, string language) { return NativeLocale.Text(text, text, language); }
    }

    /// <summary>
    /// The two prerequisites: the .NET Framework 4.8 runtime and the WebView2 runtime (in the image
    /// folder when one is given). A Mono runtime, which has neither registration, counts as both.
    /// </summary>
    sealed class Requirements {
        internal bool FrameworkReady, WebViewReady;
        internal bool Ready { get { return FrameworkReady && WebViewReady; } }
        internal static Requirements Probe(string image) {
            bool mono = Type.GetType("Mono.Runtime") != null;
            return new Requirements { FrameworkReady = mono || Framework(), WebViewReady = mono || WebView(image) };
        }
        static bool Framework() {
            using (RegistryKey h = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)) using (RegistryKey k = h.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                return k != null && k.GetValue("Release") is int release && release >= 528040;
        }
        static bool WebView(string image) {
            if (!string.IsNullOrEmpty(image)) return File.Exists(Path.Combine(image, "msedgewebview2.exe"));
            foreach (RegistryHive hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
                using (RegistryKey h = RegistryKey.OpenBaseKey(hive, RegistryView.Registry32)) using (RegistryKey k = h.OpenSubKey(@"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"))
                    if (k != null && k.GetValue("pv") is string version && version.Length > 0 && version != "0.0.0.0") return true;
            return false;
        }
    }
}

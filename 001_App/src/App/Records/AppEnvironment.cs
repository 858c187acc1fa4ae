using System;
using System.IO;
using System.Security.Principal;
using System.Threading;
using App.Text;

namespace App.Records {
    /// <summary>
    /// Names and paths shared by startup, registration and the single-instance check; the derived
    /// ones depend on the current process identity.
    /// </summary>
    internal static class AppEnvironment {
        internal const string AppName = "gardaTra.Windows"; internal const string ExecutableName = "GardaTra.Windows.exe"; internal const string InstallationFileName = "installation.json";
        internal const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run"; internal const string ShortAppName = "gardaTraWindows";
        internal const string UninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\gardaTra.Windows";
        /// <summary>
        /// Throws if the current identity has no user SID, so every caller depends on a user
        /// account being present. Mono has no SIDs (NotImplementedException); the user name
        /// scopes the names there instead.
        /// </summary>
        internal static string UserSid { get { try { return WindowsIdentity.GetCurrent().User.Value; } catch (NotImplementedException) { return Environment.UserName; } } }
        /// <summary>
        /// Under Mono, Windows-only calls (DPI, hot keys, foreground rights) are skipped.
        /// </summary>
        internal static readonly bool IsMono = Type.GetType("Mono.Runtime") != null;
        internal static string DirectoryPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ResourceStrings.CachedString51(), ResourceStrings.CachedString193());
        /// <summary>
        /// Appending the user SID scopes every mutex name to one user, so two users on one machine
        /// do not block each other.
        /// </summary>
        internal static string MutexPrefix => ResourceStrings.CachedString194() + UserSid;
        // A mutex that exists but cannot be opened still counts as held.
        internal static bool MutexExists(string name) {
            try { using (Mutex.OpenExisting(name)) return true; }
            catch (WaitHandleCannotBeOpenedException) { return false; }
            catch (UnauthorizedAccessException) { return true; }
        }
    }
    /// <summary>
    /// Creating the mutex registers this process; CanStart is decided by probing a second name, so
    /// the name created and the name probed can differ.
    /// </summary>
    internal sealed class InstanceGuard : IDisposable {
        private readonly Mutex _mutex; private bool _canStart; internal bool CanStart { get => _canStart; private set => _canStart = value; }
        /// <summary>
        /// The mutex is created unowned, so nothing needs releasing here; a null prefix falls back
        /// to the per-user prefix.
        /// </summary>
        internal InstanceGuard(string prefix = null) { prefix = prefix ?? AppEnvironment.MutexPrefix; _mutex = new Mutex(false, prefix + ResourceStrings.CachedString195()); CanStart = !AppEnvironment.MutexExists(prefix + ResourceStrings.CachedString196()); }
        /// <summary>
        /// Disposing drops this process's handle; the name stays alive while any other handle to it
        /// is open.
        /// </summary>
        public void Dispose() => _mutex.Dispose();
    }
}

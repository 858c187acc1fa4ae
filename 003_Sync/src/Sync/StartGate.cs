using System;
using System.Security.Principal;
using System.Threading;

namespace Sync
{
    /// <summary>
    /// Same shape as the App's InstanceGuard and the setup's SingleInstanceGuard, with the names of
    /// the setup's table: creating the guard publishes "client running" (the name setup probes),
    /// and CanStart is false while setup holds its maintenance mutex.
    /// </summary>
    internal sealed class StartGate : IDisposable
    {
        private readonly Mutex mutex; private bool canStart; internal bool CanStart { get => canStart; private set => canStart = value; }
        internal StartGate(string prefix = null) { prefix = prefix ?? Messages.Q() + UserSid; mutex = new Mutex(false, prefix + Messages.R()); CanStart = !MutexExists(prefix + Messages.q()); }
        /// <summary>
        /// Mono has no user SID (NotImplementedException); the user name scopes the names there.
        /// </summary>
        internal static string UserSid { get { try { return WindowsIdentity.GetCurrent().User.Value; } catch (NotImplementedException) { return Environment.UserName; } } }
        internal static bool MutexExists(string name) { try { using (Mutex.OpenExisting(name)) return true; } catch (WaitHandleCannotBeOpenedException) { return false; } catch (UnauthorizedAccessException) { return true; } }
        public void Dispose() => mutex.Dispose();
    }
}

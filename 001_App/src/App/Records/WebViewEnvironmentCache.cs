/*
 * Caches WebView2 environments by key and tracks each one's browser process so shutdown can wait
 * for it. GetEnvironmentAsync shares one creation task per key, compared case-insensitively.
 * EnsureWebViewAsync marks an environment acquired before initialising a control with it. The exit
 * handler added by Track marks the entry exited and evicts its key. WaitForEnvironments pumps
 * messages until no creation is pending and no acquired environment is still running, or until 5
 * seconds pass, then logs counts. All shared state is guarded by locking the Environments
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Text;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace App.Records
{
    internal static class WebViewEnvironmentCache
    {
        /// <summary>
        /// One per environment; creationTask is set only for keyed creations, acquired once a
        /// control was initialised with it, exited and exitKind once its browser process ends.
        /// </summary>
        private sealed class CacheEntry
        {
            internal Task<CoreWebView2Environment> creationTask;
            internal CoreWebView2Environment environment;
            internal bool acquired;
            internal bool exited;
            internal CoreWebView2BrowserProcessExitKind? exitKind;
        }

        /// <summary>
        /// Storing the task rather than its result lets concurrent callers for one key await a
        /// single CreateAsync; it also serves as the lock object.
        /// </summary>
        private static readonly Dictionary<string, Task<CoreWebView2Environment>> Environments =
            new Dictionary<string, Task<CoreWebView2Environment>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Entries are only ever added, so exited ones stay and are counted in the shutdown log.
        /// </summary>
        private static readonly List<CacheEntry> Holders = new List<CacheEntry>();

        internal static async Task EnsureWebViewAsync(WebView2 webView, CoreWebView2Environment environment)
        {
            CacheEntry holder;
            bool alreadyAcquired;
            lock (Environments)
            {
                // Reuses the newest live entry for this environment; an environment not obtained
                // through GetEnvironmentAsync gets a new entry tracked with no key, so its exit
                // evicts nothing.
                holder = Holders.FindLast(existing => ReferenceEquals(existing.environment, environment) && !existing.exited);
                if (holder == null)
                {
                    holder = new CacheEntry();
                    Holders.Add(holder);
                    Track(environment, holder, null);
                }
                // The previous flag is kept so a failed initialisation restores it instead of
                // clearing a mark set by an earlier successful caller.
                alreadyAcquired = holder.acquired;
                holder.acquired = true;
            }
            // Awaited outside the lock so that exit handlers and other callers are not blocked
            // during initialisation. A failed start leaves no process to wait for at shutdown.
            try { await webView.EnsureCoreWebView2Async(environment); }
            catch { lock (Environments) { holder.acquired = alreadyAcquired; } throw; }
        }

        internal static async Task<CoreWebView2Environment> GetEnvironmentAsync(string environmentKey)
        {
            Task<CoreWebView2Environment> creation;
            lock (Environments)
            {
                if (!Environments.TryGetValue(environmentKey, out creation))
                {
                    CacheEntry holder = new CacheEntry();
                    Holders.Add(holder);
                    // Started and registered under the lock, so a second caller for the same key
                    // finds this task instead of creating another.
                    holder.creationTask = creation = CreateTrackedAsync(environmentKey, holder);
                    Environments[environmentKey] = creation;
                }
            }
            try
            {
                return await creation;
            }
            catch
            {
                lock (Environments)
                {
                    // Removes the key only if it still maps to this failed task, so a newer task
                    // stored after an earlier removal is not dropped.
                    if (Environments.ContainsKey(environmentKey) && ReferenceEquals(Environments[environmentKey], creation))
                    {
                        Environments.Remove(environmentKey);
                    }
                }
                throw;
            }
        }

        private static async Task<CoreWebView2Environment> CreateTrackedAsync(string browserFolder, CacheEntry holder)
        {
            // The key becomes CreateAsync's user data folder argument, with the default browser
            // location and options.
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, browserFolder, null);
            Track(environment, holder, browserFolder);
            return environment;
        }

        private static void Track(CoreWebView2Environment environment, CacheEntry holder, string profile)
        {
            lock (Environments)
            {
                holder.environment = environment;
            }
            environment.BrowserProcessExited += delegate(object sender, CoreWebView2BrowserProcessExitedEventArgs args)
            {
                lock (Environments)
                {
                    // Guards against the event firing twice, so state and exit kind are recorded
                    // once.
                    if (holder.exited)
                    {
                        return;
                    }
                    holder.exited = true;
                    holder.exitKind = args.BrowserProcessExitKind;
                    Task<CoreWebView2Environment> completed;
                    // Evicts only when the cached task finished with this very environment, so the
                    // next GetEnvironmentAsync for the key creates a fresh one.
                    if (profile != null && Environments.TryGetValue(profile, out completed) &&
                        completed.Status == TaskStatus.RanToCompletion && ReferenceEquals(completed.Result, environment))
                    {
                        Environments.Remove(profile);
                    }
                    holder.environment = null;
                    holder.creationTask = null;
                }
            };
        }

        /// <summary>
        /// Drops only the cache key; the entry in Holders stays, so shutdown still waits for that
        /// process.
        /// </summary>
        internal static void RemoveEnvironment(string profile) { lock (Environments) { Environments.Remove(profile); } }

        internal static void WaitForEnvironments()
        {
            // Skips the timer and message loop entirely when no environment was ever tracked.
            lock (Environments) { if (Holders.Count == 0) { return; } }
            Stopwatch timeout = Stopwatch.StartNew();
            bool timedOut = false;
            try
            {
                if (!HasOutstandingWork())
                {
                    return;
                }
                // Application.Run pumps messages on this thread so exit events and continuations
                // posted to it can run while the 50 ms timer polls for completion.
                using (ApplicationContext context = new ApplicationContext())
                using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 })
                {
                    timer.Tick += delegate
                    {
                        if (!HasOutstandingWork())
                        {
                            context.ExitThread();
                            return;
                        }
                        // Caps the wait at 5000 ms; timedOut is reported in the final log line.
                        if (timeout.ElapsedMilliseconds >= 5000)
                        {
                            timedOut = true;
                            context.ExitThread();
                        }
                    };
                    timer.Start();
                    Application.Run(context);
                }
            }
            catch (Exception error)
            {
                // Failures while waiting are logged and not rethrown, so shutdown continues.
                Logger.AppendLog(ResourceStrings.CachedString146(), error);
            }
            finally
            {
                int exited;
                int crashed;
                int active;
                int outstanding;
                lock (Environments)
                {
                    exited = Holders.Count(holder => holder.exitKind == CoreWebView2BrowserProcessExitKind.Normal);
                    crashed = Holders.Count(holder => holder.exitKind.GetValueOrDefault() == CoreWebView2BrowserProcessExitKind.Failed);
                    active = Holders.Count(holder => holder.creationTask != null && !holder.creationTask.IsCompleted);
                    outstanding = Holders.Count(holder => holder.acquired && !holder.exited);
                }
                Logger.AppendLog(ResourceStrings.CachedString147() + exited + ResourceStrings.CachedString148() + crashed +
                    ResourceStrings.CachedString149() + active + ResourceStrings.CachedString150() + outstanding +
                    ResourceStrings.CachedString151() + timedOut.ToString() + ResourceStrings.CachedString152() +
                    timeout.ElapsedMilliseconds.ToString(), null);
            }
        }

        /// <summary>
        /// Work is pending while a keyed creation is unfinished or an acquired environment has not
        /// reported its process exit.
        /// </summary>
        private static bool HasOutstandingWork()
        {
            lock (Environments)
            {
                return Holders.Exists(holder =>
                    (holder.creationTask != null && !holder.creationTask.IsCompleted) ||
                    (holder.acquired && !holder.exited));
            }
        }
    }

    internal sealed class WebViewSettings
    {
        internal string browserFolder;
        internal Func<Task<CoreWebView2Environment>> environmentFactory;
        internal Func<CoreWebView2, Task> initializeHandler;
        internal Func<string, bool> confirmHandler;
        internal Action<string> logger;
        /// <summary>
        /// Defaults to 60000 ms, that is 60 seconds.
        /// </summary>
        internal int timeoutMs = 60000;
    }
}

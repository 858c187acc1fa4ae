/*
 * Drives the update cycle for the UI. A Windows Forms timer starts background checks,
 * CheckForUpdatesAsync fetches and verifies an offer, DownloadUpdateAsync stages the installer,
 * and LaunchInstaller starts it. These methods set State, Offer, File, Error and Progress, and
 * each change is announced through the state-changed handlers. One CancellationTokenSource serves
 * whichever request is running, and Busy stops a second check or download from starting meanwhile.
 * Preferences are loaded once and saved after each tracked field changes.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App;
using App.Records;
using App.Text;

namespace GardaTra.Windows
{
    // Runs the check and download cycle. Dispose cancels the running request
    // and is final.
    internal sealed class UpdateManager : IDisposable
    {
        readonly UpdateClient client;
        readonly UpdateDisk disk;
        readonly Version current;
        readonly UpdatePreferences settings;

        CancellationTokenSource cancel;
        bool disposed;
        Action changed;
        Action<string> offered;

        // One change signal for every state edge.
        internal void AddStateChanged(Action value) { Action s = changed; Action n; do { n = s; s = System.Threading.Interlocked.CompareExchange(ref changed, n + value, n); } while (s != n); }
        internal void RemoveStateChanged(Action value) { Action s = changed; Action n; do { n = s; s = System.Threading.Interlocked.CompareExchange(ref changed, n - value, n); } while (s != n); }

        // Subscribers hear of each newly offered version once.
        internal void AddOfferDiscovered(Action<string> value) { Action<string> s = offered; Action<string> n; do { n = s; s = System.Threading.Interlocked.CompareExchange(ref offered, n + value, n); } while (s != n); }
        internal void RemoveOfferDiscovered(Action<string> value) { Action<string> s = offered; Action<string> n; do { n = s; s = System.Threading.Interlocked.CompareExchange(ref offered, n - value, n); } while (s != n); }

        internal UpdateState State { get; private set; }
        internal UpdateOffer Offer { get; private set; }
        internal string File { get; private set; }
        internal string Error { get; private set; }
        internal int Progress { get; private set; }
        internal Version CurrentVersion { get { return current; } }
        internal bool Automatic { get { return settings.automatic; } }
        internal bool Busy { get { return State == UpdateState.Checking || State == UpdateState.Downloading; } }

        /// <summary>
        /// First tick comes after 45 seconds; OnTick then moves to hourly ticks.
        /// </summary>
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 45000 };

        internal UpdateManager(UpdateClient transport = null, UpdateDisk storage = null, Version version = null, bool start = true)
        {
            // Default deadlines are 15 seconds for the manifest and 120 seconds for the installer.
            client = transport ?? new UpdateClient(null, null, null, 15000, 120000, null, null);
            disk = storage ?? new UpdateDisk();
            current = version ?? new Version(Application.ProductVersion);
            settings = disk.LoadPreferences();
            timer.Tick += OnTick;
            if (start) timer.Start();
        }

        // A background check is due only when the preference is on and the last
        // metadata request is older than the once-a-day throttle.
        internal static bool IsCheckDue(UpdatePreferences settings, DateTimeOffset now)
        {
            DateTimeOffset last;
            // Example: with a last attempt at 08:00, a check at 07:59 the next day is not due,
            // while one at 08:00 is. An unparsable value, or one more than 5 minutes in the future
            // after a clock change, makes a check due at once.
            return settings.automatic
                   && (!DateTimeOffset.TryParse(settings.lastAttempt, out last)
                       || last > now.AddMinutes(5) || now - last >= TimeSpan.FromDays(1));
        }

        async void OnTick(object sender, EventArgs ignored)
        {
            // Every tick after the first is hourly, and the daily throttle decides whether it does
            // anything.
            timer.Interval = 3600000;
            if (!IsCheckDue(settings, DateTimeOffset.UtcNow)) return;
            await CheckForUpdatesAsync(false);
        }

        void Save()
        {
            try { disk.SavePreferences(settings); }
            catch (Exception exception) { Logger.AppendLog(ResourceStrings.CachedText492(), exception); }
        }

        void NotifyChanged()
        {
            if (!disposed) changed?.Invoke();
        }

        // The automatic-check switch. Exactly one preference key changes; on a
        // write failure the in-memory value is restored and False is returned,
        // so the caller can keep the control in step with the file.
        internal bool SetAutomatic(bool automatic)
        {
            bool previous = settings.automatic;
            settings.automatic = automatic;
            try
            {
                disk.SavePreferences(settings);
                NotifyChanged();
                return true;
            }
            catch (Exception exception)
            {
                settings.automatic = previous;
                Logger.AppendLog(ResourceStrings.CachedText492(), exception);
                return false;
            }
        }

        internal async Task CheckForUpdatesAsync(bool manual)
        {
            // Automatic checks leave a Ready download alone; a manual check discards it.
            if (disposed || Busy || (!manual && State == UpdateState.Ready)) return;
            disk.DeleteOwnedFile(File);
            File = null;
            Offer = null;
            Error = null;
            State = UpdateState.Checking;
            NotifyChanged();

            cancel = new CancellationTokenSource();
            // Recorded before the request, so a failed check still counts toward the throttle.
            settings.lastAttempt = DateTimeOffset.UtcNow.ToString(ResourceStrings.CachedString132());
            Save();
            try
            {
                DateTimeOffset lastIssued;
                // A missing or unreadable value leaves the default, the minimum time, so any issue
                // time passes.
                DateTimeOffset.TryParse(settings.lastIssued, out lastIssued);
                UpdateOffer offer = await client.FetchOfferAsync(lastIssued, cancel.Token);
                if (disposed) return;
                // Stored only after the offer has passed verification.
                settings.lastIssued = offer.issuedAt;
                Save();
                if (UpdateVerifier.ParseVersion(offer.version) > current)
                {
                    Offer = offer;
                    State = UpdateState.Available;
                    // notifiedVersion is saved, so each version is announced once even across
                    // restarts. Manual checks never announce.
                    if (!manual && settings.notifiedVersion != offer.version)
                    {
                        settings.notifiedVersion = offer.version;
                        Save();
                        offered?.Invoke(offer.version);
                    }
                }
                else State = UpdateState.Current;
            }
            catch (Exception exception)
            {
                // After Dispose, no state changes or notifications are made.
                if (disposed) return;
                State = UpdateState.Failed;
                Error = DescribeError(exception);
                Logger.AppendLog(ResourceStrings.CachedText657() + Error, exception);
            }
            finally
            {
                if (cancel != null) { cancel.Dispose(); cancel = null; }
                NotifyChanged();
            }
        }

        internal async Task DownloadUpdateAsync()
        {
            if (disposed || Busy || Offer == null) return;
            Error = null;
            Progress = 0;
            State = UpdateState.Downloading;
            cancel = new CancellationTokenSource();
            NotifyChanged();
            try
            {
                File = await client.DownloadInstallerAsync(Offer, disk, new Progress<int>(OnProgress), cancel.Token);
                // A download that finishes after Dispose is removed instead of being kept.
                if (disposed) { disk.DeleteOwnedFile(File); File = null; return; }
                State = UpdateState.Ready;
            }
            catch (Exception exception)
            {
                if (disposed) return;
                State = UpdateState.Available;
                // A cancel through this source reports the cancel text directly. A deadline cancel
                // reaches DescribeError, which maps OperationCanceledException to the same text.
                Error = cancel.IsCancellationRequested ? ResourceStrings.CachedString144() : DescribeError(exception);
                Logger.AppendLog(ResourceStrings.CachedText658() + Error, exception);
            }
            finally
            {
                if (cancel != null) { cancel.Dispose(); cancel = null; }
                NotifyChanged();
            }
        }

        // Cancels whichever HTTP transfer is running; the state falls back in
        // the request's completion continuation.
        internal void CancelOperation()
        {
            // Read once into a local so a finally block that clears the field cannot cause a null
            // reference between the check and the call.
            CancellationTokenSource source = cancel;
            if (source != null) source.Cancel();
        }

        // Refuses a missing or expired offer before handing the installer on.
        internal void LaunchInstaller()
        {
            if (State != UpdateState.Ready || Offer == null || File == null)
                throw new UpdateException(ResourceStrings.CachedText493());
            if (System.DateTimeOffset.Parse(Offer.expiresAt) <= System.DateTimeOffset.UtcNow) throw new UpdateException(ResourceStrings.CachedText494());
            // The Process object is only checked for null and then disposed; the installer keeps
            // running.
            using (Process process = UpdateClient.LaunchInstaller(File, Offer, disk))
            {
                if (process == null) throw new UpdateException(ResourceStrings.CachedText495());
            }
        }

        // A specific, user-facing line for the failure.
        internal static string DescribeError(Exception exception)
        {
            // TaskCanceledException derives from OperationCanceledException, so timeouts take the
            // cancel branch. Anything unmatched gets the generic failure line.
            if (exception is UpdateException) return ((UpdateException)exception).Reason;
            if (exception is OperationCanceledException) return ResourceStrings.CachedString144();
            if (exception is System.IO.IOException || exception is UnauthorizedAccessException) return ResourceStrings.CachedText497();
            return ResourceStrings.CachedText496();
        }

        public void Dispose()
        {
            if (disposed) return;
            // Set first so the continuations of requests still in flight see it and skip their
            // state changes.
            disposed = true;
            timer.Stop();
            timer.Dispose();
            // Cancels the running request; that request's finally block disposes the source.
            if (cancel != null) cancel.Cancel();
            client.Dispose();
        }

        void OnProgress(int percent)
        {
            // Progress<int> posts reports to the context captured when it was created, so a report
            // can arrive after disposal.
            if (disposed) return;
            Progress = percent;
            NotifyChanged();
        }
    }
}

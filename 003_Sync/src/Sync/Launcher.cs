/*
 * Handles a single process start: Main reads the command-line arguments and either runs one helper
 * or diagnostic mode and returns its exit code, or starts the single-instance sync window. Across
 * the modes, 0 means success, 1 means the work failed and 2 means the arguments or preconditions
 * were refused. The window path passes a StartGate check first. It then takes a per-user named
 * mutex, and a second launch only sets a per-user auto-reset event. A thread-pool wait on that
 * event brings the running window to the front.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using CloudSync;
using EncodedStringTables;
using StartGate = Core.SingleInstanceGuard;

namespace Sync
{
    internal static class Launcher
    {
        /// <summary>
        /// This is recomputed on every read, as two segments from the string table under the user's
        /// local application data folder.
        /// </summary>
        internal static string BaseDirectory
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                EncodedStringTable.ab(), EncodedStringTable.Ca()); }
        }

        [STAThread] private static int Main(string[] args)
        {
            // Both calls must come before the first window is created, because
            // SetCompatibleTextRenderingDefault throws once any window exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (args.Length == 1 && args[0] == EncodedStringTable.CB()) return StorageContractChecks.RunContractChecks();
            if (args.Length == 1 && args[0] == EncodedStringTable.aD()) return SyncForm.RunLocalizationSmokeTest();
            if (args.Length == 1 && args[0] == EncodedStringTable.Cb()) return StorageContractChecks.RunLongPathTest();
            if (args.Length == 1 && args[0] == EncodedStringTable.CC())
            {
                // Prints the deployment profile as JSON and returns 0. The profile holds the
                // assembly version and both size limits.
                Console.WriteLine(Utilities.SerializeJson(new DeploymentProfile<string, string, string, string, bool, long, long, string, bool>(
                    EncodedStringTable.Cc(), typeof(Launcher).Assembly.GetName().Version.ToString(),
                    EncodedStringTable.bv(), EncodedStringTable.CD(), true, Utilities.MaxPayloadBytes, Utilities.MaxSessionBytes, EncodedStringTable.Cd(), true)));
                return 0;
            }
            if (args.Length == 4 && args[0] == EncodedStringTable.CE() && args[2] == EncodedStringTable.Ce())
            {
                try
                {
                    var source = Path.GetFullPath(args[1]);
                    var target = Path.GetFullPath(args[3]);
                    // The store is the nearest ancestor folder whose name begins with the CF()
                    // prefix. GetDirectoryName returns null at the drive root, which ends the
                    // walk.
                    var folder = Path.GetDirectoryName(source);
                    string store = null;
                    for (var current = folder; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
                        if (Path.GetFileName(current).StartsWith(EncodedStringTable.CF(), StringComparison.Ordinal))
                        { store = current; break; }
                    // The separator is appended so that only paths inside the store pass. With a
                    // store at C:\a\P1, the target C:\a\P1\out is accepted, but C:\a\P10\out is
                    // refused with 2. A source over MaxSessionBytes is refused the same way.
                    if (store == null || !target.StartsWith(store + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase) || new FileInfo(source).Length > Utilities.MaxSessionBytes) return 2;
                    File.WriteAllText(target, Utilities.SerializeJson(new StatusMessage<bool, string>(true, File.ReadAllText(source))));
                    return 0;
                }
                catch { return 1; }
            }
            // These two flags may appear anywhere in args. The Cf() check runs first, so it wins
            // when both are present, and any exception from either runner becomes exit code 2.
            if (System.Array.IndexOf(args, EncodedStringTable.Cf()) >= 0)
            {
                try { return SyncHelpers.RunAsync(args).GetAwaiter().GetResult(); } catch { return 2; }
            }
            if (System.Array.IndexOf(args, EncodedStringTable.CG()) >= 0)
            {
                try { return SyncRunner.RunAsync(args).GetAwaiter().GetResult(); } catch { return 2; }
            }
            if (args.Length == 1 && args[0] == EncodedStringTable.Cg())
            {
                try { ShellRegistration.CleanupStaleFolders(BaseDirectory); return 0; }
                catch { return 1; }
            }
            // Only an empty argument list or the single CH() flag reaches the window; anything
            // else exits with 2.
            if (args.Length != 0 && !(args.Length == 1 && args[0] == EncodedStringTable.CH())) return 2;
            using (var session = new StartGate(null))
            {
                if (!session.CanStart)
                {
                    LocaleHelper.ShowMessage(null, LocaleHelper.LocalizedText(EncodedStringTable.Ch(), EncodedStringTable.CI(), null),
                        EncodedStringTable.ak(), MessageBoxButtons.OK,
                        MessageBoxIcon.None, MessageBoxDefaultButton.Button1, null);
                    return 2;
                }
                // Both names include the user's SID, so each user gets a separate mutex and event.
                var session_id = EncodedStringTable.Ci() + Core.InstallConstants.UserSid;
                using (var signal = new EventWaitHandle(false, EventResetMode.AutoReset,
                    session_id + EncodedStringTable.CJ()))
                using (var mutex = new Mutex(false, session_id))
                {
                    bool owned;
                    // A zero timeout never blocks. An abandoned mutex still hands ownership to
                    // this thread, so it counts as owned.
                    try { owned = mutex.WaitOne(0); }
                    catch (AbandonedMutexException) { owned = true; }
                    if (!owned)
                    {
                        // Second launch forwards the event to the running instance and claims no mutex.
                        if (Array.IndexOf(args, EncodedStringTable.CH()) < 0) signal.Set();
                        return 0;
                    }
                    try
                    {
                        // CH() marks a quiet start, so the window is created without the
                        // forwarding signal that would show it.
                        var quiet = Array.IndexOf(args, EncodedStringTable.CH()) >= 0;
                        using (var runner = new SyncForm(quiet, false))
                        {
                            // Reading Handle creates the window handle now, because the
                            // BeginInvoke in the callback needs it before Application.Run shows
                            // the form.
                            var handle = runner.Handle;
                            // With an infinite timeout and executeOnlyOnce set to false, every Set
                            // of the event runs this callback again.
                            var registration = ThreadPool.RegisterWaitForSingleObject(signal,
                                (_, timed_out) =>
                                {
                                    // BeginInvoke throws InvalidOperationException for a destroyed handle.
                                    try { runner.BeginInvoke((Action)(() =>
                                    {
                                        if (!runner.IsDisposed)
                                        { runner.Show(); runner.WindowState = FormWindowState.Normal; runner.Activate(); }
                                    })); }
                                    catch (InvalidOperationException) { }
                                }, null, Timeout.Infinite, false);
                            // Unregister stops further callbacks before the form is disposed.
                            try { Application.Run(runner); } finally { registration.Unregister(null); }
                        }
                        return 0;
                    }
                    catch (Exception)
                    {
                        // Any failure building or running the form shows an error box and returns
                        // 1. The finally releases the mutex from the thread that took it.
                        LocaleHelper.ShowMessage(null, LocaleHelper.LocalizedText(EncodedStringTable.Cj(), EncodedStringTable.CK(), null),
                            EncodedStringTable.ak(), MessageBoxButtons.OK,
                            MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, null);
                        return 1;
                    }
                    finally { mutex.ReleaseMutex(); }
                }
            }
        }
    }
}

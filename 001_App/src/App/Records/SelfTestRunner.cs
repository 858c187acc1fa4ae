/*
 * Runs two self-checks: an in-process test that exercises text cleanup, address and link
 * boundaries, the text buffer, log formatting, startup matching, error classification, window
 * fitting, instance locks and the hot-key message loop; and a hidden probe form that drives real
 * editor windows through save, restore, failure and recovery sequences. RunSelfTest throws from
 * the first failing Check and turns it into exit code 1 with the check name on standard error.
 * RunProbeWindow blocks in a message loop until the probe finishes. The probe writes its outcome
 * as a JSON file and sets the process exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using GardaTra.Windows;

namespace App.Records
{
    internal static class SelfTestRunner
    {
        /// <summary>
        /// Each failed assertion throws with its short check name as the message, so the caller
        /// reports which check broke.
        /// </summary>
        private static void Check(bool condition, string name)
        {
            if (!condition) throw new InvalidOperationException(name);
        }

        /// <summary>
        /// Returns 0 when every check passes, or 1 after printing the exception type and message,
        /// which is the failing check name for Check failures.
        /// </summary>
        internal static int RunSelfTest()
        {
            string instanceName = null;
            Exception launchError = null;
            try
            {
                ConverterHost.RunSelfTest();
                foreach (var name in LegalWindow.ResourceNames)
                    Check(LegalWindow.LoadLegalText(name).Length > 100, "embedded_legal_document_" + name);
                // The expected result shows the rules being pinned: outer whitespace and the
                // trailing NUL are removed, the non-breaking space becomes a plain space, CRLF
                // becomes LF, and spaces before the line break are dropped. The second line's
                // indentation and the emoji with its variation selector are kept.
                Check(TextHelpers.NormalizeText(" Prvý\u00A0riadok  \r\n    code 🖨\uFE0F\0 ") == "Prvý riadok\n    code 🖨\uFE0F", "clean_text");
                // Text exactly at MaxTextLength must pass through unchanged in length, so the
                // limit is inclusive.
                Check(TextHelpers.NormalizeText(new string('x', TextHelpers.MaxTextLength)).Length == TextHelpers.MaxTextLength, "limit_exact");
                // Whitespace-only text, text one character over the limit, and a lone high
                // surrogate must each make NormalizeText throw. Any exception type counts as the
                // expected failure.
                foreach (var bad in new[] { "  ", new string('x', TextHelpers.MaxTextLength + 1), "\uD800" })
                {
                    bool failed = false;
                    try { TextHelpers.NormalizeText(bad); }
                    catch { failed = true; }
                    Check(failed, "invalid_text");
                }
                var home = new Uri("https://www.sheet-editor.example/");
                // The appended query is a random GUID. The result must still count as the same
                // endpoint as home and must not carry a text= parameter.
                var local = TextHelpers.AppendQuery(home, Guid.NewGuid().ToString());
                Check(TextHelpers.IsSameEndpoint(local, home) && !local.AbsoluteUri.Contains("text="), "private_transfer_address");
                // Each candidate differs from home in one way: another host, plain http, another
                // path, or embedded user info. All must be rejected.
                foreach (var source in new[] { "https://evil.example/", "http://www.sheet-editor.example/", "https://www.sheet-editor.example/other", "https://user@www.sheet-editor.example/" })
                    Check(!TextHelpers.IsSameEndpoint(new Uri(source), home), "source_boundary");
                // File URIs, script URIs and URIs with user info must all be refused as web links.
                foreach (var link in new[] { "file:///C:/sample.txt", "javascript:alert(1)", "https://user@outside.example/" })
                    Check(!AppHelpers.IsSafeWebUri(new Uri(link)), "external_link_boundary");
                var buffer = new TextBuffer("SENSITIVE_SAMPLE");
                // The sequence runs on one buffer and depends on order. An unknown acknowledgement
                // is refused and an error reply is accepted; in both cases the text stays. Only
                // "accepted" clears it while keeping the import flag, and a repeated "accepted" is
                // refused.
                Check(!buffer.TryConsume("unknown") && buffer.HasText, "unknown_ack");
                Check(buffer.TryConsume("error") && buffer.HasText, "retain_on_failure");
                Check(buffer.TryConsume("accepted") && !buffer.HasText && buffer.IsImport, "keep_import_identity");
                Check(!buffer.TryConsume("accepted"), "duplicate_ack");
                // The exception message is a marker string that must not appear in the formatted
                // log entry.
                Check(!Logger.FormatEntry("failure", new Exception("PRIVATE_DOCUMENT_SENTINEL")).Contains("PRIVATE_DOCUMENT_SENTINEL"), "no_exception_message_in_log");
                // A quoted executable path followed by arguments must match the bare path. A
                // different executable must not match.
                Check(AppHelpers.MatchesExecutablePath("\"C:\\app.exe\" --background", "C:\\app.exe"), "startup_background");
                Check(!AppHelpers.MatchesExecutablePath("\"C:\\other.exe\"", "C:\\app.exe"), "startup_other_program");
                Check(AppHelpers.ClassifyError(new WebView2RuntimeNotFoundException()) == ProcessStep.Step0, "runtime_classification");
                Check(AppHelpers.ClassifyError(new UnauthorizedAccessException()) == ProcessStep.Step1, "profile_classification");
                // A 2640x1840 window at (3000,-200) must end up inside each work area: a normal
                // monitor, one at negative X, and one smaller than the window.
                foreach (var area in new[] { new Rectangle(0, 0, 1280, 720), new Rectangle(-1280, 0, 1280, 720), new Rectangle(0, 0, 640, 400) })
                    Check(area.Contains(AppHelpers.FitRectangle(new Rectangle(3000, -200, 2640, 1840), area)), "window_fits_scaled_monitor");
                instanceName = "test-" + Guid.NewGuid();
                // A unique local name keeps this run from colliding with other instances; the
                // guard derives "-running" and "-maintenance" mutex names from it.
                var setupRun = "Local\\ptp-setup-test-" + Guid.NewGuid();
                // While the guard is alive it must allow starting and must already have created
                // the "-running" mutex.
                using (var early = new InstanceGuard(setupRun))
                    Check(early.CanStart && AppEnvironment.MutexExists(setupRun + "-running"), "app_published_before_setup_check");
                // Holding a mutex with the "-maintenance" suffix, even without owning it, must
                // stop a new guard from starting. MutexExists only tests whether the name exists.
                using (new Mutex(false, setupRun + "-maintenance"))
                using (var blocked = new InstanceGuard(setupRun))
                    Check(!blocked.CanStart, "no_start_during_setup");
                // After both guards are disposed, the "-running" mutex must no longer exist.
                Check(!AppEnvironment.MutexExists(setupRun + "-running"), "setup_presence_released");
                using (var primary = new SingleInstance(instanceName))
                {
                    Check(primary.IsPrimary, "first_instance");
                    launchError = null;
                    // The second instance runs on another thread so the primary's events can be
                    // signalled while this thread waits. Errors are carried back through
                    // launchError and rethrown after Join.
                    var race = new Thread(() =>
                    {
                        try
                        {
                            using (var second = new SingleInstance(instanceName))
                            {
                                Check(!second.IsPrimary, "second_instance");
                                // Both instances live in the same process, so the published owner
                                // id must equal the current process id.
                                Check(second.OwnerProcessId == Process.GetCurrentProcess().Id, "foreground_owner_published");
                                // Signalling false then true must set the primary's OpenEvent and
                                // ImportEvent respectively, which the primary checks below.
                                second.SignalEvent(false);
                                second.SignalEvent(true);
                            }
                        }
                        catch (Exception error)
                        {
                            launchError = error;
                        }
                    });
                    race.Start();
                    Check(race.Join(3000), "launch_race_timeout");
                    if (launchError != null) throw launchError;
                    // The events are checked without any UI running, so signals sent before the UI
                    // is ready are held, not lost.
                    Check(primary.OpenEvent.WaitOne(1000) && primary.ImportEvent.WaitOne(1000), "signals_before_ui_ready");
                }
                using (var pump = new HotKeyWindow(false))
                {
                    bool clicked = false;
                    pump.AddPressedHandler(() => clicked = true);
                    // The posted message sits in this thread's queue until DoEvents pumps it, so
                    // the handler runs before the next Check.
                    pump.PostHotKeyMessage();
                    Application.DoEvents();
                    Check(clicked, "real_windows_hotkey_message");
                    // Dispose is called twice here and once more by the using block, so repeated
                    // disposal must not throw.
                    pump.Dispose();
                    pump.Dispose();
                }
                return 0;
            }
            catch (Exception error)
            {
                Console.Error.WriteLine("Self-test: " + error.GetType().Name + ":" + error.Message);
                return 1;
            }
        }

        /// <summary>
        /// Blocks until the probe form closes. The returned value is the exit code that WriteResult
        /// set, or the process default if the form closed first.
        /// </summary>
        internal static int RunProbeWindow(Uri address, string resultPath)
        {
            Application.Run(new ProbeWindow(address, resultPath));
            return Environment.ExitCode;
        }

        /// <summary>
        /// A hidden form whose only job is to run the editor scenario in OnShown. It keeps every
        /// editor it opens in openWindows so they can all be disposed at the end.
        /// </summary>
        private sealed class ProbeWindow : Form
        {
            private readonly Uri editorAddress;
            private readonly string resultPath;
            /// <summary>
            /// Human-readable names of passed stages, written to the result file even when a later
            /// stage fails.
            /// </summary>
            private readonly List<string> checks = new List<string>();
            private readonly List<EditorWindow> openWindows = new List<EditorWindow>();

            internal ProbeWindow(Uri address, string path)
            {
                editorAddress = address;
                resultPath = path;
                // Zero opacity, a 1x1 size, no taskbar entry and no activation keep the probe from
                // showing or taking focus while it runs.
                Opacity = 0;
                ShowInTaskbar = false;
                Width = 1;
                Height = 1;
            }

            protected override bool ShowWithoutActivation { get { return true; } }

            /// <summary>
            /// All editors opened here share one "stage-one-profile" folder beside the result file.
            /// That shared profile is why a draft saved by one editor can be restored by the next.
            /// The confirm handler always answers false.
            /// </summary>
            private EditorWindow OpenEditor(string text = null, Func<Task<CoreWebView2Environment>> factory = null)
            {
                var window = new EditorWindow(text, editorAddress, null, new WebViewSettings { browserFolder = Path.Combine(Path.GetDirectoryName(resultPath), "stage-one-profile"), confirmHandler = source => false, environmentFactory = factory }, null);
                openWindows.Add(window);
                window.Show();
                return window;
            }

            /// <summary>
            /// Polls every 30 ms and throws TimeoutException after 30 seconds. Because it awaits on
            /// the UI thread, window messages keep being processed between polls.
            /// </summary>
            private async Task WaitUntilAsync(Func<bool> condition)
            {
                var deadline = DateTime.UtcNow.AddSeconds(30);
                while (!condition())
                {
                    if (DateTime.UtcNow > deadline) throw new TimeoutException("desktop_test_wait");
                    await Task.Delay(30);
                }
            }

            /// <summary>
            /// async void is used because this is an event override. All exceptions are caught
            /// inside and recorded, and the finally block disposes every editor and closes the
            /// form, which ends Application.Run.
            /// </summary>
            protected override async void OnShown(EventArgs args)
            {
                base.OnShown(args);
                try
                {
                    try
                    {
                        var primaryEditor = OpenEditor();
                        await WaitUntilAsync(() => primaryEditor.EditorReady);
                        // Writes unsaved text straight into the page. Closing must save it before
                        // the window is disposed.
                        await primaryEditor.Core.ExecuteScriptAsync("document.getElementById('paperContent').textContent='NATIVE_STAGE_ONE_UNSAVED'");
                        Check(await primaryEditor.ConfirmAndCloseAsync() && primaryEditor.IsDisposed, "flush_before_close");
                        checks.Add("close flush saves latest text");

                        var reopenEditor = OpenEditor();
                        await WaitUntilAsync(() => reopenEditor.EditorReady);
                        var restored = await reopenEditor.Core.ExecuteScriptAsync("document.getElementById('paperContent').textContent");
                        Check(restored.Contains("NATIVE_STAGE_ONE_UNSAVED"), "draft_restored");
                        checks.Add("draft restored after closing");
                        // The page-side save result is forced to fail, so closing must be
                        // cancelled and the window kept.
                        await reopenEditor.Core.ExecuteScriptAsync("window.stageOneSaveResult='failed'");
                        Check(!await reopenEditor.ConfirmAndCloseAsync() && !reopenEditor.IsDisposed, "failed_save_close_cancelled");
                        checks.Add("failed save keeps window open");
                        await reopenEditor.Core.ExecuteScriptAsync("window.stageOneSaveResult='saved'");
                        // The query makes the page load fail. The editor must classify it as Step2
                        // and recover through ReloadAsync.
                        reopenEditor.Core.Navigate(editorAddress.AbsoluteUri + "?stageOneFailure=1");
                        await WaitUntilAsync(() => reopenEditor.HasFailure);
                        Check(reopenEditor.Failure == ProcessStep.Step2, "navigation_failure_classified");
                        await reopenEditor.ReloadAsync();
                        await WaitUntilAsync(() => reopenEditor.EditorReady && !reopenEditor.HasFailure);
                        checks.Add("HTTP failure and manual retry recover");
                        Check(await reopenEditor.ConfirmAndCloseAsync(), "recovered_close");

                        var crashEditor = OpenEditor();
                        await WaitUntilAsync(() => crashEditor.EditorReady);
                        // Crashing the renderer may fault the protocol call. The continuation
                        // reads the exception only so the faulted task is not left unobserved.
                        crashEditor.Core.CallDevToolsProtocolMethodAsync("Page.crash", "{}").ContinueWith(task => { var unused = task.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                        await WaitUntilAsync(() => crashEditor.Failure == ProcessStep.Step5);
                        await crashEditor.ReloadAsync();
                        await WaitUntilAsync(() => crashEditor.EditorReady && !crashEditor.HasFailure);
                        var recoveredRenderer = await crashEditor.Core.ExecuteScriptAsync("document.getElementById('paperContent').textContent");
                        // After the crash and reload, the text saved by the first stage must come
                        // back from the shared profile.
                        Check(recoveredRenderer.Contains("NATIVE_STAGE_ONE_UNSAVED"), "renderer_crash_restores_saved_draft");
                        Check(await crashEditor.ConfirmAndCloseAsync(), "renderer_recovery_close");
                        checks.Add("real renderer failure can recover the saved draft");

                        // Imported text contains a script tag. It is only checked as text content,
                        // and the editor must report no pending text once the import is delivered.
                        var importEditor = OpenEditor("NATIVE_STAGE_ONE_IMPORT <script>notCode()</script>");
                        await WaitUntilAsync(() => importEditor.EditorReady && !importEditor.HasPendingText);
                        var destination = importEditor.Destination.AbsoluteUri;
                        await importEditor.ReloadAsync();
                        await WaitUntilAsync(() => importEditor.EditorReady);
                        // A reload must keep the same destination address, so a retried import
                        // keeps its draft identity.
                        Check(importEditor.Destination.AbsoluteUri == destination, "import_retry_identity");
                        var restoredImport = await importEditor.Core.ExecuteScriptAsync("document.getElementById('paperContent').textContent");
                        Check(restoredImport.Contains("NATIVE_STAGE_ONE_IMPORT"), "import_survives_retry");
                        checks.Add("accepted import retains draft identity on retry");
                        Check(await importEditor.ConfirmAndCloseAsync(), "import_close");

                        int runtimeCalls = 0;
                        // The first environment request fails with a missing-runtime error, giving
                        // Step0. The retry is the second call and gets the real cached
                        // environment.
                        var missingRuntimeEditor = OpenEditor(null, () => ++runtimeCalls == 1
                            ? Task.FromException<CoreWebView2Environment>(new WebView2RuntimeNotFoundException())
                            : WebViewEnvironmentCache.GetEnvironmentAsync(Path.Combine(Path.GetDirectoryName(resultPath), "stage-one-profile")));
                        await WaitUntilAsync(() => missingRuntimeEditor.HasFailure);
                        Check(missingRuntimeEditor.Failure == ProcessStep.Step0, "missing_runtime_message");
                        await missingRuntimeEditor.ReloadAsync();
                        await WaitUntilAsync(() => missingRuntimeEditor.EditorReady);
                        checks.Add("missing runtime has recoverable error state");
                        Check(await missingRuntimeEditor.ConfirmAndCloseAsync(), "runtime_recovery_close");

                        // This environment never completes until after the window is closed.
                        // Completing it 60 ms later must not bring the disposed window back.
                        var pendingEnvironment = new TaskCompletionSource<CoreWebView2Environment>();
                        var closingEditor = OpenEditor(null, () => pendingEnvironment.Task);
                        Check(await closingEditor.ConfirmAndCloseAsync() && closingEditor.IsDisposed, "close_while_initializing");
                        pendingEnvironment.SetResult(await WebViewEnvironmentCache.GetEnvironmentAsync(Path.Combine(Path.GetDirectoryName(resultPath), "stage-one-profile")));
                        await Task.Delay(60);
                        Check(closingEditor.IsDisposed, "late_initialization_stays_closed");
                        checks.Add("closing during initialization is safe");

                        var stalledEnvironment = new TaskCompletionSource<CoreWebView2Environment>();
                        int timeoutCalls = 0;
                        // Uses its own profile and a 1-second timeout. The first request stalls so
                        // the timeout reports Step4 and enables retry; the retry's second request
                        // succeeds.
                        var timeoutEditor = new EditorWindow(null, editorAddress, null, new WebViewSettings
                        {
                            browserFolder = Path.Combine(Path.GetDirectoryName(resultPath), "timeout-profile"),
                            confirmHandler = source => false,
                            timeoutMs = 1000,
                            environmentFactory = () => ++timeoutCalls == 1
                                ? stalledEnvironment.Task
                                : WebViewEnvironmentCache.GetEnvironmentAsync(Path.Combine(Path.GetDirectoryName(resultPath), "timeout-profile"))
                        }, null);
                        openWindows.Add(timeoutEditor);
                        timeoutEditor.Show();
                        await WaitUntilAsync(() => timeoutEditor.Failure == ProcessStep.Step4);
                        Check(timeoutEditor.RetryEnabled, "timeout_retry_available");
                        await timeoutEditor.ReloadAsync();
                        await WaitUntilAsync(() => timeoutEditor.EditorReady);
                        // The stalled first request is completed only after recovery. The window
                        // must stay ready with no failure, so a late result cannot replace the
                        // working one.
                        stalledEnvironment.SetResult(await WebViewEnvironmentCache.GetEnvironmentAsync(Path.Combine(Path.GetDirectoryName(resultPath), "timeout-profile")));
                        await Task.Delay(60);
                        Check(timeoutEditor.EditorReady && !timeoutEditor.HasFailure, "old_initialization_cannot_replace_recovery");
                        Check(await timeoutEditor.ConfirmAndCloseAsync(), "timeout_recovery_close");
                        checks.Add("stalled initialization can retry without a late callback replacing recovery");

                        int clipboardReads = 0;
                        int contextEditorCount = 0;
                        EditorWindow contextEditor = null;
                        EditorWindow importContextEditor = null;
                        // A fresh primary instance and a tray context with overrides: textSource
                        // counts clipboard reads, and windowFactory records the normal editor
                        // (null text) and the import editor (non-null text) separately.
                        using (var primaryForUpdate = new SingleInstance("test-" + Guid.NewGuid()))
                        using (var update = new TrayContext(primaryForUpdate, false, true, new TrayOverrides
                        {
                            textSource = () =>
                            {
                                clipboardReads++;
                                return "EXPLICIT_CLIPBOARD_SAMPLE";
                            },
                            windowFactory = text =>
                            {
                                contextEditorCount++;
                                var editor = new EditorWindow(text, editorAddress, null, new WebViewSettings { browserFolder = Path.Combine(Path.GetDirectoryName(resultPath), "context-profile"), confirmHandler = source => false }, null);
                                openWindows.Add(editor);
                                if (text == null) contextEditor = editor;
                                else importContextEditor = editor;
                                return editor;
                            }
                        }))
                        {
                            bool launched = false;
                            await WaitUntilAsync(() => contextEditor != null && contextEditor.EditorReady);
                            Check(clipboardReads == 0, "normal_launch_clipboard_untouched");
                            // The editor is minimised, then a plain launch signal is sent. It must
                            // restore the same editor without creating another or reading the
                            // clipboard.
                            contextEditor.WindowState = FormWindowState.Minimized;
                            primaryForUpdate.SignalEvent(false);
                            await WaitUntilAsync(() => contextEditor.WindowState != FormWindowState.Minimized);
                            Check(contextEditorCount == 1 && clipboardReads == 0, "second_launch_reuses_editor");
                            checks.Add("normal and repeated launch do not read clipboard or duplicate editor");
                            // A send signal must read the clipboard exactly once and open a
                            // second, import-flagged editor.
                            primaryForUpdate.SignalEvent(true);
                            await WaitUntilAsync(() => importContextEditor != null && importContextEditor.EditorReady && !importContextEditor.HasPendingText);
                            Check(clipboardReads == 1 && contextEditorCount == 2 && importContextEditor.IsImportWindow, "explicit_send_only");
                            checks.Add("explicit send alone reads clipboard into an isolated window");
                            await contextEditor.Core.ExecuteScriptAsync("window.stageOneSaveResult='failed'");
                            launched = false;
                            // With saving forced to fail, closing for an update must return false,
                            // leave the editor open and never run the launch callback.
                            Check(!await update.CloseWindowsAsync(() => launched = true) && !launched && !contextEditor.IsDisposed, "update_cancelled_when_save_fails");
                            checks.Add("update waits for saving and cancellation prevents installer launch");
                            await contextEditor.Core.ExecuteScriptAsync("window.stageOneSaveResult='saved'");
                            // Once saving succeeds, the close must return true, run the callback
                            // and dispose both editors. The non-short-circuit & still evaluates
                            // launched after the awaited call.
                            Check(await update.CloseWindowsAsync(() => launched = true) & launched && contextEditor.IsDisposed && importContextEditor.IsDisposed, "update_launch_after_saved_close");
                            Check(clipboardReads == 1, "update_does_not_read_clipboard");
                            checks.Add("update launches only after all editor windows close safely without reading clipboard");
                        }
                        WriteResult(true, null);
                    }
                    catch (Exception error)
                    {
                        WriteResult(false, error.GetType().Name + ":" + error.Message);
                    }
                }
                finally
                {
                    foreach (var window in openWindows) window.Dispose();
                    Close();
                }
            }

            /// <summary>
            /// Creates the result folder if needed and writes the JSON as UTF-8 without a byte
            /// order mark. The exit code is then set to 0 on pass or 1 on failure, which
            /// RunProbeWindow returns.
            /// </summary>
            private void WriteResult(bool passed, string error)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(resultPath));
                File.WriteAllText(resultPath, new JavaScriptSerializer().Serialize(new { ok = passed, checks = checks, error = error, native = true }), new UTF8Encoding(false));
                Environment.ExitCode = passed ? 0 : 1;
            }
        }
    }
}

/*
 * Runs a hidden WinForms form that drives one or more WebView2-based EditorWindow instances
 * through a scripted sequence chosen by the kind argument, then writes a JSON result file and sets
 * the process exit code. Launch checks the kind against seven accepted values and starts the
 * message loop, which OnShown ends by closing the form. OnShown opens the editor, then runs
 * kind-specific steps through AwaitScriptReady, which polls a script until it reports success, and
 * RunScriptStep, which checks a script once and throws on a mismatch. Completed step labels
 * collect in _steps, and Write records them with the outcome whether the run succeeds or fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using App.Records;
using App.Text;
namespace App
{
    internal static class SnapshotLauncher
    {
        internal static int Launch(Uri page, string resultPath, string kind)
        {
            // An unknown kind returns 2 without opening any window, which keeps it apart from the
            // 0 and 1 that Write sets for a finished run.
            if (!(new List<string> { ResourceStrings.CachedString345(), ResourceStrings.CachedString60(), ResourceStrings.CachedText418(), ResourceStrings.CachedText419(), ResourceStrings.CachedText420(), ResourceStrings.CachedText421(), ResourceStrings.CachedText422() }).Contains(kind)) {
                return 2;
            }

            // Application.Run blocks until OnShown's finally block closes the form, so the exit
            // code read next is the one Write set during that run.
            Application.Run(new SnapshotForm(page, resultPath, kind));
            return Environment.ExitCode;
        }

        private sealed class SnapshotForm : Form
        {
            private readonly Uri _page;
            private readonly string _resultPath;
            private readonly string _kind;
            /// <summary>
            /// One serializer serves three jobs: reading page snapshots, quoting captions into
            /// scripts and writing the result file.
            /// </summary>
            private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();
            /// <summary>
            /// Labels are appended only after a step succeeds and are written even on failure, so
            /// the result file shows how far a run got.
            /// </summary>
            private readonly List<string> _steps = new List<string>();
            /// <summary>
            /// Every window opened is kept here so the finally block in OnShown can dispose all of
            /// them, including ones left open by a failed step.
            /// </summary>
            private readonly List<EditorWindow> _windows = new List<EditorWindow>();
            /// <summary>
            /// The first window opened; script helpers fall back to it when no window is passed.
            /// </summary>
            private EditorWindow _editor;
            /// <summary>
            /// Holds the last snapshot AwaitPageResult deserialized, matching or not, and is
            /// written to the result as Handshake.
            /// </summary>
            private object _captionHandshake;
            internal SnapshotForm(Uri page, string resultPath, string kind)
            {
                _page = page;
                _resultPath = resultPath;
                _kind = kind;
                // Zero opacity, a 1×1 size, no taskbar entry and ShowWithoutActivation keep the
                // form invisible and unfocused, while Application.Run still shows it so OnShown
                // fires.
                Opacity = 0;
                ShowInTaskbar = false;
                Width = 1;
                Height = 1;
            }

            protected override bool ShowWithoutActivation
            {
                get { return true; }
            }

            /// <summary>
            /// Passed to each window as its initializeHandler, so every WebView2 core opened here
            /// gets the same request filter and, for some kinds, the same DevTools setup.
            /// </summary>
            private async Task ConfigureResourceFilter(CoreWebView2 core)
            {
                core.AddWebResourceRequestedFilter(ResourceStrings.CachedText648(), CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
                core.WebResourceRequested += (sender, args) =>
                {
                    Uri target;
                    // A request is answered with an empty 403 response only when its URI parses as
                    // absolute, uses one of the two listed schemes, and differs from the page in
                    // scheme, host or port. For example, with the page on port 8080, a request to
                    // the same host on port 9090 is blocked. Requests that fail to parse or use
                    // other schemes pass through untouched.
                    if (Uri.TryCreate(args.Request.Uri, UriKind.Absolute, out target) && (target.Scheme == ResourceStrings.CachedString127() || target.Scheme == ResourceStrings.CachedString126()) && (target.Scheme != _page.Scheme || target.Host != _page.Host || target.Port != _page.Port)) {
                        args.Response = core.Environment.CreateWebResourceResponse(new MemoryStream(), 403, ResourceStrings.CachedText746(), ResourceStrings.CachedString34());
                    }
                };

                // Four of the seven kinds await two DevTools protocol calls here during
                // initialization, before OnShown runs any step.
                if (_kind == ResourceStrings.CachedString60() || _kind == ResourceStrings.CachedText419() || _kind == ResourceStrings.CachedText421() || _kind == ResourceStrings.CachedText422()) {
                    await core.CallDevToolsProtocolMethodAsync(ResourceStrings.GetString839(), ResourceStrings.CachedString339());
                    await core.CallDevToolsProtocolMethodAsync(ResourceStrings.GetString840(), ResourceStrings.GetString847());
                }
            }

            private EditorWindow OpenWindow(string text = null)
            {
                // The browser data folder sits beside the result file, with one folder name for
                // the CachedText422 kind and another for every other kind. confirmHandler always
                // returns false.
                var window = new EditorWindow(text, _page, null, new WebViewSettings
                {
                    browserFolder = Path.Combine(Path.GetDirectoryName(_resultPath), _kind == ResourceStrings.CachedText422() ? ResourceStrings.CachedText651() : ResourceStrings.CachedText650()),
                    confirmHandler = target => false,
                    initializeHandler = ConfigureResourceFilter
                }, null);
                // The window is registered before Show so it is disposed even if showing or a
                // later step throws.
                _windows.Add(window);
                window.Show();
                return window;
            }

            /// <summary>
            /// Runs the script once inside the same prefix and suffix that AwaitScriptReady uses
            /// and compares the raw result string. A mismatch throws with the label as the message,
            /// which then appears in the result's Error field; there is no retry.
            /// </summary>
            private async Task RunScriptStep(string script, string label, EditorWindow window = null)
            {
                EditorWindow target = window ?? _editor;
                string output = await target.Core.ExecuteScriptAsync(ResourceStrings.CachedText747() + script + ResourceStrings.GetString748());
                if (output != ResourceStrings.GetString749()) {
                    throw new InvalidOperationException(label);
                }
                _steps.Add(label);
            }

            /// <summary>
            /// Polls every 100 ms for up to 75 seconds. Each pass first fails fast if the editor
            /// reports a failure, then skips the script while Core is null. A snapshot is accepted
            /// only when two entries are boolean true and a third is a string matching the pattern;
            /// that string is returned as the caption. Script or deserialization errors are
            /// swallowed and retried. For example, if both flags are true but the label fails the
            /// pattern, polling continues until the TimeoutException.
            /// </summary>
            private async Task<string> AwaitPageResult()
            {
                DateTime deadline = DateTime.UtcNow.AddSeconds(75);
                while (true) {
                    if (_editor.HasFailure) {
                        throw new InvalidOperationException(ResourceStrings.GetString1034() + _editor.Failure);
                    }

                    try {
                        if (_editor.Core != null) {
                            string json = await _editor.Core.ExecuteScriptAsync(ResourceStrings.GetString1035());
                            Dictionary<string, object> snapshot = _serializer.Deserialize<Dictionary<string, object>>(json);
                            _captionHandshake = snapshot;
                            object matched;
                            object parsed;
                            object label;
                            if (snapshot != null && snapshot.TryGetValue(ResourceStrings.GetString1036(), out matched) && matched is bool && (bool) matched && snapshot.TryGetValue(ResourceStrings.GetString1037(), out parsed) && parsed is bool && (bool) parsed && snapshot.TryGetValue(ResourceStrings.GetString1038(), out label) && label is string && Regex.IsMatch((string) label, ResourceStrings.CachedString257())) {
                                return (string) label;
                            }
                        }
                    }
                    catch {
                    }

                    // The deadline is checked after each attempt, so at least one attempt always
                    // runs and the last one may start just past 75 seconds.
                    if (DateTime.UtcNow > deadline) {
                        throw new TimeoutException(ResourceStrings.GetString1039());
                    }
                    await Task.Delay(100);
                }
            }

            /// <summary>
            /// Uses the same polling scheme as AwaitPageResult but only waits for the wrapped
            /// script to return the expected string. It adds nothing to _steps, and a window
            /// failure throws with the label joined to the failure.
            /// </summary>
            private async Task AwaitScriptReady(string script, string label, EditorWindow window = null)
            {
                EditorWindow target = window ?? _editor;
                var deadline = DateTime.UtcNow.AddSeconds(75);
                while (true) {
                    if (target.HasFailure) {
                        throw new InvalidOperationException(label + ResourceStrings.GetString844() + target.Failure);
                    }

                    try {
                        if (target.Core != null && await target.Core.ExecuteScriptAsync(ResourceStrings.CachedText747() + script + ResourceStrings.GetString748()) == ResourceStrings.GetString749()) {
                            return;
                        }
                    }
                    catch {
                    }

                    if (DateTime.UtcNow > deadline) {
                        throw new TimeoutException(label);
                    }
                    await Task.Delay(100);
                }
            }

            private async Task InjectScriptStep(string caption)
            {
                // The caption is serialized to a JSON string literal before being spliced between
                // the two fragments, so quotes and backslashes in it stay escaped. The script's
                // result is not checked.
                await _editor.Core.ExecuteScriptAsync(ResourceStrings.GetString959() + _serializer.Serialize(caption) + ResourceStrings.GetString960());
            }

            /// <summary>
            /// Because this is async void, every exception is handled inside; the catch records any
            /// failure through Write so a result file is still produced.
            /// </summary>
            protected override async void OnShown(EventArgs args)
            {
                base.OnShown(args);
                string caption = null;
                string error = null;
                try {
                    // _editor is assigned first so the catch block can query it for page
                    // diagnostics.
                    _editor = OpenWindow();
                    // This kind expects the editor to fail. It waits up to 20 seconds for
                    // HasFailure, then requires EditorReady to be false and the failure to be
                    // ProcessStep.Step2, and the window must then confirm and close.
                    if (_kind == ResourceStrings.CachedText422()) {
                        DateTime galleryDeadline = DateTime.UtcNow.AddSeconds(20);
                        while (!_editor.HasFailure) {
                            if (DateTime.UtcNow > galleryDeadline) {
                                throw new TimeoutException(ResourceStrings.GetString961());
                            }
                            await Task.Delay(100);
                        }
                        if (_editor.EditorReady || _editor.Failure != ProcessStep.Step2) {
                            throw new InvalidOperationException(ResourceStrings.GetString962());
                        }
                        _steps.Add(ResourceStrings.GetString963());
                        if (!(await _editor.ConfirmAndCloseAsync())) {
                            throw new InvalidOperationException(ResourceStrings.GetString964());
                        }
                        _steps.Add(ResourceStrings.GetString965());
                    } else {
                        // For every other kind, wait for the readiness script, then run a script
                        // whose result is ignored before the kind-specific steps.
                        await AwaitScriptReady(ResourceStrings.GetString966(), ResourceStrings.GetString967());
                        await _editor.Core.ExecuteScriptAsync(ResourceStrings.GetString759());
                        if (_kind == ResourceStrings.CachedString345()) {
                            await AwaitScriptReady(ResourceStrings.GetString896(), ResourceStrings.GetString968());
                            await AwaitScriptReady(ResourceStrings.GetString782(), ResourceStrings.GetString969());
                            _steps.Add(ResourceStrings.GetString970());
                            await RunScriptStep(ResourceStrings.GetString971(), ResourceStrings.GetString972());
                            await RunScriptStep(ResourceStrings.GetString973(), ResourceStrings.GetString974());
                            await InjectScriptStep(ResourceStrings.GetString975());
                            await _editor.Core.ExecuteScriptAsync(ResourceStrings.GetString976());
                            // The PNG is written beside the result file; the using block closes
                            // the stream before the run continues.
                            using (var stream = File.Create(Path.Combine(Path.GetDirectoryName(_resultPath), ResourceStrings.GetString977()))) {
                                await _editor.Core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
                            }
                        } else if (_kind == ResourceStrings.CachedString60()) {
                            await AwaitScriptReady(ResourceStrings.GetString978(), ResourceStrings.GetString979());
                            await RunScriptStep(ResourceStrings.GetString800(), ResourceStrings.GetString980());
                            await RunScriptStep(ResourceStrings.GetString981(), ResourceStrings.GetString982());
                            await InjectScriptStep(ResourceStrings.GetString983());
                            await AwaitScriptReady(ResourceStrings.GetString984(), ResourceStrings.GetString985());
                            await _editor.Core.ExecuteScriptAsync(ResourceStrings.GetString986());
                            await AwaitScriptReady(ResourceStrings.GetString987(), ResourceStrings.GetString988());
                            await RunScriptStep(ResourceStrings.GetString989(), ResourceStrings.GetString990());
                            string pdfPath = Path.Combine(Path.GetDirectoryName(_resultPath), ResourceStrings.GetString991());
                            // The print must report success and produce at least 1000 bytes. The
                            // || short-circuits, so the file length is read only after a
                            // successful print.
                            if (!(await _editor.Core.PrintToPdfAsync(pdfPath, null)) || new FileInfo(pdfPath).Length < 1000) {
                                throw new InvalidOperationException(ResourceStrings.GetString992());
                            }
                            _steps.Add(ResourceStrings.GetString993());
                            // A second window opens with text, waits for its own readiness script,
                            // then is polled every 50 ms for up to 10 seconds until it has no
                            // pending text.
                            EditorWindow viewer = OpenWindow(ResourceStrings.GetString994());
                            await AwaitScriptReady(ResourceStrings.GetString995(), ResourceStrings.GetString996(), viewer);
                            Stopwatch renderStarted = Stopwatch.StartNew();
                            while (viewer.HasPendingText && renderStarted.ElapsedMilliseconds < 10000) {
                                await Task.Delay(50);
                            }
                            if (viewer.HasPendingText) {
                                throw new InvalidOperationException(ResourceStrings.GetString997());
                            }
                            // This check runs in the viewer and the next one in the editor, before
                            // the viewer must confirm and close.
                            await RunScriptStep(ResourceStrings.GetString998(), ResourceStrings.GetString999(), viewer);
                            await RunScriptStep(ResourceStrings.GetString1000(), ResourceStrings.GetString1001());
                            if (!(await viewer.ConfirmAndCloseAsync())) {
                                throw new InvalidOperationException(ResourceStrings.GetString1002());
                            }
                        } else if (_kind == ResourceStrings.CachedText418()) {
                            await _editor.Core.ExecuteScriptAsync(ResourceStrings.GetString1003());
                            await AwaitScriptReady(ResourceStrings.GetString1004(), ResourceStrings.GetString1005());
                            await RunScriptStep(ResourceStrings.GetString1006(), ResourceStrings.GetString1007());
                            await RunScriptStep(ResourceStrings.GetString1000(), ResourceStrings.GetString1008());
                            await RunScriptStep(ResourceStrings.GetString1009(), ResourceStrings.GetString1010());
                        } else if (_kind == ResourceStrings.CachedText419()) {
                            await AwaitScriptReady(ResourceStrings.GetString978(), ResourceStrings.GetString1011());
                            await RunScriptStep(ResourceStrings.GetString900(), ResourceStrings.GetString1012());
                            await RunScriptStep(ResourceStrings.GetString1000(), ResourceStrings.GetString1013());
                        } else if (_kind == ResourceStrings.CachedText421()) {
                            await AwaitScriptReady(ResourceStrings.GetString978(), ResourceStrings.GetString1014());
                            await RunScriptStep(ResourceStrings.GetString900(), ResourceStrings.GetString1015());
                            await _editor.Core.ExecuteScriptAsync(ResourceStrings.GetString1016());
                            await AwaitScriptReady(ResourceStrings.GetString1017(), ResourceStrings.GetString1018());
                            _steps.Add(ResourceStrings.GetString1019());
                            await _editor.Core.ExecuteScriptAsync(ResourceStrings.GetString1020());
                            await AwaitScriptReady(ResourceStrings.GetString1021(), ResourceStrings.GetString1022());
                            await RunScriptStep(ResourceStrings.GetString1000(), ResourceStrings.GetString1023());
                        } else {
                            await AwaitScriptReady(ResourceStrings.GetString1024(), ResourceStrings.GetString1025());
                            await _editor.Core.ExecuteScriptAsync(ResourceStrings.GetString1026());
                            await AwaitScriptReady(ResourceStrings.GetString1027(), ResourceStrings.GetString1028());
                            await RunScriptStep(ResourceStrings.GetString978(), ResourceStrings.GetString1029());
                            await RunScriptStep(ResourceStrings.GetString1000(), ResourceStrings.GetString1030());
                        }

                        // Every non-gallery branch ends here: the caption comes from the page
                        // snapshot, then the editor must confirm and close.
                        caption = await AwaitPageResult();
                        if (!(await _editor.ConfirmAndCloseAsync())) {
                            throw new InvalidOperationException(ResourceStrings.GetString1031());
                        }
                        _steps.Add(ResourceStrings.GetString1032());
                    }

                    // On success error is null; caption stays null for the gallery kind because it
                    // never calls AwaitPageResult.
                    Write(true, null, caption);
                }
                catch (Exception failure) {
                    // The error text starts as a default and is replaced by the diagnostics script
                    // result when a core exists. Exceptions from that query are ignored so Write
                    // still runs.
                    error = ResourceStrings.CachedString34();
                    try {
                        if (_editor != null && _editor.Core != null) {
                            error = await _editor.Core.ExecuteScriptAsync(ResourceStrings.GetString1033());
                        }
                    } catch {
                    }
                    // The message joins the exception type, its message and the page diagnostics
                    // with one separator. caption is null unless the failure came after
                    // AwaitPageResult.
                    Write(false, failure.GetType().Name + ResourceStrings.CachedText491() + failure.Message + ResourceStrings.CachedText491() + error, caption);
                }
                finally {
                    // Runs on both success and failure: every window is disposed, then Close ends
                    // the Application.Run loop in Launch.
                    foreach (EditorWindow element in _windows) {
                        element.Dispose();
                    }
                    Close();
                }
            }
            /// <summary>
            /// Creates the result folder if needed and overwrites the file with UTF-8 JSON without
            /// a BOM, holding outcome, kind, step labels, error, caption, the last snapshot and a
            /// constant Cancellable flag. The exit code is then set to 0 or 1, which Launch
            /// returns.
            /// </summary>
            private void Write(bool ok, string error, string caption)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_resultPath));
                File.WriteAllText(_resultPath, _serializer.Serialize(new
                {
                    Ok = ok,
                    Kind = _kind,
                    Steps = _steps,
                    Error = error,
                    Caption = caption,
                    Handshake = _captionHandshake,
                    Cancellable = true
                }), new UTF8Encoding(false));
                Environment.ExitCode = ok ? 0 : 1;
            }
        }
    }
}

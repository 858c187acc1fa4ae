/*
 * Runs a scripted end-to-end check of the document editor and writes a JSON pass/fail report.
 * RunHost picks a path by mode: one mode goes to ConsoleRunner, two run a hidden WebView2 form,
 * and anything else returns 2. The form first runs RunSelfTest against SetupPackage's accept and
 * reject rules, then opens renderer windows and polls each one with WaitForScript before RunTest
 * evaluates a check. Each passed check name goes into a shared list, which WriteReport serializes
 * next to an exit code. Request paths seen by the request filter, and the last message from the
 * window logger, are also shared and are checked near the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using App.Text;

namespace App.Records
{
    /// <summary>
    /// Static entry points for the self-test, mode dispatch and report writing; the hidden form
    /// that drives the WebView scenario is nested inside.
    /// </summary>
    internal static class ConverterHost
    {
        /// <summary>
        /// A complete literal JSON document with a schema version, title, locale, paper settings
        /// and a block list holding one heading and one bold paragraph run.
        /// </summary>
        internal const string SampleDocumentJson = "{\"schemaVersion\":\"ptp.document/1\",\"title\":\"Windows PTDF\",\"locale\":\"sk\",\"paper\":{\"size\":\"A4\",\"orientation\":\"portrait\"},\"blocks\":[{\"type\":\"heading\",\"level\":1,\"text\":\"WINDOWS_FILE_OPEN Prvý 🖨\uFE0F\"},{\"type\":\"paragraph\",\"runs\":[{\"text\":\"Formatting survives\",\"bold\":true}]}]}";

        /// <summary>
        /// Checks SetupPackage.FromFile against fixed cases and throws InvalidOperationException on
        /// the first expectation that fails: a valid file must load with the expected text, and
        /// each listed path, bad byte payload and oversized file must throw.
        /// </summary>
        internal static void RunSelfTest()
        {
            // The GUID suffix gives each run its own temp folder, so runs never share the source
            // file.
            var root = Path.Combine(Path.GetTempPath(), ResourceStrings.CachedString327() + Guid.NewGuid().ToString());
            Directory.CreateDirectory(root);
            var source = Path.Combine(root, ResourceStrings.CachedString328());
            // UTF8Encoding(false) writes no byte-order mark, so the loader reads exactly the text
            // given.
            File.WriteAllText(source, ResourceStrings.CachedString329(), new UTF8Encoding(false));

            if (!SetupPackage.FromFile(source).Source.Contains(ResourceStrings.CachedString330())) throw new InvalidOperationException(ResourceStrings.CachedString331());

            // Any exception from FromFile counts as a rejection; the type and message are not
            // checked here.
            var rejectedPaths = new[] { ResourceStrings.CachedString332(), ResourceStrings.CachedString333(), ResourceStrings.CachedString334(), ResourceStrings.CachedString335(), source + ResourceStrings.CachedString336(), ResourceStrings.CachedString337() };
            foreach (var path in rejectedPaths)
            {
                var rejected = false;
                try { SetupPackage.FromFile(path); }
                catch { rejected = true; }
                if (!rejected) throw new InvalidOperationException(ResourceStrings.CachedString338());
            }
            // Raw bytes and encoded text payloads, each written in turn over the same source file.
            var badFiles = new[]
            {
                new byte[] { 0xFF, 0xFE, 0xFF },
                Encoding.UTF8.GetBytes(ResourceStrings.CachedString339()),
                Encoding.UTF8.GetBytes(ResourceStrings.CachedString340()),
                Encoding.UTF8.GetBytes(ResourceStrings.CachedString341())
            };
            foreach (var bytes in badFiles)
            {
                // WriteAllBytes replaces the whole file, so each payload is tested alone.
                File.WriteAllBytes(source, bytes);
                var rejected = false;
                try { SetupPackage.FromFile(source); }
                catch { rejected = true; }
                if (!rejected) throw new InvalidOperationException(ResourceStrings.CachedString342());
            }
            // The file is created exactly one byte over SetupPackage.MaxPackageBytes, the smallest
            // size that must be refused.
            using (var stream = File.Create(source)) stream.SetLength(SetupPackage.MaxPackageBytes + 1);
            try
            {
                SetupPackage.FromFile(source);
                // Reached only if the oversized file loads; this exception is not an
                // ArgumentException, so the filter below lets it through.
                throw new InvalidOperationException(ResourceStrings.CachedString343());
            }
            catch (ArgumentException exception) when (exception.Message == ResourceStrings.CachedString239()) { }
            // Cleanup runs only when every case passes; a throw above leaves the temp folder in
            // place.
            File.Delete(source);
            Directory.Delete(root);
        }

        /// <summary>
        /// Returns ConsoleRunner's code for the console mode and 2 for an unknown mode. For the two
        /// form modes it returns Environment.ExitCode, which WriteResult sets before the form
        /// closes.
        /// </summary>
        internal static int RunHost(Uri startup, string outputPath, string mode)
        {
            if (mode == ResourceStrings.CachedString344()) return ConsoleRunner.Run(startup, outputPath);
            if (mode != ResourceStrings.CachedString345() && mode != ResourceStrings.CachedString60()) return 2;
            // Application.Run blocks until the form closes itself in OnShown's finally block.
            Application.Run(new WebViewForm(startup, outputPath, mode));
            return Environment.ExitCode;
        }

        /// <summary>
        /// Writes a stage run's report and returns its exit code (0 passed, 1 failed).
        /// </summary>
        internal static int WriteReport(string outputPath, string mode, bool passed, List<string> checks, string error)
        {
            // Makes sure the report folder exists so the write below cannot fail on a missing
            // directory.
            Directory.CreateDirectory(Path.GetDirectoryName(outputPath));
            // The report holds passed, mode, the checks in the order they passed, and the error
            // text, followed by three fixed flags (true, false, false); it is written without a
            // BOM.
            File.WriteAllText(outputPath, new JavaScriptSerializer().Serialize(new ScenarioResult<bool, string, List<string>, string, bool, bool, bool>(passed, mode, checks, error, true, false, false)), new UTF8Encoding(false));
            return passed ? 0 : 1;
        }

        /// <summary>
        /// An invisible 1×1 form that never takes focus and exists only to host the async scenario
        /// in OnShown.
        /// </summary>
        private sealed class WebViewForm : Form
        {
            /// <summary>
            /// 6,291,456 = 6 × 1024 × 1024 characters; this is the length of the generated image
            /// data and is also appended to the script that checks it.
            /// </summary>
            private const int LargeImageLength = 6291456;

            private readonly Uri startup;
            private readonly string outputPath;
            private readonly string mode;
            /// <summary>
            /// Holds the last message the window logger passed to Log; it stays null until the
            /// logger fires, which the file-input check relies on.
            /// </summary>
            private string loggedPath;
            private readonly JavaScriptSerializer serializer = new JavaScriptSerializer();
            private readonly List<EditorWindow> windows = new List<EditorWindow>();
            private readonly List<string> checks = new List<string>();
            /// <summary>
            /// PathAndQuery of every absolute request URI the filter sees, scanned at the end for
            /// forbidden substrings.
            /// </summary>
            private readonly List<string> rendererRequests = new List<string>();

            public WebViewForm(Uri startup, string outputPath, string mode)
            {
                this.startup = startup;
                this.outputPath = outputPath;
                this.mode = mode;
                // Opacity 0, no taskbar entry and 1×1 size keep the host window from appearing
                // while it runs.
                Opacity = 0;
                ShowInTaskbar = false;
                Width = 1;
                Height = 1;
            }

            protected override bool ShowWithoutActivation { get { return true; } }

            /// <summary>
            /// Passed as each window's initialize handler. It turns off default script dialogs and
            /// auto-accepts alerts. It installs a request filter that records every request and
            /// blocks cross-endpoint requests on two schemes. In one mode it also sends two
            /// DevTools protocol calls.
            /// </summary>
            private async Task ConfigureRenderer(CoreWebView2 core)
            {
                core.Settings.AreDefaultScriptDialogsEnabled = false;
                core.ScriptDialogOpening += delegate(object sender, CoreWebView2ScriptDialogOpeningEventArgs evt)
                {
                    if (evt.Kind == CoreWebView2ScriptDialogKind.Alert) evt.Accept();
                };
                core.AddWebResourceRequestedFilter(ResourceStrings.CachedText648(), CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
                core.WebResourceRequested += delegate(object sender, CoreWebView2WebResourceRequestedEventArgs request) {
                    Uri raw;
                    // Requests whose URI does not parse as absolute are neither recorded nor
                    // blocked.
                    if (!Uri.TryCreate(request.Request.Uri, UriKind.Absolute, out raw)) return;
                    rendererRequests.Add(raw.PathAndQuery);
                    // Schemes other than the two listed are recorded but never blocked.
                    if (raw.Scheme != ResourceStrings.CachedString127() && raw.Scheme != ResourceStrings.CachedString126()) return;
                    // Host, port and scheme must all match startup; for example, a request to the
                    // same host on a different port gets an empty 403 response.
                    var sameEndpoint = raw.Host == startup.Host && raw.Port == startup.Port && raw.Scheme == startup.Scheme;
                    if (!sameEndpoint) request.Response = core.Environment.CreateWebResourceResponse(new MemoryStream(), 403, ResourceStrings.CachedText746(), ResourceStrings.CachedString34());
                };
                if (mode == ResourceStrings.CachedString60())
                {
                    await core.CallDevToolsProtocolMethodAsync(ResourceStrings.GetString839(), ResourceStrings.CachedString339());
                    await core.CallDevToolsProtocolMethodAsync(ResourceStrings.GetString840(), ResourceStrings.GetString847());
                }
            }

            /// <summary>
            /// Every window shares one browser-data folder beside the report. Its confirm handler
            /// always answers false, and its log messages go to Log.
            /// </summary>
            private EditorWindow OpenRendererWindow(SetupPackage package = null)
            {
                var window = new EditorWindow(null, startup, null, new WebViewSettings
                {
                    browserFolder = Path.Combine(Path.GetDirectoryName(outputPath), ResourceStrings.CachedText647()),
                    confirmHandler = delegate(string text) { return false; },
                    initializeHandler = ConfigureRenderer,
                    logger = Log
                }, package);
                // The window is added to the list before Show, so the finally block in OnShown
                // disposes it even if Show throws.
                windows.Add(window);
                window.Show();
                return window;
            }

            /// <summary>
            /// Polls the wrapped script every 100 ms for up to 90 s until it returns the expected
            /// value. A reported window failure throws at once, while script errors and a null Core
            /// count as not ready yet.
            /// </summary>
            private async Task WaitForScript(EditorWindow window, string script)
            {
                var deadline = DateTime.UtcNow.AddSeconds(90);
                while (true)
                {
                    if (window.HasFailure) throw new InvalidOperationException(ResourceStrings.GetString907() + window.Failure.ToString());
                    try
                    {
                        var ready = window.Core != null
                            && await window.Core.ExecuteScriptAsync(ResourceStrings.CachedText747() + script + ResourceStrings.GetString748()) == ResourceStrings.GetString749();
                        if (ready) return;
                    }
                    catch { }
                    // The deadline is checked after each attempt, so a script is always tried at
                    // least once; the timeout message is the script itself.
                    if (DateTime.UtcNow > deadline) throw new TimeoutException(script);
                    await Task.Delay(100);
                }
            }

            /// <summary>
            /// Unlike WaitForScript, this evaluates only once with no retry, and it needs Core to
            /// be non-null. The check name becomes the exception message, so a failing check's name
            /// ends up in the report's error.
            /// </summary>
            private async Task RunTest(EditorWindow window, string body, string check)
            {
                if (await window.Core.ExecuteScriptAsync(ResourceStrings.CachedText747() + body + ResourceStrings.GetString748()) != ResourceStrings.GetString749())
                    throw new InvalidOperationException(check);
                checks.Add(check);
            }

            private void WriteResult(bool passed, string error)
            {
                // RunHost returns this exit code once Application.Run ends.
                Environment.ExitCode = WriteReport(outputPath, mode, passed, checks, error);
            }

            /// <summary>
            /// Each call overwrites the previous value, so only the latest message is kept.
            /// </summary>
            private void Log(string message) { loggedPath = message; }

            /// <summary>
            /// async void, so every exception is caught here. The finally block always disposes the
            /// windows and closes the form, which ends Application.Run.
            /// </summary>
            protected override async void OnShown(EventArgs args)
            {
                base.OnShown(args);
                try
                {
                    // A failing self-test aborts the run before any window opens.
                    RunSelfTest();
                    checks.Add(ResourceStrings.GetString848());
                    var sourcePath = Path.Combine(Path.GetDirectoryName(outputPath), ResourceStrings.CachedString328());
                    Directory.CreateDirectory(Path.GetDirectoryName(outputPath));
                    // Writes the same text the self-test used, so a later check can confirm the
                    // file is unchanged.
                    File.WriteAllText(sourcePath, ResourceStrings.CachedString329(), new UTF8Encoding(false));
                    var mainWindow = OpenRendererWindow(null);
                    await WaitForScript(mainWindow, ResourceStrings.GetString757());
                    if (mode == ResourceStrings.CachedString345())
                    {
                        await WaitForScript(mainWindow, ResourceStrings.GetString782());
                        await mainWindow.Core.ExecuteScriptAsync(ResourceStrings.GetString849());
                    }

                    // The document window is built from a package loaded from the file just
                    // written.
                    var documentWindow = OpenRendererWindow(SetupPackage.FromFile(sourcePath));
                    await WaitForScript(documentWindow, ResourceStrings.GetString850());
                    // Waits up to 10 s, polling every 50 ms, for the window's pending text to
                    // clear.
                    var pendingDeadline = DateTime.UtcNow.AddSeconds(10);
                    while (documentWindow.HasPendingText && DateTime.UtcNow < pendingDeadline) await Task.Delay(50);
                    if (documentWindow.HasPendingText) throw new InvalidOperationException(ResourceStrings.GetString851());
                    checks.Add(ResourceStrings.GetString852());
                    await RunTest(documentWindow, ResourceStrings.GetString853(), ResourceStrings.GetString854());
                    await RunTest(documentWindow, ResourceStrings.GetString855(), ResourceStrings.GetString856());
                    await RunTest(mainWindow, ResourceStrings.GetString857(), ResourceStrings.GetString858());
                    // The source file must still hold exactly its original text after the document
                    // checks.
                    if (File.ReadAllText(sourcePath) != ResourceStrings.CachedString329()) throw new InvalidOperationException(ResourceStrings.GetString859());
                    checks.Add(ResourceStrings.GetString860());

                    var largePath = Path.Combine(Path.GetDirectoryName(outputPath), ResourceStrings.GetString861());
                    var imageId = ResourceStrings.GetString862();
                    // MaxJsonLength is raised to SetupPackage.MaxJsonBytes; the default limit of
                    // 2,097,152 characters would make serializing the 6 MiB image data throw.
                    var largeSerializer = new JavaScriptSerializer { MaxJsonLength = SetupPackage.MaxJsonBytes };
                    var largeDocument = new PageDocument<string, string, string, ScriptPage<int, string, string>, ImageComparison<string, string, string, string, string, string>[]>(
                        ResourceStrings.CachedString243(),
                        ResourceStrings.GetString863(),
                        imageId,
                        new ScriptPage<int, string, string>(1, ResourceStrings.GetString864(), ResourceStrings.GetString865()),
                        new[]
                        {
                            new ImageComparison<string, string, string, string, string, string>(ResourceStrings.GetString866(), ResourceStrings.GetString867(), ResourceStrings.GetString868(), ResourceStrings.GetString869(), new string('A', LargeImageLength), imageId)
                        });
                    File.WriteAllText(largePath, largeSerializer.Serialize(largeDocument), new UTF8Encoding(false));
                    var largeWindow = OpenRendererWindow(SetupPackage.FromFile(largePath));
                    await WaitForScript(largeWindow, ResourceStrings.GetString870());
                    await largeWindow.Core.ExecuteScriptAsync(ResourceStrings.GetString871());
                    await WaitForScript(largeWindow, ResourceStrings.GetString872());
                    // Same 10 s pending-text wait as for the document window, run after the script
                    // above has been applied.
                    var largeDeadline = DateTime.UtcNow.AddSeconds(10);
                    while (largeWindow.HasPendingText && DateTime.UtcNow < largeDeadline) await Task.Delay(50);
                    if (largeWindow.HasPendingText) throw new InvalidOperationException(ResourceStrings.GetString873());
                    await largeWindow.Core.ExecuteScriptAsync(ResourceStrings.GetString874());
                    await WaitForScript(largeWindow, ResourceStrings.GetString875() + LargeImageLength.ToString());
                    checks.Add(ResourceStrings.GetString876());

                    if (mode == ResourceStrings.CachedString345())
                    {
                        // First phase: after this script, a fixed 200 ms pause must pass with no
                        // logged path. Second phase: the first DevTools response yields a node
                        // value, the second turns it into another value, and the third sets
                        // sourcePath as that node's file. Then Log must receive sourcePath within
                        // 10 s.
                        await documentWindow.Core.ExecuteScriptAsync(ResourceStrings.GetString877() + serializer.Serialize(documentWindow.TestToken) + ResourceStrings.GetString878() + serializer.Serialize(sourcePath) + ResourceStrings.GetString879());
                        await Task.Delay(200);
                        if (loggedPath != null) throw new InvalidOperationException(ResourceStrings.GetString880());
                        checks.Add(ResourceStrings.GetString881());
                        await documentWindow.Core.ExecuteScriptAsync(ResourceStrings.GetString882());
                        var evaluated = serializer.Deserialize<Dictionary<string, object>>(await documentWindow.Core.CallDevToolsProtocolMethodAsync(ResourceStrings.GetString883(), ResourceStrings.GetString884()));
                        var evaluatedResult = (Dictionary<string, object>)evaluated[ResourceStrings.GetString885()];
                        var selected = serializer.Deserialize<Dictionary<string, object>>(await documentWindow.Core.CallDevToolsProtocolMethodAsync(ResourceStrings.GetString886(), serializer.Serialize(new NodeSelection<object, string>(evaluatedResult[ResourceStrings.GetString887()], ResourceStrings.GetString888()))));
                        await documentWindow.Core.CallDevToolsProtocolMethodAsync(ResourceStrings.GetString889(), serializer.Serialize(new NodeFiles<object, string[]>(selected[ResourceStrings.GetString887()], new[] { sourcePath })));
                        await documentWindow.Core.ExecuteScriptAsync(ResourceStrings.GetString890() + serializer.Serialize(documentWindow.TestToken) + ResourceStrings.GetString891());
                        var logDeadline = DateTime.UtcNow.AddSeconds(10);
                        while (loggedPath == null && DateTime.UtcNow < logDeadline) await Task.Delay(50);
                        if (loggedPath != sourcePath) throw new InvalidOperationException(ResourceStrings.GetString892());
                        checks.Add(ResourceStrings.GetString893());
                    }

                    // The destination URI is captured before the reload and must match exactly
                    // afterwards.
                    var destination = documentWindow.Destination.AbsoluteUri;
                    await documentWindow.ReloadAsync();
                    await WaitForScript(documentWindow, ResourceStrings.GetString850());
                    if (documentWindow.Destination.AbsoluteUri != destination) throw new InvalidOperationException(ResourceStrings.GetString894());
                    checks.Add(ResourceStrings.GetString895());

                    if (mode == ResourceStrings.CachedString345())
                    {
                        // In this mode the main window's final check is driven by script; in the
                        // other mode a single RunTest on the document window replaces it.
                        await WaitForScript(mainWindow, ResourceStrings.GetString896());
                        await mainWindow.Core.ExecuteScriptAsync(ResourceStrings.GetString897());
                        await WaitForScript(mainWindow, ResourceStrings.GetString898());
                        checks.Add(ResourceStrings.GetString899());
                    }
                    else await RunTest(documentWindow, ResourceStrings.GetString900(), ResourceStrings.GetString901());

                    foreach (var requestPath in rendererRequests)
                    {
                        // Any recorded request path containing any of these three strings fails
                        // the run.
                        if (requestPath.Contains(ResourceStrings.CachedString330()) || requestPath.Contains(ResourceStrings.GetString902()) || requestPath.Contains(ResourceStrings.GetString903()))
                            throw new InvalidOperationException(ResourceStrings.GetString904());
                    }
                    checks.Add(ResourceStrings.GetString905());

                    foreach (var item in windows)
                    {
                        // Every window must confirm its own close; the first refusal throws and
                        // the report records a failure.
                        if (!await item.ConfirmAndCloseAsync()) throw new InvalidOperationException(ResourceStrings.GetString906());
                    }
                    WriteResult(true, null);
                }
                catch (Exception exception)
                {
                    // The error text is the exception type name, a separator, and then the
                    // message.
                    WriteResult(false, exception.GetType().Name + ResourceStrings.CachedText491() + exception.Message);
                }
                finally
                {
                    // Every window is disposed here, including ones already closed by
                    // ConfirmAndCloseAsync.
                    foreach (var item in windows) item.Dispose();
                    Close();
                }
            }
        }
    }
}

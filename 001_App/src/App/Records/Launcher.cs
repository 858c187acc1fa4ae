/*
 * Runs a hidden WinForms form that hosts an EditorWindow on the given page, drives it through one
 * of three scripted sequences picked by mode, and writes a JSON result file whose outcome also
 * sets the process exit code. Run checks the mode and blocks in Application.Run until the form
 * closes, and all the work happens in HeadlessForm.OnShown. Scripts run through the WebView2 core
 * and are polled with WaitForConditionAsync. Labels of passed checks gather in steps, and handlers
 * installed at WebView initialization record matching responses in responses. WriteResult
 * serializes both lists from either the success path or the catch block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using App.Text;
using Microsoft.Web.WebView2.Core;

namespace App.Records
{

internal static class Launcher
{
    /// <summary>
    /// Returns 2 for a mode matching none of the three resource strings, without creating a form.
    /// Otherwise it returns the exit code that WriteResult set: 0 for success or 1 for failure.
    /// </summary>
    internal static int Run(Uri pageUri, string resultPath, string mode)
    {
        if (mode != ResourceStrings.CachedString59() && mode != ResourceStrings.CachedString60() && mode != ResourceStrings.CachedString61())
        {
            return 2;
        }

        System.Windows.Forms.Application.Run(new HeadlessForm(pageUri, resultPath, mode));
        return Environment.ExitCode;
    }

    /// <summary>
    /// A form used only as a message-loop host. Its OnShown sequence creates the editor and ends by
    /// closing the form, which lets Run continue.
    /// </summary>
    private sealed class HeadlessForm : Form
    {
        private readonly Uri pageUri;
        private readonly string resultPath;
        private readonly string mode;
        /// <summary>
        /// Null until OnShown creates it, which is why the catch and finally blocks use
        /// null-conditional access.
        /// </summary>
        private EditorWindow editorWindow;
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer();
        /// <summary>
        /// Labels appended in order as checks pass, so on failure the file shows how far the run
        /// got.
        /// </summary>
        private readonly List<string> steps = new List<string>();
        /// <summary>
        /// Entries formatted as request path, separator and status code. The exact-string Contains
        /// checks in OnShown depend on this format.
        /// </summary>
        private readonly List<string> responses = new List<string>();

        internal HeadlessForm(Uri pageUri, string resultPath, string mode)
        {
            this.pageUri = pageUri;
            this.resultPath = resultPath;
            this.mode = mode;
            // Zero opacity, no taskbar entry and a 1x1 size keep the form invisible.
            // ShowWithoutActivation keeps it from taking focus.
            Opacity = 0d;
            ShowInTaskbar = false;
            Width = 1;
            Height = 1;
        }

        protected override bool ShowWithoutActivation
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Passed to EditorWindow as initializeHandler, so it receives that window's CoreWebView2.
        /// The handlers it adds close over this form's pageUri and responses fields.
        /// </summary>
        private async Task RegisterResourceHandlersAsync(CoreWebView2 webView)
        {
            webView.WebResourceResponseReceived += delegate (object sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
            {
                Uri requestUri;
                // Only absolute URIs whose path starts with the resource prefix are recorded.
                // Other responses never reach the list.
                if (Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out requestUri) && requestUri.AbsolutePath.StartsWith(ResourceStrings.CachedText745()))
                {
                    responses.Add(requestUri.AbsolutePath + ResourceStrings.CachedText491() + e.Response.StatusCode.ToString());
                }
            };

            // WebResourceRequested fires only for URIs matching a registered filter, so without
            // this call the blocking handler below would never run.
            webView.AddWebResourceRequestedFilter(ResourceStrings.CachedText648(), CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
            webView.WebResourceRequested += delegate (object sender, CoreWebView2WebResourceRequestedEventArgs e)
            {
                Uri requestUri;
                if (Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out requestUri))
                {
                    // Requests in either of two schemes go to a host, port or scheme other than
                    // pageUri's get an empty 403 response instead of reaching the network. For
                    // example, with a page on port 8080, the same host on port 8081 is refused.
                    // Other schemes and unparsable URIs pass through untouched.
                    if (requestUri.Scheme == ResourceStrings.CachedString127() || requestUri.Scheme == ResourceStrings.CachedString126())
                    {
                        if (requestUri.Scheme != pageUri.Scheme || requestUri.Host != pageUri.Host || requestUri.Port != pageUri.Port)
                        {
                            e.Response = webView.Environment.CreateWebResourceResponse(new MemoryStream(), (int)HttpStatusCode.Forbidden, ResourceStrings.CachedText746(), ResourceStrings.CachedString34());
                        }
                    }
                }
            };

            // In the second mode the cache is turned off here, during initialization, before the
            // page itself is used.
            if (mode == ResourceStrings.CachedString60())
            {
                await SetCacheDisabledAsync(webView, true);
            }
        }

        /// <summary>
        /// Makes two DevTools protocol calls in order. The second call's parameter text is built by
        /// concatenation, choosing between two fragments by disabled.
        /// </summary>
        private static async Task SetCacheDisabledAsync(CoreWebView2 webView, bool disabled)
        {
            await webView.CallDevToolsProtocolMethodAsync(ResourceStrings.GetString839(), ResourceStrings.CachedString339());
            await webView.CallDevToolsProtocolMethodAsync(ResourceStrings.GetString840(), ResourceStrings.GetString841() + (disabled ? ResourceStrings.GetString749() : ResourceStrings.GetString842()) + ResourceStrings.GetString843());
        }

        /// <summary>
        /// Polls every 100 ms until the wrapped script evaluates to the expected result string. A
        /// recorded editor failure aborts at once with its text. Script exceptions are swallowed
        /// and retried. The deadline is checked after each attempt, so timeoutSeconds 0 still makes
        /// one attempt before TimeoutException.
        /// </summary>
        private async Task WaitForConditionAsync(string script, string errorMessage, int timeoutSeconds = 75)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);

            while (true)
            {
                if (editorWindow.HasFailure)
                {
                    throw new InvalidOperationException(errorMessage + ResourceStrings.GetString844() + editorWindow.Failure.ToString());
                }

                try
                {
                    // Core can still be null just after the window is shown, so the check skips
                    // the attempt instead of throwing.
                    if (editorWindow.Core != null && await editorWindow.Core.ExecuteScriptAsync(ResourceStrings.CachedText747() + script + ResourceStrings.GetString748()) == ResourceStrings.GetString749())
                    {
                        break;
                    }
                }
                catch
                {
                }

                if (DateTime.UtcNow > deadline)
                {
                    throw new TimeoutException(errorMessage);
                }

                await Task.Delay(100);
            }
        }
        
        /// <summary>
        /// Runs the script once, wrapped like WaitForConditionAsync, with no retry. The label is
        /// both the failure message and the logged step, so steps holds only checks that passed.
        /// </summary>
        private async Task RunCheckedScriptAsync(string script, string label)
        {
            if (await editorWindow.Core.ExecuteScriptAsync(ResourceStrings.CachedText747() + script + ResourceStrings.GetString748()) != ResourceStrings.GetString749())
            {
                throw new InvalidOperationException(label);
            }

            steps.Add(label);
        }

        /// <summary>
        /// The script is serialized to a JSON string literal before it is embedded, so quotes or
        /// line breaks in it cannot break the surrounding wrapper. The result is ignored.
        /// </summary>
        private async Task RunScriptAsync(string script)
        {
            await editorWindow.Core.ExecuteScriptAsync(ResourceStrings.GetString750() + serializer.Serialize(script) + ResourceStrings.GetString751());
        }

        /// <summary>
        /// Uses the same embedding with another wrapper. It then pauses 300 ms before polling the
        /// resource condition, so the condition is not checked the instant the step starts.
        /// </summary>
        private async Task RunPageStepAsync(string script)
        {
            await editorWindow.Core.ExecuteScriptAsync(ResourceStrings.GetString752() + serializer.Serialize(script) + ResourceStrings.GetString753());
            await Task.Delay(300);
            await WaitForConditionAsync(ResourceStrings.GetString754(), ResourceStrings.GetString755());
        }

        /// <summary>
        /// An async void override. Every exception is handled inside, and finally always disposes
        /// the editor and closes the form, which ends Application.Run in Run.
        /// </summary>
        protected override async void OnShown(EventArgs args)
        {
            base.OnShown(args);
            // Declared outside the try so the failure path can still report data read before a
            // later step failed.
            string result = null;

            try
            {
                // Browser data lives in a folder beside the result file. Every confirmation prompt
                // is answered false.
                editorWindow = new EditorWindow(null, pageUri, null, new WebViewSettings
                {
                    browserFolder = Path.Combine(Path.GetDirectoryName(resultPath), ResourceStrings.GetString756()),
                    confirmHandler = delegate (string text)
                    {
                        return false;
                    },
                    initializeHandler = RegisterResourceHandlersAsync
                }, null);

                editorWindow.Show();

                // These waits and the script between them run in all three modes before the
                // mode-specific branches.
                await WaitForConditionAsync(ResourceStrings.GetString757(), ResourceStrings.GetString758());

                await editorWindow.Core.ExecuteScriptAsync(ResourceStrings.GetString759());

                await WaitForConditionAsync(ResourceStrings.GetString760(), ResourceStrings.GetString761());

                if (mode == ResourceStrings.CachedString59())
                {
                    await WaitForConditionAsync(ResourceStrings.GetString762(), ResourceStrings.GetString763());

                    await RunCheckedScriptAsync(ResourceStrings.GetString764(), ResourceStrings.GetString765());
                    await RunPageStepAsync(ResourceStrings.GetString766());
                    await RunCheckedScriptAsync(ResourceStrings.GetString767(), ResourceStrings.GetString768());
                    
                    // Exact match against entries recorded by the response handler.
                    if (!responses.Contains(ResourceStrings.GetString769()))
                    {
                        throw new InvalidOperationException(ResourceStrings.GetString770());
                    }

                    await editorWindow.Core.ExecuteScriptAsync(ResourceStrings.GetString771());
                    
                    await WaitForConditionAsync(ResourceStrings.GetString772(), ResourceStrings.GetString773());

                    await RunPageStepAsync(ResourceStrings.GetString774());
                    // Waits with a shorter 20-second limit instead of the default 75.
                    await WaitForConditionAsync(ResourceStrings.GetString775(), ResourceStrings.GetString776(), 20);
                    
                    steps.Add(ResourceStrings.GetString777());

                    if (!responses.Contains(ResourceStrings.GetString778()) || !responses.Contains(ResourceStrings.GetString779()))
                    {
                        throw new InvalidOperationException(ResourceStrings.GetString780());
                    }

                    steps.Add(ResourceStrings.GetString781());

                    await RunCheckedScriptAsync(ResourceStrings.GetString782(), ResourceStrings.GetString783());

                    await editorWindow.Core.ExecuteScriptAsync(ResourceStrings.GetString784());

                    await WaitForConditionAsync(ResourceStrings.GetString785(), ResourceStrings.GetString786());

                    await RunCheckedScriptAsync(ResourceStrings.GetString787(), ResourceStrings.GetString788());

                    await RunCheckedScriptAsync(ResourceStrings.GetString789(), ResourceStrings.GetString790());

                    // Created before the screenshot because the result folder may not exist yet.
                    // WriteResult creates it again, which is harmless.
                    Directory.CreateDirectory(Path.GetDirectoryName(resultPath));

                    // The PNG has a fixed name beside the result file, so each run overwrites the
                    // previous one.
                    using (FileStream screenshot = File.Create(Path.Combine(Path.GetDirectoryName(resultPath), ResourceStrings.GetString791())))
                    {
                        await editorWindow.Core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, screenshot);
                    }

                    await RunScriptAsync(ResourceStrings.GetString792());

                    await WaitForConditionAsync(ResourceStrings.GetString793(), ResourceStrings.GetString794());

                    // This wait has the longest limit, 120 seconds.
                    await WaitForConditionAsync(ResourceStrings.GetString795(), ResourceStrings.GetString796(), 120);

                    steps.Add(ResourceStrings.GetString797());
                }
                else if (mode == ResourceStrings.CachedString60())
                {
                    await WaitForConditionAsync(ResourceStrings.GetString798(), ResourceStrings.GetString799());

                    await RunCheckedScriptAsync(ResourceStrings.GetString800(), ResourceStrings.GetString801());

                    await RunCheckedScriptAsync(ResourceStrings.GetString802(), ResourceStrings.GetString803());

                    await RunScriptAsync(ResourceStrings.GetString804());

                    await editorWindow.Core.ExecuteScriptAsync(ResourceStrings.GetString805());
                    
                    await RunCheckedScriptAsync(ResourceStrings.GetString806(), ResourceStrings.GetString807());

                    await RunCheckedScriptAsync(ResourceStrings.GetString808(), ResourceStrings.GetString809());

                    await editorWindow.Core.ExecuteScriptAsync(ResourceStrings.GetString810());
                    
                    await RunCheckedScriptAsync(ResourceStrings.GetString811(), ResourceStrings.GetString812());
                }
                else
                {
                    await WaitForConditionAsync(ResourceStrings.GetString813(), ResourceStrings.GetString814());

                    await WaitForConditionAsync(ResourceStrings.GetString815(), ResourceStrings.GetString816());

                    await RunCheckedScriptAsync(ResourceStrings.GetString817(), ResourceStrings.GetString818());

                    await RunCheckedScriptAsync(ResourceStrings.GetString819(), ResourceStrings.GetString820());

                    // The cache is disabled for the next action and check only, then re-enabled
                    // before the following step.
                    await SetCacheDisabledAsync(editorWindow.Core, true);

                    await editorWindow.Core.ExecuteScriptAsync(ResourceStrings.GetString821());
                    
                    await RunCheckedScriptAsync(ResourceStrings.GetString822(), ResourceStrings.GetString823());

                    await SetCacheDisabledAsync(editorWindow.Core, false);

                    await editorWindow.Core.ExecuteScriptAsync(ResourceStrings.GetString824());
                    
                    await WaitForConditionAsync(ResourceStrings.GetString825(), ResourceStrings.GetString826());

                    await editorWindow.Core.ExecuteScriptAsync(ResourceStrings.GetString827());
                    
                    await WaitForConditionAsync(ResourceStrings.GetString785(), ResourceStrings.GetString828());
                    
                    steps.Add(ResourceStrings.GetString829());

                    await editorWindow.Core.ExecuteScriptAsync(ResourceStrings.GetString830());
                    
                    await WaitForConditionAsync(ResourceStrings.GetString831(), ResourceStrings.GetString832());

                    await RunCheckedScriptAsync(ResourceStrings.GetString833(), ResourceStrings.GetString834());
                }

                // ExecuteScriptAsync returns JSON, and Deserialize<string> unwraps it to a plain
                // string. A non-string value makes deserialization throw, and the catch path runs
                // with result still null.
                string resultJson = await editorWindow.Core.ExecuteScriptAsync(ResourceStrings.GetString835());

                result = serializer.Deserialize<string>(resultJson);

                // A false return fails the run even though result was already read, and that
                // result is then written with the failure.
                if (!await editorWindow.ConfirmAndCloseAsync())
                {
                    throw new InvalidOperationException(ResourceStrings.GetString836());
                }

                steps.Add(ResourceStrings.GetString837());

                WriteResult(true, null, result);
            }

            catch (Exception ex)
            {
                // Defaults to a resource string, and is replaced by page diagnostics when the core
                // exists. Errors while collecting them are ignored so the original exception is
                // still reported.
                string diagnostics = ResourceStrings.CachedString34();

                try
                {
                    if (editorWindow?.Core != null)
                    {
                        diagnostics = await editorWindow.Core.ExecuteScriptAsync(ResourceStrings.GetString838());
                    }
                }
                catch
                {
                }

                // The error text joins the exception type name, message and diagnostics with the
                // same separator used in responses entries.
                WriteResult(false, ex.GetType().Name + ResourceStrings.CachedText491() + ex.Message + ResourceStrings.CachedText491() + diagnostics, result);
            }

            finally
            {
                // The editor is disposed before Close, and Close ends the message loop that Run is
                // blocked on.
                editorWindow?.Dispose();

                Close();
            }
        }

        /// <summary>
        /// Overwrites resultPath with UTF-8 JSON without a byte-order mark. Message carries the
        /// mode, not the error, and Headless is always true. If this method throws inside the try,
        /// the catch block calls it again with the failure.
        /// </summary>
        private void WriteResult(bool success, string error, string data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(resultPath));
            File.WriteAllText(resultPath, serializer.Serialize(new { Success = success, Message = mode, Logs = steps, Error = error, Data = data, Networking = responses, Headless = true }), new UTF8Encoding(false));
            // Run returns this value once the message loop ends.
            Environment.ExitCode = success ? 0 : 1;
        }
    }
}

}

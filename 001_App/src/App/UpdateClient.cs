/*
 * Fetches a signed update manifest, downloads the installer it names into the update folder, and
 * checks that file before handing back its path. FetchOfferAsync and DownloadInstallerAsync both
 * stream through DownloadToSinkAsync. That method enforces the status, URI and length rules and
 * passes each chunk to a sink the caller supplies: a memory buffer for the manifest, a file for
 * the installer. Each request is bounded by a linked token with its own CancelAfter, because the
 * shared HttpClient has no timeout of its own. The downloaded file goes to the installer runner
 * and is renamed only after that runner succeeds. LaunchInstaller verifies a file again just
 * before starting it.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using App.Records;
using App.Text;
using GardaTra.Windows;

namespace App
{
    /// <summary>
    /// Downloads a manifest and installer, verifies, and hands off to the installer.
    /// HttpClient is reused across calls; all request/connect timeouts are bounded.
    /// </summary>
    internal sealed class UpdateClient : IDisposable
    {
        private readonly HttpClient _httpClient;
        private readonly string _expectedKeyId;
        private readonly string _anchor;
        private readonly int _manifestTimeoutMs;
        private readonly int _downloadTimeoutMs;
        /// <summary>
        /// Receives the downloaded path and the offer. The download is renamed only if this task
        /// completes without a fault.
        /// </summary>
        private readonly Func<string, UpdateOffer, Task> _installerRunner;
        /// <summary>
        /// Passed unchanged to VerifyOffer, where only true demands a signed installer.
        /// </summary>
        private readonly bool? _requireSigned;

        internal UpdateClient(HttpMessageHandler messageHandler = null, string expectedKeyId = null, string anchor = null, int manifestTimeoutMs = 15000, int downloadTimeoutMs = 120000, Func<string, UpdateOffer, Task> installerRunner = null, bool? requireSigned = null)
        {
            _requireSigned = requireSigned;
            // The default runner performs the full size, hash, version and publisher check on the
            // thread pool, with cacheOnly false, unlike the launch-time check.
            _installerRunner = installerRunner ?? ((path, offer) => Task.Run(() => UpdateVerifier.VerifyInstalledFile(path, offer, false)));
            _manifestTimeoutMs = manifestTimeoutMs;
            _downloadTimeoutMs = downloadTimeoutMs;
            _expectedKeyId = expectedKeyId ?? ResourceStrings.CachedText520();
            _anchor = anchor ?? ResourceStrings.CachedText521();
            HttpMessageHandler handler = messageHandler;
            // A handler supplied by the caller is used as given; only the default one gets these
            // settings. Redirects are off so a response comes from the requested URI, which
            // DownloadToSinkAsync also checks. Decompression is off so byte counts match what was
            // sent.
            if (messageHandler == null)
            {
                handler = new HttpClientHandler
                {
                    AllowAutoRedirect = false,
                    UseCookies = false,
                    UseDefaultCredentials = false,
                    Credentials = null,
                    AutomaticDecompression = DecompressionMethods.None
                };
            }

            _httpClient = new HttpClient(handler);
            // Deadlines come from CancelAfter on linked tokens, so the client-wide timeout is
            // disabled and cannot cut a long installer download short.
            _httpClient.Timeout = Timeout.InfiniteTimeSpan;
            _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(ResourceStrings.CachedText522());
        }

        internal async Task<UpdateOffer> FetchOfferAsync(DateTimeOffset lastIssued, CancellationToken cancellationToken)
        {
            // The linked source cancels on either the caller's token or the manifest deadline.
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(new[] { cancellationToken }))
            using (var memory = new MemoryStream())
            {
                cts.CancelAfter(_manifestTimeoutMs);
                // The manifest is capped at UpdateVerifier.MaxJsonBytes (32768 bytes), and no exact
                // length is expected.
                await DownloadToSinkAsync(new Uri(ResourceStrings.CachedText660()), UpdateVerifier.MaxJsonBytes, null, cts.Token, (chunk, count) =>
                                                                      {
                                                                          return memory.WriteAsync(chunk, 0, count, cts.Token);
                                                                      }).ConfigureAwait(false);
                // The whole buffered manifest is verified at once. Current UTC time is the
                // reference for the date checks, and lastIssued refuses an offer issued before the
                // last accepted one.
                return UpdateVerifier.VerifyOffer(memory.ToArray(), _expectedKeyId, _anchor, DateTimeOffset.UtcNow, lastIssued, _requireSigned);
            }
        }

        /// <summary>
        /// Streams source into sink in chunks of up to 32 KB. It fails with UpdateException unless
        /// the response is a plain 200 from exactly the requested URI, the body stays within
        /// maxLength, and, when expectedLength is given, the body has exactly that length. The sink
        /// must be done with the buffer when its task completes, because the next read refills the
        /// same array.
        /// </summary>
        private async Task DownloadToSinkAsync(Uri source, long maxLength, long? expectedLength, CancellationToken token, Func<byte[], int, Task> sink)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, source))
            {
                // No-cache asks caches along the way to revalidate, so a stale manifest or
                // installer is not served.
                request.Headers.CacheControl = new CacheControlHeaderValue
                {
                    NoCache = true
                };
                // ResponseHeadersRead returns once the headers arrive, so the length checks below
                // run before any body is read.
                using (HttpResponseMessage response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
                {
                    // Any Content-Encoding is refused because the byte limits apply to the raw
                    // stream.
                    if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentEncoding.Count > 0 || response.RequestMessage.RequestUri != source)
                    {
                        throw new UpdateException(ResourceStrings.CachedText496());
                    }

                    long? contentLength = response.Content.Headers.ContentLength;
                    // The lifted comparisons are false when Content-Length is absent, so a missing
                    // header passes here and the running total below does the limiting. Example: a
                    // declared 4,999,999 against an expected 5,000,000 fails before reading.
                    if (contentLength > maxLength || expectedLength != null && contentLength != null && contentLength != expectedLength)
                    {
                        throw new UpdateException(ResourceStrings.CachedText493());
                    }

                    // Disposing the response when the token fires breaks a read that is blocked
                    // waiting for data and does not itself observe the token.
                    using (token.Register(response.Dispose))
                    {
                        using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        {
                            byte[] buffer = new byte[0x8000];
                            long total = 0;
                            int read;
                            while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                            {
                                token.ThrowIfCancellationRequested();
                                total += read;
                                // The running total catches bodies with no Content-Length or a
                                // wrong one. Example: with maxLength 32768, reads of 32768 and
                                // then 1 byte give 32769, which throws before the second chunk
                                // reaches the sink.
                                if (total > maxLength)
                                {
                                    throw new UpdateException(ResourceStrings.CachedText493());
                                }

                                await sink(buffer, read).ConfigureAwait(false);
                            }

                            // A cancellation that ended the stream early surfaces as cancellation
                            // rather than as a length error.
                            token.ThrowIfCancellationRequested();
                            // Catches a body that stopped short of the promised size, such as
                            // 10,000 of 10,240 bytes.
                            if (expectedLength != null && total != expectedLength)
                            {
                                throw new UpdateException(ResourceStrings.CachedText493());
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks expiry and clears week-old files. It then downloads to a new unique name, runs
        /// the installer runner on it within the same deadline, and gives it the final extension
        /// only after the runner succeeds. On any failure the files it made are removed and the
        /// exception is rethrown.
        /// </summary>
        internal async Task<string> DownloadInstallerAsync(UpdateOffer offer, UpdateDisk disk, IProgress<int> progress, CancellationToken cancellationToken)
        {
            // Checked again here because an offer can expire between fetch and download.
            if (DateTimeOffset.Parse(offer.expiresAt, CultureInfo.InvariantCulture) <= DateTimeOffset.UtcNow)
            {
                throw new UpdateException(ResourceStrings.CachedText494());
            }

            disk.EnsureFolder();
            disk.DeleteStaleFiles();
            // A fresh GUID for each call keeps FileMode.CreateNew from meeting an earlier
            // download.
            string downloadPath = Path.Combine(disk.Folder, ResourceStrings.CachedText661() + Guid.NewGuid().ToString(ResourceStrings.CachedString56()) + ResourceStrings.CachedText662());
            string finalPath = Path.ChangeExtension(downloadPath, ResourceStrings.CachedText663());
            // Becomes true when the deadline passes while the runner is still going. From then on
            // the runner's continuation is responsible for deleting the download.
            bool deferred = false;
            try
            {
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(new[] { cancellationToken }))
                {
                    cts.CancelAfter(_downloadTimeoutMs);
                    long written = 0;
                    using (var file = new FileStream(downloadPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        // Maximum and expected length are both the declared size, so the body must
                        // match it exactly.
                        await DownloadToSinkAsync(new Uri(offer.installer.url), offer.installer.bytes, offer.installer.bytes, cts.Token, async (chunk, count) =>
                                                                                                                    {
                                                                                                                        await file.WriteAsync(chunk, 0, count, cts.Token).ConfigureAwait(false);
                                                                                                                        written += count;
                                                                                                                        // Percent of the declared size. For example, 16,384
                                                                                                                        // of 65,536 bytes reports 25. Multiplying before
                                                                                                                        // dividing keeps integer division from truncating
                                                                                                                        // early.
                                                                                                                        progress?.Report((int)(written * 100L / offer.installer.bytes));
                                                                                                                    }).ConfigureAwait(false);
                        // Flush(true) writes through to disk before the runner opens the file.
                        file.Flush(true);
                    }

                    cts.Token.ThrowIfCancellationRequested();
                    Task runner = _installerRunner(downloadPath, offer);
                    // Task.Delay(-1) never ends on its own, so this completes when the runner does
                    // or when the caller or the download deadline cancels the token.
                    Task finished = await Task.WhenAny(runner, Task.Delay(-1, cts.Token)).ConfigureAwait(false);
                    if (finished != runner)
                    {
                        deferred = true;
                        // The runner cannot be stopped, so this continuation waits for it, logs
                        // any fault, and deletes the download afterwards rather than while it is
                        // being read.
                        var cleanup = runner.ContinueWith(task =>
                        {
                            if (task.IsFaulted)
                            {
                                Logger.AppendLog(ResourceStrings.CachedText659(), task.Exception);
                            }

                            disk.DeleteOwnedFile(downloadPath);
                        }, TaskScheduler.Default);
                        cts.Token.ThrowIfCancellationRequested();
                        await cleanup.ConfigureAwait(false);
                    }

                    // Rethrows a runner failure, which reaches the catch below and deletes the
                    // download.
                    await runner.ConfigureAwait(false);
                    cts.Token.ThrowIfCancellationRequested();
                    // Renaming after the runner means a file with the final extension has passed
                    // its check.
                    File.Move(downloadPath, finalPath);
                    return finalPath;
                }
            }
            catch
            {
                // Both paths are removed because the failure may come before or after the rename;
                // a download the runner may still read is left to the deferred cleanup.
                if (!deferred) disk.DeleteOwnedFile(downloadPath);
                disk.DeleteOwnedFile(finalPath);
                throw;
            }
        }

        /// <summary>
        /// Refuses paths outside the update folder. It then verifies and starts the installer while
        /// holding the file open with FileShare.Read, so no other handle can open it for writing
        /// between the check and the start. The installer receives the current process id after a
        /// fixed argument prefix.
        /// </summary>
        internal static Process LaunchInstaller(string installerPath, UpdateOffer offer, UpdateDisk disk)
        {
            if (!disk.IsOwnedFile(installerPath))
                throw new UpdateException(ResourceStrings.CachedText497());
            using (new FileStream(installerPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                UpdateVerifier.VerifyInstalledFile(installerPath, offer, true);
                // UseShellExecute false starts the file directly as an executable, not through
                // shell file associations.
                return Process.Start(new ProcessStartInfo(installerPath, ResourceStrings.CachedText523() + Process.GetCurrentProcess().Id.ToString()) { UseShellExecute = false });
            }
        }

        public void Dispose()
        {
            // Disposing the HttpClient also disposes its handler, including one supplied by the
            // caller.
            _httpClient.Dispose();
        }
    }
}

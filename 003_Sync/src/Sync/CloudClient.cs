/*
 * Signs a device in through a device-code flow, keeps its tokens fresh, and calls a file API to
 * list, post, upload and download items over one HttpClient. Credentials are loaded from the
 * SecureStore at construction and saved back to it before each new session is adopted. They are
 * deleted from it when the server rejects them, and AuthInvalidated then fires. Each authenticated
 * request goes through SendAsync, which refreshes tokens first, attaches the authorization header
 * and retries once after a 401 with a forced refresh. Response bodies are read through size-capped
 * buffers, and failures become ServiceException. Downloads stream into a temporary part file, are
 * checked by hash and length, and only then move into the store's cache path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CloudSync;
using EncodedStringTables;

namespace Sync {
    internal sealed class CloudClient : IDisposable {
        private readonly HttpClient http;
        private readonly Uri baseUri;
        private readonly SecureStore store;
        /// <summary>
        /// Null means signed out. SendAsync and EnsureFreshCredentialsAsync both check for null
        /// before using a token.
        /// </summary>
        private Credentials credentials;
        internal Credentials Credentials { get { return credentials; } private set { credentials = value; } }
        internal event Action AuthInvalidated;
        /// <summary>
        /// One-slot gate so only one refresh runs at a time. A caller that waited behind a refresh
        /// then sees the new expiry and skips the network call unless forced.
        /// </summary>
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        internal CloudClient(SecureStore store, Uri uri = null, bool localMode = false) {
            this.store = store;
            baseUri = uri ?? new Uri(EncodedStringTable.FL());
            if (baseUri.AbsoluteUri != EncodedStringTable.FL()) {
                // Any base other than the built-in one is accepted only in local mode, and only as
                // a bare http loopback root with no user info, query or fragment.
                if (!localMode || !baseUri.IsLoopback || baseUri.Scheme != "http" || baseUri.AbsolutePath != "/" || baseUri.UserInfo != "" || baseUri.Query != "" || baseUri.Fragment != "") throw new ServiceException("Android Local mode requires exactly the loopback URL http://127.0.0.1:47324/.", 0, 0);
            }
            // With redirects off, a 3xx response is not a success status, so SendAsync turns it
            // into an error instead of following it. Cookies and default credentials are also kept
            // off every request.
            HttpClient h = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseDefaultCredentials = false });
            // When this timeout expires, the send throws TaskCanceledException, which SendAsync
            // maps to a retryable network error.
            h.Timeout = TimeSpan.FromMinutes(4);
            http = h;
            http.DefaultRequestHeaders.UserAgent.ParseAdd("GardaTraPro/" + Utilities.ClientVersion);
            // Secrets that cannot be loaded leave the client signed out instead of failing
            // construction.
            try { Credentials = store.LoadSecrets(); } catch (ServiceException) { Credentials = null; }
        }
        private static HttpRequestMessage JsonPost(Uri u, object body) {
            return new HttpRequestMessage(HttpMethod.Post, u) { Content = new StringContent(Utilities.SerializeJson(body), Encoding.UTF8, "application/json") };
        }
        /// <summary>
        /// Both helpers resolve an encoded prefix plus p against baseUri, one for the auth
        /// endpoints and one for the file API.
        /// </summary>
        private Uri AuthUri(string p) { return new Uri(baseUri, EncodedStringTable.FO() + p); }
        private Uri Api(string p) { return new Uri(baseUri, EncodedStringTable.Fo() + p); }
        internal async Task<DeviceAuthorization> StartDeviceFlowAsync(string deviceName, CancellationToken cancel) {
            // Sent unauthenticated, because no session exists yet.
            using (HttpResponseMessage response = await SendAsync(() => JsonPost(AuthUri("device/authorize"), new ClientInfoBody<string, string>(deviceName, Utilities.ClientVersion)), false, cancel)) {
                DeviceAuthorization d = await ReadJsonAsync<DeviceAuthorization>(response, cancel);
                // The verification URI must share scheme, host, port and path with baseUri, and
                // its query must be exactly "?code=" plus the user code. The user code is eight
                // digits from 2 to 9 with an optional hyphen, for example "2345-6789". The device
                // code may be at most 128 characters, and the expiry must be 1 to 900 seconds.
                if (!d.ok || !Uri.TryCreate(d.verificationUri, UriKind.Absolute, out Uri u) || u.Scheme != baseUri.Scheme || u.Host != baseUri.Host || u.Port != baseUri.Port || u.AbsolutePath != baseUri.AbsolutePath || !Regex.IsMatch(d.userCode ?? "", "^[2-9]{4}-?[2-9]{4}$") || u.Query != "?code=" + d.userCode || d.deviceCode == null || d.deviceCode.Length > 128 || d.expiresIn < 1 || d.expiresIn > 900) throw new ServiceException(EncodedStringTable.FP(), 0, 0);
                return d;
            }
        }
        internal async Task<Credentials> PollTokenAsync(DeviceAuthorization device, CancellationToken cancel) {
            do {
                // An interval outside 2 to 10 seconds falls back to 5, so 1 or 11 polls every 5 s
                // and 3 polls every 3 s. The delay also runs before the first poll, and
                // cancellation ends the loop by throwing.
                await Task.Delay(TimeSpan.FromSeconds(device.interval < 2 || device.interval > 10 ? 5 : device.interval), cancel);
                try {
                    using (HttpResponseMessage response = await SendAsync(() => JsonPost(AuthUri("device/token"), new DeviceCodeBody<string>(device.deviceCode)), false, cancel)) {
                        AuthSession t = await ReadJsonAsync<AuthSession>(response, cancel);
                        // The user map is optional. A missing account id stays null, and Validate
                        // then rejects the session.
                        object account = null, email = null; if (t.User != null) { t.User.TryGetValue(EncodedStringTable.hr(), out account); t.User.TryGetValue(EncodedStringTable.hS(), out email); }
                        // The new session is saved before it is used, as on a refresh.
                        Credentials next = Validate(t, account as string, email as string);
                        store.SaveSecrets(next); Credentials = next; return next;
                    }
                } catch (ServiceException e) {
                    // These three descriptions mean "keep polling", and any other error is
                    // rethrown. The loop has no count limit: it ends on success, on another error,
                    // or on cancellation.
                    if (e.description == Protocol.ConsentMissing || e.description == Protocol.ServerError || e.description == Protocol.UploadInterrupted) continue; throw;
                }
            } while (true);
        }
        private static Credentials Validate(AuthSession t, string accountId, string email) {
            // Tokens must be 32 to 128 characters of letters, digits, dot, underscore or hyphen,
            // and the lifetime must be 60 to 86400 seconds. Any failed rule rejects the whole
            // session.
            if (!t.Succeeded || !Utilities.IsWellFormedId(t.deviceId, 32) || !IsValidToken(t.accessToken) || !IsValidToken(t.refreshToken) || t.expiresIn < 60 || t.expiresIn > 86400 || string.IsNullOrWhiteSpace(accountId) || accountId.Length > 128) throw new ServiceException(EncodedStringTable.FP(), 0, 0);
            // Expiry is taken from the local clock at receipt. An expiresIn of 3600 gives a value
            // one hour after the moment this line runs.
            return new Credentials { accountId = accountId, email = email, deviceId = t.deviceId, accessToken = t.accessToken, refreshToken = t.refreshToken, expiresAt = DateTime.UtcNow.AddSeconds(t.expiresIn) };
        }
        private static bool IsValidToken(string s) { return s != null && s.Length >= 32 && s.Length <= 128 && Regex.IsMatch(s, "^[A-Za-z0-9._-]{32,128}$"); }
        internal async Task EnsureFreshCredentialsAsync(CancellationToken cancel, bool force = false) {
            // If waiting is cancelled, the throw happens before the try, so the finally does not
            // release a slot that was never taken.
            await gate.WaitAsync(cancel);
            try {
                if (Credentials == null) throw new ServiceException("You are signed out on this device.", 401, 0);
                // Refreshes when expiry is two minutes away or less. A token with 90 s left is
                // refreshed, and one with 5 minutes left is reused.
                if (force || Credentials.expiresAt <= DateTime.UtcNow.AddMinutes(2)) {
                    Credentials old = Credentials;
                    // Sent unauthenticated on purpose: an authenticated send would call back into
                    // this method and wait forever on the gate this call already holds.
                    using (HttpResponseMessage response = await SendAsync(() => JsonPost(AuthUri("auth/token"), new RefreshTokenBody<string>(old.refreshToken)), false, cancel)) {
                        // The refresh response is not read for user details, so the account id and
                        // email carry over from the old session.
                        Credentials next = Validate(await ReadJsonAsync<AuthSession>(response, cancel), old.accountId, old.email);
                        // A refresh must keep the same device id, or the session is rejected.
                        if (next.deviceId != old.deviceId) throw new ServiceException(EncodedStringTable.FP(), 0, 0);
                        store.SaveSecrets(next);
                        Credentials = next;
                    }
                }
            } catch (ServiceException e) when (e.statusCode == 401 || e.statusCode == 403 || e.description == EncodedStringTable.cq()) {
                Credentials = null; store.DeleteSecretFiles(); AuthInvalidated?.Invoke(); throw new ServiceException("You are signed out on this device.", 401, 0);
            } finally { gate.Release(); }
        }
        internal async Task SignOutAsync(CancellationToken cancel) {
            // The server call is authenticated. If it throws, the method exits before the local
            // secrets are deleted.
            if (Credentials != null) using (HttpResponseMessage response = await SendAsync(() => JsonPost(AuthUri("auth/signout"), new DeviceIdBody<string>(Credentials.deviceId)), true, cancel)) await ReadJsonAsync<Dictionary<string, object>>(response, cancel);
            store.DeleteSecretFiles(); Credentials = null;
        }
        /// <summary>
        /// Takes a factory because an HttpRequestMessage cannot be sent twice, so each attempt
        /// builds a fresh one.
        /// </summary>
        private async Task<HttpResponseMessage> SendAsync(Func<HttpRequestMessage> factory, bool authenticate, CancellationToken cancel) {
            if (authenticate) await EnsureFreshCredentialsAsync(cancel, false);
            for (int attempt = 0; attempt < 2; attempt++) {
                using (HttpRequestMessage message = factory()) {
                    if (authenticate) {
                        if (Credentials == null) throw new ServiceException("You are signed out on this device.", 401, 0);
                        message.Headers.Authorization = new AuthenticationHeaderValue(EncodedStringTable.io(), Credentials.accessToken);
                    }
                    HttpResponseMessage response;
                    try {
                        // Only headers are awaited, so the caller reads the body from the stream.
                        // On success the caller owns and must dispose the response.
                        response = await http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancel);
                    } catch (HttpRequestException) {
                        throw new ServiceException(EncodedStringTable.cm(), 0, 10);
                    } catch (TaskCanceledException) {
                        cancel.ThrowIfCancellationRequested();
                        throw new ServiceException(EncodedStringTable.cm(), 0, 10);
                    }
                    // Only the first attempt retries. A second 401 falls through to ReadErrorAsync
                    // and is thrown there.
                    if (response.StatusCode == HttpStatusCode.Unauthorized && authenticate && attempt == 0) {
                        response.Dispose();
                        // Forced refresh. If the server rejects it, the session is cleared and a
                        // signed-out error is thrown.
                        await EnsureFreshCredentialsAsync(cancel, true);
                        continue;
                    }
                    if (!response.IsSuccessStatusCode) {
                        ServiceException error = await ReadErrorAsync(response, cancel);
                        response.Dispose();
                        throw error;
                    }
                    return response;
                }
            }
            throw new ServiceException("You are signed out on this device.", 401, 0);
        }
        private static async Task<ServiceException> ReadErrorAsync(HttpResponseMessage response, CancellationToken cancel) {
            string message = EncodedStringTable.iM() + ((int)response.StatusCode).ToString();
            int retryAfter = 0;
            RetryConditionHeaderValue retry = response.Headers.RetryAfter;
            // Retry-After may be a delta or a date. A date is converted to seconds from now.
            TimeSpan? delay = retry?.Delta ?? (retry?.Date - DateTimeOffset.UtcNow);
            // Seconds are rounded up and clamped to 0..int.MaxValue, so a date 2.3 s ahead gives 3
            // and a past date gives 0.
            if (delay.HasValue) retryAfter = (int)Math.Min(int.MaxValue, Math.Max(0, Math.Ceiling(delay.Value.TotalSeconds)));
            try {
                // The error body is capped at 1 MiB. Its code replaces the status-based message
                // only when it matches the pattern. Any read or parse failure keeps the
                // status-based message.
                Dictionary<string, object> body = Utilities.DeserializeJson<Dictionary<string, object>>(Encoding.UTF8.GetString(await ReadLimitedAsync(response, 1048576, cancel)));
                object code;
                if (body.TryGetValue(EncodedStringTable.im(), out code) && Regex.IsMatch(Convert.ToString(code), EncodedStringTable.iN())) message = Convert.ToString(code);
            } catch { }
            return new ServiceException(message, (int)response.StatusCode, retryAfter);
        }
        private static async Task<byte[]> ReadLimitedAsync(HttpResponseMessage response, int maxBytes, CancellationToken cancel) {
            // The declared length is checked first. The loop below counts again, because the
            // header may be absent or wrong.
            if (response.Content.Headers.ContentLength > maxBytes) throw new ServiceException(EncodedStringTable.iO(), 0, 0);
            using (Stream input = await response.Content.ReadAsStreamAsync())
            using (MemoryStream output = new MemoryStream()) {
                byte[] buffer = new byte[65536];
                int count;
                while ((count = await input.ReadAsync(buffer, 0, buffer.Length, cancel)) > 0) {
                    if (output.Length + count > maxBytes) throw new ServiceException(EncodedStringTable.iO(), 0, 0);
                    output.Write(buffer, 0, count);
                }
                return output.ToArray();
            }
        }
        private static async Task<T> ReadJsonAsync<T>(HttpResponseMessage response, CancellationToken cancel) {
            // JSON bodies are capped at 16 MiB.
            return Utilities.DeserializeJson<T>(Encoding.UTF8.GetString(await ReadLimitedAsync(response, 16777216, cancel)));
        }
        internal async Task<ItemPage> ListAllItemsAsync(CancellationToken cancel) {
            // Pages are fetched until the cursor runs out. seen rejects repeated item ids, and
            // cursors rejects a cursor that comes back.
            List<RemoteItem> all = new List<RemoteItem>(); HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal), cursors = new HashSet<string>(StringComparer.Ordinal); string cursor = null, generation = null;
            do {
                // The first request has no query. Later requests pass both the cursor and the
                // generation from the first page.
                string path = "files" + (cursor == null ? "" : "?cursor=" + Uri.EscapeDataString(cursor) + "&generation=" + Uri.EscapeDataString(generation));
                ItemPage r;
                using (HttpResponseMessage response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Get, Api(path)), true, cancel)) r = await ReadJsonAsync<ItemPage>(response, cancel);
                // Every page must report the same generation. If page one says "A" and page two
                // says "B", the whole listing is dropped instead of mixing two snapshots.
                if (!r.Succeeded || r.items == null || !Utilities.IsWellFormedId(r.generation, 64) || (generation != null && generation != r.generation)) throw new ServiceException("File cursor changed or is invalid.", 0, 0);
                generation = r.generation;
                // A null id counts as an empty string, so two items with null ids are treated as
                // duplicates.
                foreach (RemoteItem f in r.items) { if (!seen.Add(f.id ?? "")) throw new ServiceException("Duplicate file.", 0, 0); all.Add(f); }
                // An empty or null cursor ends the listing. A cursor over 4096 characters, or one
                // already seen, throws.
                if (string.IsNullOrEmpty(r.nextCursor)) break; if (r.nextCursor.Length > 4096 || !cursors.Add(r.nextCursor)) throw new ServiceException("Non-advancing cursor.", 0, 0); cursor = r.nextCursor;
            } while (true);
            // The merged result carries the single generation and no next cursor.
            return new ItemPage { Succeeded = true, items = all, generation = generation };
        }
        internal async Task<RemoteItem> PostForItemAsync(object body, CancellationToken cancel) {
            using (HttpResponseMessage response = await SendAsync(() => JsonPost(Api(""), body), true, cancel)) {
                ItemResult result = await ReadJsonAsync<ItemResult>(response, cancel);
                if (!result.Succeeded || result.Item == null) throw new ServiceException(EncodedStringTable.@in(), 0, 0);
                return result.Item;
            }
        }
        internal async Task<RemoteItem> UploadFileAsync(object metadata, string filePath, string sha256, CancellationToken cancel, Action<long, long> progress = null) {
            string encodedMetadata = Utilities.ToBase64Url(Encoding.UTF8.GetBytes(Utilities.SerializeJson(metadata)));
            // Metadata goes as base64url JSON in one header and the hash in another. The factory
            // opens a new FileUploadContent on each attempt, so a retry after 401 reads the file
            // again from the start.
            using (HttpResponseMessage response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Post, Api(EncodedStringTable.ih())) { Headers = { { EncodedStringTable.iI(), encodedMetadata }, { EncodedStringTable.ii(), sha256 } }, Content = new FileUploadContent(filePath, cancel, progress) }, true, cancel)) {
                ItemResult result = await ReadJsonAsync<ItemResult>(response, cancel);
                if (!result.Succeeded || result.Item == null) throw new ServiceException(EncodedStringTable.@in(), 0, 0);
                return result.Item;
            }
        }
        internal async Task<string> DownloadFileAsync(RemoteItem item, CancellationToken cancel, bool signed = false, Action<long, long> progress = null) {
            string cache = store.ResolveEntryPath(item.id, item.etag);
            if (File.Exists(cache)) {
                try {
                    object stored;
                    // The cached copy is reused only if its sidecar record, its recomputed SHA-256
                    // and its length all agree with the item. Any error while checking falls
                    // through to a fresh download.
                    if (Utilities.DeserializeJson<Dictionary<string, object>>(File.ReadAllText(cache + ".json", Encoding.UTF8)).TryGetValue("size_bytes", out stored) && Utilities.IsWellFormedId(Convert.ToString(stored), 64) && Utilities.ComputeFileSha256Hex(cache) == Convert.ToString(stored) && (item.sha256 == null || item.sha256 == Convert.ToString(stored)) && new FileInfo(cache).Length == item.bytes) return cache;
                } catch { }
            }
            // When signed is true, an encoded suffix is added to the request path.
            using (HttpResponseMessage response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Get, Api("files/" + item.id + EncodedStringTable.ij() + item.etag + (signed ? EncodedStringTable.iK() : ""))), true, cancel)) {
                IEnumerable<string> values; string actual = response.Headers.TryGetValues(EncodedStringTable.ik(), out values) ? string.Join("", values) : null;
                string expected = response.Headers.TryGetValues(EncodedStringTable.ii(), out values) ? string.Join("", values) : null;
                // The etag must match both the custom header and the standard ETag with its quotes
                // trimmed. The hash header must be well-formed and must equal item.sha256 when
                // that is known.
                if (actual != item.etag || response.Headers.ETag?.Tag?.Trim('"') != item.etag || !Utilities.IsWellFormedId(expected, 64) || (item.sha256 != null && item.sha256 != expected)) throw new ServiceException("Server file identity is invalid.", 0, 0);
                // PDF items are capped at MaxSessionBytes, and all other kinds at MaxPayloadBytes.
                long limit = item.kind == "pdf" ? Utilities.MaxSessionBytes : Utilities.MaxPayloadBytes;
                if (response.Content.Headers.ContentLength > limit) throw new ServiceException("Download exceeds the plan limit.", 0, 0);
                // A unique part name keeps concurrent downloads of the same item apart. CreateNew
                // fails if the name already exists.
                string part = cache + ".part." + Utilities.NewGuidString();
                // The finally below deletes the part file on every exit. After a successful move
                // it no longer exists, so nothing is removed.
                try {
                    using (Stream input = await response.Content.ReadAsStreamAsync()) {
                        // WriteThrough together with Flush(true) pushes the bytes to disk before
                        // the hash check and the move.
                        using (FileStream output = new FileStream(part, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.WriteThrough)) {
                            byte[] buffer = new byte[65536];
                            // Progress is reported as (0, total) first and then as cumulative
                            // bytes after each write.
                            if (progress != null) progress(0, item.bytes);
                            while (true) {
                                int count = await input.ReadAsync(buffer, 0, buffer.Length, cancel); if (count <= 0) break;
                                if (output.Length + count > limit) throw new ServiceException("Download exceeds the plan limit.", 0, 0);
                                await output.WriteAsync(buffer, 0, count, cancel);
                                if (progress != null) progress(output.Length, item.bytes);
                            }
                            output.Flush(true);
                        }
                    }
                    // The finished file must match the header hash and the item's exact byte
                    // count. Otherwise the throw leaves cleanup to the finally.
                    if (Utilities.ComputeFileSha256Hex(part) != expected || new FileInfo(part).Length != item.bytes) throw new ServiceException("Download failed verification; retried file won.", 0, 0);
                    // File.Move throws when the target exists, so the old cache file is removed
                    // first.
                    if (File.Exists(cache)) File.Delete(cache);
                    File.Move(part, cache);
                    // The sidecar record is written only after the verified file is in place, from
                    // the header hash and the byte count.
                    SecureStore.WriteFile(cache + ".json", Encoding.UTF8.GetBytes(Utilities.SerializeJson(new UploadCommitBody<string, long>(expected, item.bytes))));
                    return cache;
                } finally { if (File.Exists(part)) File.Delete(part); }
            }
        }
        /// <summary>
        /// Parses the URI without checking it again; StartDeviceFlowAsync has already validated it.
        /// </summary>
        internal Uri GetVerificationUri(DeviceAuthorization d) { return new Uri(d.verificationUri); }
        public void Dispose() { http.Dispose(); gate.Dispose(); }
        /// <summary>
        /// Streams a local file as the request body. The file is opened and its length fixed at
        /// construction, so a missing file throws while the request is being built.
        /// </summary>
        private sealed class FileUploadContent : HttpContent {
            private readonly FileStream file; private readonly CancellationToken cancel; private readonly Action<long, long> progress; private readonly long length;
            internal FileUploadContent(string path, CancellationToken cancel, Action<long, long> progress) { file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true); length = file.Length; this.cancel = cancel; this.progress = progress; Headers.ContentType = new MediaTypeHeaderValue("application/pdf"); }
            /// <summary>
            /// Because the length is known, the request can carry a Content-Length.
            /// </summary>
            protected override bool TryComputeLength(out long contentLength) { contentLength = length; return true; }
            protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context) {
                // Rewinds first, so a second serialization of the same content sends the whole
                // file again.
                file.Position = 0; byte[] buffer = new byte[65536]; long done = 0; if (progress != null) progress(0, length);
                while (true) { int read = await file.ReadAsync(buffer, 0, buffer.Length, cancel).ConfigureAwait(false); if (read <= 0) break; await stream.WriteAsync(buffer, 0, read, cancel).ConfigureAwait(false); done += read; if (progress != null) progress(done, length); }
            }
            /// <summary>
            /// The file handle closes when the content is disposed, which happens when its request
            /// message is disposed.
            /// </summary>
            protected override void Dispose(bool disposing) { if (disposing) file.Dispose(); base.Dispose(disposing); }
        }
    }
}

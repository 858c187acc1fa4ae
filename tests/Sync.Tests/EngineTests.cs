/*
 * Tests the sync client library against a loopback HTTP service and a temporary secure store.
 * LoopbackService records every request and answers each one from the test's handler. StoreFolder
 * creates a SecureStore and can plant stored secrets, so a CloudClient built over both starts
 * either signed in or signed out. CloudClientTests checks request paths, bodies and headers and
 * how error replies become ServiceException; SecureStoreTests checks document fallback, secret
 * storage and stream limits. SyncEngineTests checks that an untrusted state is refused before the
 * folder is touched and how the change journal reports transfers; all three classes share the
 * Secrets collection, so xUnit runs them one after another.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CloudSync;
using EncodedStringTables;
using Sync;
using Xunit;

namespace Sync.Tests
{
    /// <summary>
    /// A loopback HTTP service for one test: every request is recorded and answered by the test's
    /// handler with a status, a JSON body and optional headers.
    /// </summary>
    internal sealed class LoopbackService : IDisposable
    {
        /// <summary>
        /// One recorded request: the method, the path with its query, the raw body text and the
        /// request headers.
        /// </summary>
        internal sealed class Call { internal string Method, Path, Body; internal WebHeaderCollection Headers; }
        /// <summary>
        /// The handler's answer; the status defaults to 200, and a null Json is sent as an empty
        /// JSON object.
        /// </summary>
        internal sealed class Reply { internal int Status = 200; internal object Json; internal Dictionary<string, string> Headers = new Dictionary<string, string>(); }

        private readonly HttpListener listener = new HttpListener();
        private readonly Func<Call, Reply> handler;
        /// <summary>
        /// Filled by the serving task and read by the tests, so each addition is made under a lock
        /// on the list.
        /// </summary>
        internal readonly List<Call> Calls = new List<Call>();
        internal readonly Uri BaseUri;

        internal LoopbackService(Func<Call, Reply> handler)
        {
            this.handler = handler;
            // Binding a TcpListener to port 0 lets the system pick a free port; the listener is
            // stopped right away so that HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUri = new Uri("http://127.0.0.1:" + port + "/");
            // The prefix is the root with a trailing slash, so the listener receives every path
            // below it.
            listener.Prefixes.Add(BaseUri.AbsoluteUri);
            listener.Start();
            // Serving runs on a pool thread, so the constructor returns as soon as the listener
            // has started.
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            // Requests are handled one at a time; each is answered and closed before the next is
            // accepted.
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once Dispose closes the listener, and that exception ends
                // the loop.
                try { context = await listener.GetContextAsync(); } catch { return; }
                var call = new Call { Method = context.Request.HttpMethod, Path = context.Request.Url.PathAndQuery, Headers = (WebHeaderCollection)context.Request.Headers };
                // The body is read before the call is recorded and passed to the handler, so both
                // the test and the handler see it.
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) call.Body = reader.ReadToEnd();
                lock (Calls) Calls.Add(call);
                Reply reply = handler(call);
                context.Response.StatusCode = reply.Status;
                foreach (var header in reply.Headers) context.Response.Headers[header.Key] = header.Value;
                // Content length comes from the UTF-8 byte count rather than the string length, so
                // a reply with non-ASCII text is not cut short.
                byte[] body = Encoding.UTF8.GetBytes(Utilities.SerializeJson(reply.Json ?? new Dictionary<string, object>()));
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// Closing stops listening; the pending GetContextAsync then throws and Serve returns.
        /// </summary>
        public void Dispose() { listener.Close(); }
    }

    /// <summary>
    /// A temporary folder holding a SecureStore, optionally with stored secrets written the way
    /// SaveSecrets stores them (DPAPI for the current user with the store's entropy).
    /// </summary>
    internal sealed class StoreFolder : IDisposable
    {
        /// <summary>
        /// Only the path is reserved here; the store itself lives in a store subfolder inside it.
        /// </summary>
        internal readonly string Folder = Path.Combine(Path.GetTempPath(), "engine-" + Guid.NewGuid().ToString("N"));
        internal readonly SecureStore Store;

        internal StoreFolder() { Store = new SecureStore(Path.Combine(Folder, "store")); }

        internal Credentials WriteSecrets(string accountId = "account-1")
        {
            // Credentials valid for one hour, with tokens of fixed length made from one repeated
            // letter, so tests can compare them with what the client sends.
            var credentials = new Credentials { accountId = accountId, email = "user@example.invalid", deviceId = new string('d', 32), accessToken = new string('a', 40), refreshToken = new string('r', 40), expiresAt = DateTime.UtcNow.AddHours(1) };
            byte[] plain = Encoding.UTF8.GetBytes(Utilities.SerializeJson(credentials));
            // Encrypts the serialized credentials with ProtectedData for the current user, using
            // the table's entropy string, and writes them under the secrets name that the store
            // reads.
            File.WriteAllBytes(Path.Combine(Store.RootDirectory, EncodedStringTable.bV()), ProtectedData.Protect(plain, Encoding.UTF8.GetBytes(EncodedStringTable.bv()), DataProtectionScope.CurrentUser));
            return credentials;
        }

        /// <summary>
        /// Path of the store's state document, which LoadDocument reads.
        /// </summary>
        internal string Document => Path.Combine(Store.RootDirectory, EncodedStringTable.bt());

        public void Dispose() { try { Directory.Delete(Folder, true); } catch (IOException) { } }
    }

    // The classes that use the stored secrets share one collection: on Mono the first
    // protected-data calls made at once from two threads create two user keys, and one is lost.
    [Collection("Secrets")]
    public class CloudClientTests
    {
        /// <summary>
        /// Wraps a body in a reply with the given status, 200 by default.
        /// </summary>
        private static LoopbackService.Reply Json(object body, int status = 200) { return new LoopbackService.Reply { Status = status, Json = body }; }

        [Fact]
        public async Task DeviceFlowStartAcceptsAPairingOnTheServiceAndRefusesALinkElsewhere()
        {
            // The handler closure reads link when each request arrives, so changing the variable
            // between calls changes the verificationUri the service returns.
            string link = null;
            using (var folder = new StoreFolder())
            using (var service = new LoopbackService(call => Json(new Dictionary<string, object> { { "ok", true }, { "deviceCode", "device-code" }, { "userCode", "2345-6789" }, { "verificationUri", link }, { "expiresIn", 600 }, { "interval", 5 } })))
            using (var client = new CloudClient(folder.Store, service.BaseUri, true))
            {
                // A verification link on the service's own host and port is accepted and comes
                // back as a Uri from GetVerificationUri.
                link = service.BaseUri.AbsoluteUri + "?code=2345-6789";
                DeviceAuthorization pairing = await client.StartDeviceFlowAsync("desk", CancellationToken.None);
                Assert.Equal("device-code", pairing.deviceCode);
                Assert.Equal(new Uri(link), client.GetVerificationUri(pairing));
                var call = service.Calls.Single();
                Assert.Equal("POST", call.Method);
                Assert.Equal("/" + EncodedStringTable.FO() + "device/authorize", call.Path);
                Assert.Equal("desk", Utilities.DeserializeJson<Dictionary<string, object>>(call.Body)["deviceName"]);

                // A link on another host and port makes StartDeviceFlowAsync throw with its own
                // description, even though the service replied ok.
                link = "http://localhost:1/?code=2345-6789";
                var error = await Assert.ThrowsAsync<ServiceException>(() => client.StartDeviceFlowAsync("desk", CancellationToken.None));
                Assert.Equal(EncodedStringTable.FP(), error.description);
            }
        }

        [Fact]
        public async Task TokenPollingWaitsTheIntervalAndEndsOnAnErrorThatIsNotAPendingSignIn()
        {
            using (var folder = new StoreFolder())
            using (var service = new LoopbackService(call => Json(null, 400)))
            using (var client = new CloudClient(folder.Store, service.BaseUri, true))
            {
                var watch = Stopwatch.StartNew();
                // Every reply is a 400 with an empty body; the poll takes at least the 2-second
                // interval, and the check allows 0.1 s of slack for timer jitter, then fails with
                // the status appended to the description.
                var error = await Assert.ThrowsAsync<ServiceException>(() => client.PollTokenAsync(new DeviceAuthorization { deviceCode = "device-code", interval = 2 }, CancellationToken.None));
                Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(1.9));
                Assert.Equal(EncodedStringTable.iM() + "400", error.description);
                var call = service.Calls.Single();
                Assert.Equal("/" + EncodedStringTable.FO() + "device/token", call.Path);
                Assert.Equal("device-code", Utilities.DeserializeJson<Dictionary<string, object>>(call.Body)["deviceCode"]);
                // A failed poll leaves the client without credentials.
                Assert.Null(client.Credentials);
            }
        }

        [Fact]
        public void ClientRefusesAnyBaseButALoopbackRootInDualMode()
        {
            using (var folder = new StoreFolder())
            {
                // Only the root of a loopback address is accepted, and only when the third
                // argument is true: a base with a path, a non-loopback host, or false each throw.
                Assert.Throws<ServiceException>(() => new CloudClient(folder.Store, new Uri("http://127.0.0.1:8080/api/"), true));
                Assert.Throws<ServiceException>(() => new CloudClient(folder.Store, new Uri("http://example.invalid/"), true));
                Assert.Throws<ServiceException>(() => new CloudClient(folder.Store, new Uri("http://127.0.0.1:8080/"), false));
                new CloudClient(folder.Store, new Uri("http://127.0.0.1:8080/"), true).Dispose();
            }
        }

        [Fact]
        public async Task ErrorRepliesCarryStatusAndRetryAfterAndTransportFailuresAreRetryable()
        {
            using (var folder = new StoreFolder())
            {
                // A 503 with Retry-After 7: the status goes to statusCode and the header's 7
                // seconds to subCode.
                using (var service = new LoopbackService(call => new LoopbackService.Reply { Status = 503, Headers = { { "Retry-After", "7" } } }))
                using (var client = new CloudClient(folder.Store, service.BaseUri, true))
                {
                    var error = await Assert.ThrowsAsync<ServiceException>(() => client.StartDeviceFlowAsync("desk", CancellationToken.None));
                    Assert.Equal(EncodedStringTable.iM() + "503", error.description);
                    Assert.Equal(503, error.statusCode);
                    Assert.Equal(7, error.subCode);
                }
                Uri closed;
                // The service is disposed at once, leaving a loopback port that nothing listens
                // on, so the next request fails at the transport level with statusCode 0 and
                // subCode 10.
                using (var service = new LoopbackService(call => Json(null))) closed = service.BaseUri;
                using (var client = new CloudClient(folder.Store, closed, true))
                {
                    var error = await Assert.ThrowsAsync<ServiceException>(() => client.StartDeviceFlowAsync("desk", CancellationToken.None));
                    Assert.Equal(EncodedStringTable.cm(), error.description);
                    Assert.Equal(0, error.statusCode);
                    Assert.Equal(10, error.subCode);
                }
            }
        }

        [Fact]
        public async Task SignedOutClientSendsNothingAndARefusedRefreshSignsTheDeviceOut()
        {
            using (var folder = new StoreFolder())
            using (var service = new LoopbackService(call => Json(null, 401)))
            {
                using (var client = new CloudClient(folder.Store, service.BaseUri, true))
                {
                    // With no stored secrets, the client fails with 401 before any request reaches
                    // the service.
                    var error = await Assert.ThrowsAsync<ServiceException>(() => client.ListAllItemsAsync(CancellationToken.None));
                    Assert.Equal(401, error.statusCode);
                    Assert.Empty(service.Calls);
                }
                // Secrets are planted before the next client is constructed, so that client starts
                // signed in.
                Credentials stored = folder.WriteSecrets();
                using (var client = new CloudClient(folder.Store, service.BaseUri, true))
                {
                    Assert.Equal(stored.refreshToken, client.Credentials.refreshToken);
                    bool invalidated = false;
                    client.AuthInvalidated += () => invalidated = true;
                    var error = await Assert.ThrowsAsync<ServiceException>(() => client.ListAllItemsAsync(CancellationToken.None));
                    // The listing's 401 forces one refresh; its refusal deletes the secrets.
                    Assert.Equal(401, error.statusCode);
                    // The listing is sent first, carrying the stored access token, and then one
                    // refresh carrying the refresh token; both get 401.
                    Assert.Equal(new[] { "/" + EncodedStringTable.Fo() + "files", "/" + EncodedStringTable.FO() + "auth/token" }, service.Calls.Select(call => call.Path));
                    Assert.Equal(EncodedStringTable.io() + " " + stored.accessToken, service.Calls[0].Headers["Authorization"]);
                    Assert.Equal(stored.refreshToken, Utilities.DeserializeJson<Dictionary<string, object>>(service.Calls[1].Body)["refreshToken"]);
                    Assert.True(invalidated);
                    // After the refusal the event has fired, the in-memory credentials are null,
                    // and the store has nothing left to load.
                    Assert.Null(client.Credentials);
                    Assert.Null(folder.Store.LoadSecrets());
                }
            }
        }

        [Fact]
        public async Task ListingRefusesAPageWithoutAValidGeneration()
        {
            using (var folder = new StoreFolder())
            using (var service = new LoopbackService(call => Json(new Dictionary<string, object> { { "Succeeded", true }, { "items", new object[0] }, { "generation", "g" }, { "nextCursor", "next" } })))
            {
                folder.WriteSecrets();
                using (var signedIn = new CloudClient(folder.Store, service.BaseUri, true))
                {
                    var error = await Assert.ThrowsAsync<ServiceException>(() => signedIn.ListAllItemsAsync(CancellationToken.None));
                    Assert.Equal("File cursor changed or is invalid.", error.description);
                    Assert.Equal("GET", service.Calls.Single().Method);
                }
            }
        }

        [Fact]
        public async Task UploadSendsBodyHashAndMetadataAndAFailedReplyIsRefused()
        {
            // The handler reads succeeded on each request, so flipping it makes the next reply
            // report failure.
            bool succeeded = true;
            using (var folder = new StoreFolder())
            using (var service = new LoopbackService(call => Json(new Dictionary<string, object> { { "Succeeded", succeeded }, { "Item", succeeded ? new Dictionary<string, object> { { "id", "item-1" }, { "etag", "e1" } } : null } })))
            {
                folder.WriteSecrets();
                string body = Path.Combine(folder.Folder, "body.txt");
                File.WriteAllText(body, "hello");
                using (var client = new CloudClient(folder.Store, service.BaseUri, true))
                {
                    // Metadata with an operation id, a parent id, a name and a kind; the null
                    // slots are serialized into the header as they are.
                    var metadata = new UploadRequest<string, string, string, string, string, string>("op-1", null, "parent-1", "a.txt", "file", null);
                    RemoteItem item = await client.UploadFileAsync(metadata, body, "hash-1", CancellationToken.None);
                    Assert.Equal("item-1", item.id);
                    var call = service.Calls.Single();
                    Assert.Equal("/" + EncodedStringTable.Fo() + EncodedStringTable.ih(), call.Path);
                    Assert.Equal("hello", call.Body);
                    Assert.StartsWith("application/pdf", call.Headers["Content-Type"]);
                    // The metadata rides base64url-encoded in its header (whose name here is only
                    // told apart from the hash header's by case).
                    string encoded = Utilities.ToBase64Url(Encoding.UTF8.GetBytes(Utilities.SerializeJson(metadata)));
                    Assert.Contains(encoded, call.Headers[EncodedStringTable.iI()]);
                    // The hash passed to UploadFileAsync travels in its own header.
                    Assert.Contains("hash-1", call.Headers[EncodedStringTable.ii()]);

                    succeeded = false;
                    // With Succeeded false, PostForItemAsync throws instead of returning a null
                    // item.
                    var error = await Assert.ThrowsAsync<ServiceException>(() => client.PostForItemAsync(new Dictionary<string, object>(), CancellationToken.None));
                    Assert.Equal(EncodedStringTable.@in(), error.description);
                }
            }
        }
    }

    [Collection("Secrets")]
    public class SecureStoreTests
    {
        /// <summary>
        /// Serializes any object to the file, so tests can write documents that the store did not
        /// produce itself.
        /// </summary>
        private static void Write(string path, object document) { File.WriteAllText(path, Utilities.SerializeJson(document)); }

        [Fact]
        public void DocumentLoadsFromPrimaryThenBackupAndRefusesNewerOrBrokenCopies()
        {
            using (var folder = new StoreFolder())
            {
                // A store without a document gives null rather than an exception.
                Assert.Null(folder.Store.LoadDocument());
                // The backup path is the document path with the table suffix appended.
                string backup = folder.Document + EncodedStringTable.bs();
                Write(folder.Document, new SyncState { accountId = "primary", root = "r" });
                // A document loaded from the primary is not marked applyingRemote.
                Assert.False(folder.Store.LoadDocument().applyingRemote);
                Assert.Equal("primary", folder.Store.LoadDocument().accountId);

                // A primary that does not parse gives way to the backup, which is marked as an
                // interrupted remote apply.
                File.WriteAllText(folder.Document, "not a document");
                Write(backup, new SyncState { accountId = "backup", root = "r" });
                SyncState loaded = folder.Store.LoadDocument();
                Assert.Equal("backup", loaded.accountId);
                Assert.True(loaded.applyingRemote);

                // A primary that parses but holds 3 under the table key is refused outright; the
                // backup still present is not used.
                Write(folder.Document, new Dictionary<string, object> { { EncodedStringTable.bA(), 3 } });
                Assert.Equal(EncodedStringTable.bU(), Assert.Throws<ServiceException>(() => folder.Store.LoadDocument()).description);

                File.WriteAllText(folder.Document, "not a document");
                // With the primary broken and the backup carrying schema 5, the backup is refused
                // with another description.
                Write(backup, new SyncState { schema = 5 });
                Assert.Equal(EncodedStringTable.bu(), Assert.Throws<ServiceException>(() => folder.Store.LoadDocument()).description);
            }
        }

        [Fact]
        public void SecretsAreReadBackAndADamagedFileIsRefusedAndSignOutDeletesThem()
        {
            using (var folder = new StoreFolder())
            {
                Credentials written = folder.WriteSecrets();
                // Secrets written outside the store with the same protection are read back by
                // LoadSecrets.
                Credentials read = folder.Store.LoadSecrets();
                Assert.Equal(written.refreshToken, read.refreshToken);
                Assert.Equal(written.accountId, read.accountId);
                string secrets = Path.Combine(folder.Store.RootDirectory, EncodedStringTable.bV());
                // The refresh token does not appear in the file's raw bytes read as UTF-8.
                Assert.DoesNotContain(written.refreshToken, Encoding.UTF8.GetString(File.ReadAllBytes(secrets)));

                // Three bytes that do not decrypt make LoadSecrets throw rather than return null.
                File.WriteAllBytes(secrets, new byte[] { 1, 2, 3 });
                Assert.Equal(EncodedStringTable.bW(), Assert.Throws<ServiceException>(() => folder.Store.LoadSecrets()).description);

                // A second file under another table name is removed by DeleteSecretFiles as well.
                File.WriteAllText(Path.Combine(folder.Store.RootDirectory, EncodedStringTable.bw()), "x");
                folder.Store.DeleteSecretFiles();
                Assert.False(File.Exists(secrets));
                Assert.False(File.Exists(Path.Combine(folder.Store.RootDirectory, EncodedStringTable.bw())));
            }
        }

        /// <summary>A seekable read-only stream that only reports a length.</summary>
        private sealed class SizedStream : MemoryStream
        {
            /// <summary>
            /// Length is overridden so that a large size can be reported without allocating it;
            /// CanWrite false makes the stream read-only.
            /// </summary>
            private readonly long length;
            internal SizedStream(long length) { this.length = length; }
            public override long Length => length;
            public override bool CanWrite => false;
        }

        [Fact]
        public void StagedBodiesMustBeBareNamedReadOnlyStreamsWithinTheSizeCap()
        {
            using (var folder = new StoreFolder())
            {
                string hash;
                // The four refusals are a name with a folder, a writable stream, and two sizes one
                // byte over a cap: 41943041 is 40 MiB plus one for a plain name, and 100663297 is
                // 96 MiB plus one for a name with the table suffix, so the cap depends on the
                // name.
                Assert.Equal(EncodedStringTable.bY(), Assert.Throws<ServiceException>(() => folder.Store.StoreStream(new SizedStream(1), Path.Combine("sub", "a.txt"), out hash)).description);
                Assert.Equal(EncodedStringTable.bY(), Assert.Throws<ServiceException>(() => folder.Store.StoreStream(new MemoryStream(new byte[1]), "a.txt", out hash)).description);
                Assert.Equal(EncodedStringTable.bZ(), Assert.Throws<ServiceException>(() => folder.Store.StoreStream(new SizedStream(41943041L), "a.txt", out hash)).description);
                Assert.Equal(EncodedStringTable.bZ(), Assert.Throws<ServiceException>(() => folder.Store.StoreStream(new SizedStream(100663297L), "a" + EncodedStringTable.by(), out hash)).description);
            }
        }

        [Fact]
        public void StoreRootIsOwnerOnlyAndMayNotBeALink()
        {
            using (var folder = new StoreFolder())
            {
                // Runs only under Mono on Unix; on other platforms the test asserts nothing.
                if (Type.GetType("Mono.Runtime") != null && Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    var stat = Process.Start(new ProcessStartInfo("stat", "-c %a \"" + folder.Store.RootDirectory + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
                    // Mode 700 means that only the owner may read, write or enter the store root.
                    Assert.Equal("700", stat.StandardOutput.ReadToEnd().Trim());
                    string link = Path.Combine(folder.Folder, "link");
                    // A symbolic link to an existing store root is refused when it is opened as a
                    // store.
                    Process.Start(new ProcessStartInfo("ln", "-s \"" + folder.Store.RootDirectory + "\" \"" + link + "\"") { UseShellExecute = false }).WaitForExit();
                    Assert.Equal(EncodedStringTable.BD(), Assert.Throws<ServiceException>(() => new SecureStore(link)).description);
                }
            }
        }
    }

    [Collection("Secrets")]
    public class SyncEngineTests
    {
        /// <summary>
        /// Relative path and remote id are both the given id, under a fresh random key, so two
        /// calls with one id give distinct keys.
        /// </summary>
        private static SyncNode Node(string remoteId) { return new SyncNode { key = Guid.NewGuid().ToString("N"), relative = remoteId, remote = new RemoteItem { id = remoteId } }; }

        [Fact]
        public void EngineRefusesAStateItCannotTrustBeforeTouchingTheFolder()
        {
            using (var folder = new StoreFolder())
            {
                folder.WriteSecrets("account-1");
                using (var client = new CloudClient(folder.Store, new Uri("http://127.0.0.1:9/"), true))
                {
                    string root = Path.Combine(folder.Folder, "root");
                    var badSchema = new SyncState { schema = 3, accountId = "account-1", root = root };
                    // Schema 3 is refused with its own description.
                    Assert.Equal(EncodedStringTable.Fq(), Assert.Throws<ServiceException>(() => new SyncEngine(folder.Store, client, badSchema, new FullSyncMode())).description);

                    // Two live nodes bound to one remote item, under different keys.
                    var duplicate = new SyncState { accountId = "account-1", root = root };
                    duplicate.nodes.Add(Node("item-1"));
                    duplicate.nodes.Add(Node("item-1"));
                    Assert.Equal(EncodedStringTable.bu(), Assert.Throws<ServiceException>(() => new SyncEngine(folder.Store, client, duplicate, new FullSyncMode())).description);

                    var otherAccount = new SyncState { accountId = "account-2", root = root };
                    // A state for account-2, while the stored secrets belong to account-1, is
                    // refused.
                    Assert.Equal(EncodedStringTable.Bt(), Assert.Throws<ServiceException>(() => new SyncEngine(folder.Store, client, otherAccount, new FullSyncMode())).description);

                    // None of the refusals created the sync root or saved a state document.
                    Assert.False(Directory.Exists(root));
                    Assert.False(File.Exists(folder.Document));
                }
            }
        }

        [Fact]
        public void StatusReporterMovesFinishedTransfersToRecentRows()
        {
            var journal = new ChangeJournal();
            // One pending entry for op-1 is set first; the other two lists are empty.
            journal.SetEntryLists(new[] { new CacheEntry("op-1", "a.txt", EncodedStringTable.Eq(), EncodedStringTable.aZ(), null, 0, DateTime.MinValue, 0, 0, DateTime.MinValue) }, new CacheEntry[0], new CacheEntry[0]);
            journal.ReportTransfer("op-1", "a.txt", EncodedStringTable.Eq(), 10, 20);
            journal.ReportTransfer("item-2", "b.txt", EncodedStringTable.ER(), 5, 20);
            // op-1 is listed twice, once from its entry and once for its transfer, while item-2
            // had no entry and appears once.
            Assert.Equal(new[] { "op-1", "op-1", "item-2" }, journal.GetSnapshot(-1L).Entries.Select(entry => entry.Key));

            journal.ReportTransfer("op-1", "a.txt", EncodedStringTable.Eq(), 20, 20);
            // Ending op-1 as succeeded and item-2 as failed leaves only op-1's entry row among the
            // entries, and op-1 moves to the recent rows.
            journal.EndTransfer("op-1", true, null, 0);
            journal.EndTransfer("item-2", false, null, 0);
            CacheSnapshot snapshot = journal.GetSnapshot(-1L);
            Assert.Equal(new[] { "op-1" }, snapshot.Entries.Select(entry => entry.Key));
            CacheEntry done = snapshot.RecentEntries.Single();
            Assert.Equal(EncodedStringTable.EN(), done.Status);
            // The finished transfer keeps its last reported offset, 20 of 20, so its offset equals
            // its size.
            Assert.Equal(20L, done.Offset);
            Assert.Equal(done.Offset, done.Size);
        }
    }
}

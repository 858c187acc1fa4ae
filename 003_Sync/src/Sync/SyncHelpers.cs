/*
 * Runs an end-to-end self-check of the sync stack against a loopback service. It signs in through
 * the device flow, then drives SyncEngine through a long fixed sequence of local file changes,
 * service-side edits and injected faults. After each step it asserts the resulting files, sync
 * state and service counters through Require. The post helper sends JSON commands that create,
 * edit, delete or fault items on the service, and engines and clients are repeatedly disposed and
 * rebuilt from the persisted store to show that state survives a restart. Passed check names
 * collect in Checks and provider messages in Errors, and RunAsync ends by writing a JSON summary
 * to the results path.
 */
using CloudSync;
using EncodedStringTables;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Sync
{
    /// <summary>
    /// Holds state in two static lists that are never cleared, so check names from earlier RunAsync
    /// calls in the same process stay in Checks.
    /// </summary>
    internal static class SyncHelpers
    {
        /// <summary>
        /// Mask used with a bitwise AND against File.GetAttributes: a nonzero result means the file
        /// has the Offline flag, the extra 0x400000 bit, or both, which the placeholder checks
        /// require after files arrive from the service or are unpinned.
        /// </summary>
        private const FileAttributes RecallAttributes = FileAttributes.Offline | (FileAttributes)0x400000;

        /// <summary>
        /// Names of passed checks in the order they passed; both the success and the failure
        /// summary include it, so a failed run shows how far it got.
        /// </summary>
        private static readonly List<string> Checks = new List<string>();
        /// <summary>
        /// Messages from CloudFilesProvider.LogHandler; the handler and the failure summary take
        /// the same lock on this list.
        /// </summary>
        private static readonly List<string> Errors = new List<string>();

        /// <summary>
        /// A false condition throws InvalidOperationException carrying the check name, which
        /// RunAsync's catch writes into the failure summary. A true condition records the name and
        /// prints it after a fixed prefix. The name is added only after the condition passes, so
        /// Checks never contains the failing step.
        /// </summary>
        private static void Require(bool condition, string name)
        {
            if (!condition) throw new InvalidOperationException(name);
            Checks.Add(name);
            Console.WriteLine(EncodedStringTable.Go() + name);
        }

        /// <summary>
        /// Returns the element after a flag: for args {"-a", "x"} and name "-a" it returns "x". A
        /// missing flag, or one in the last position, throws ArgumentException with the flag as
        /// message, and only the first occurrence is used because Array.IndexOf stops there.
        /// </summary>
        private static string GetArgument(string[] args, string name)
        {
            int index = Array.IndexOf(args, name);
            if (index < 0 || index + 1 >= args.Length) throw new ArgumentException(name);
            return args[index + 1];
        }

        /// <summary>
        /// Reads a file from a separate process: starts this same executable with the file path and
        /// a fresh result path in its arguments, waits up to 30 seconds, then parses the JSON the
        /// child wrote and returns the value under one key as a string.
        /// </summary>
        private static async Task<string> ReadViaChildProcessAsync(string filePath, string workDirectory)
        {
            // A new GUID in the file name keeps repeated calls in the same work directory from
            // overwriting each other's results.
            string resultPath = Path.Combine(workDirectory, EncodedStringTable.JO() + Utilities.NewGuidString() + EncodedStringTable.FS());
            // UseShellExecute false lets the running executable's path be started directly, and
            // CreateNoWindow keeps the child hidden.
            Process child = Process.Start(new ProcessStartInfo(Application.ExecutablePath,
                EncodedStringTable.ho() + filePath + EncodedStringTable.hP() + resultPath + EncodedStringTable.al())
            {
                UseShellExecute = false,
                CreateNoWindow = true
            });
            try
            {
                // WaitForExit blocks, so it runs on the thread pool; false means 30 seconds passed
                // with the child still running.
                if (!await Task.Run(() => child.WaitForExit(30000)))
                {
                    // The hung child is killed before the throw so it does not outlive the check.
                    child.Kill();
                    throw new TimeoutException(EncodedStringTable.Jo());
                }
                // A nonzero exit code fails even if a result file was written; the file is read
                // only after a clean exit.
                if (child.ExitCode != 0) throw new InvalidOperationException(EncodedStringTable.Jo());
            }
            finally { if (child != null) child.Dispose(); }
            // The file must exist and hold a JSON object with the expected key, or the read or the
            // lookup throws; Convert.ToString turns a null value into an empty string.
            return Convert.ToString(Utilities.DeserializeJson<Dictionary<string, object>>(File.ReadAllText(resultPath))[EncodedStringTable.hQ()]);
        }

        /// <summary>
        /// Returns 2 without contacting the service when the arguments fail the preconditions, 0
        /// when every check passes, and 1 when any step inside the main try throws. Exceptions from
        /// argument parsing or directory creation before that try reach the caller.
        /// </summary>
        internal static async Task<int> RunAsync(string[] args)
        {
            // Work directory, results file and service address all come from flags; a missing one
            // throws ArgumentException from GetArgument.
            string workDir = Path.GetFullPath(GetArgument(args, EncodedStringTable.hq()));
            string resultsPath = Path.GetFullPath(GetArgument(args, EncodedStringTable.Ce()));
            var baseUri = new Uri(GetArgument(args, EncodedStringTable.hR()));
            // Refuses with 2 unless the service is on a loopback address with the expected scheme,
            // the work directory's name starts with the expected prefix, and the directory is
            // absent or empty; an existing empty directory is reused.
            if (!baseUri.IsLoopback || baseUri.Scheme != EncodedStringTable.Fl() ||
                !Path.GetFileName(workDir).StartsWith(EncodedStringTable.CF(), StringComparison.Ordinal) ||
                (Directory.Exists(workDir) && Directory.EnumerateFileSystemEntries(workDir).Any()))
                return 2;
            Directory.CreateDirectory(workDir);

            // Declared outside the try so the finally at the end can dispose whatever engine and
            // client are current at the moment of failure.
            SyncEngine engine = null; CloudClient client = null;
            // Replaces any earlier static handler; every provider message is appended under a lock
            // on Errors and ends up in the failure summary.
            CloudFilesProvider.LogHandler = delegate(string message) { lock (Errors) { Errors.Add(message); } };
            // With redirects and cookies off, each command goes to exactly the URI built from
            // baseUri and carries nothing from earlier responses.
            var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
            HttpClient http = new HttpClient(handler);
            try
            {
                // Sends one command object as UTF-8 JSON to a fixed path under baseUri and returns
                // the response body parsed as a JSON object; statistics commands read their
                // counters from this dictionary by key.
                Func<object, Task<Dictionary<string, object>>> post = async body =>
                {
                    // The using block releases the response after its body has been read.
                    using (HttpResponseMessage response = await http.PostAsync(new Uri(baseUri, EncodedStringTable.kT()),
                        new StringContent(Utilities.SerializeJson(body), Encoding.UTF8, EncodedStringTable.Fn())))
                    {
                        return Utilities.DeserializeJson<Dictionary<string, object>>(await response.Content.ReadAsStringAsync());
                    }
                };
                try
                {
                    // The store keeps credentials and the sync document in a directory under the
                    // work directory; later steps reload state from it to simulate restarts.
                    var store = new SecureStore(Path.Combine(workDir, EncodedStringTable.hs()));
                    client = new CloudClient(store, baseUri, true);
                    // No user step is taken here, so the device flow has to complete from the
                    // service side before PollTokenAsync returns credentials.
                    DeviceAuthorization authorization = await client.StartDeviceFlowAsync(EncodedStringTable.JP(), CancellationToken.None);
                    Credentials credentials = await client.PollTokenAsync(authorization, CancellationToken.None);
                    // Checks the account bound to the credentials and that the store persisted the
                    // same refresh token the poll returned.
                    Require(credentials.accountId == EncodedStringTable.Jp() && store.LoadSecrets().refreshToken == credentials.refreshToken, EncodedStringTable.JQ());
                    // Reads one store file as UTF-8 text and requires that it not contain the
                    // refresh token as written, so the secret must be stored in transformed form.
                    Require(!Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(store.RootDirectory, EncodedStringTable.bV()))).Contains(credentials.refreshToken), EncodedStringTable.Jq());
                    // Kept so the forced refresh can be compared with the first token pair.
                    string firstRefreshToken = credentials.refreshToken;
                    // The true argument forces a refresh of tokens that were just issued; both the
                    // refresh and the access token must then differ from the first pair.
                    await client.EnsureFreshCredentialsAsync(CancellationToken.None, true);
                    Require(client.Credentials.refreshToken != firstRefreshToken && client.Credentials.accessToken != credentials.accessToken, EncodedStringTable.JR());
                    // A single ListAllItemsAsync call must return more than 1000 items.
                    Require((await client.ListAllItemsAsync(CancellationToken.None)).items.Count > 1000, EncodedStringTable.Jr());

                    // Creates new state for the same account with its sync root under the work
                    // directory; the first full run fills that root from the remote tree.
                    SyncState state = SyncEngine.CreateState(store, EncodedStringTable.Jp(), Path.Combine(workDir, EncodedStringTable.ht()), true);
                    engine = new SyncEngine(store, client, state, new FullSyncMode());
                    await engine.RunAsync(CancellationToken.None);
                    // notePath is reused by many later steps, each writing new text and checking
                    // how the engine handles the edit.
                    string notePath = Path.Combine(state.root, EncodedStringTable.JC());
                    Require(File.ReadAllText(notePath) == EncodedStringTable.JS(), EncodedStringTable.Js());
                    // Needs at least one top-level file matching a pattern and no two nodes whose
                    // relative paths differ only in letter case, since the comparison is ordinal
                    // and case-insensitive.
                    Require(Directory.GetFiles(state.root, EncodedStringTable.JT(), SearchOption.TopDirectoryOnly).Length >= 1 &&
                        state.nodes.Select(node => node.relative).Distinct(StringComparer.OrdinalIgnoreCase).Count() == state.nodes.Count, EncodedStringTable.Jt());
                    string conflictPath = Path.Combine(state.root, EncodedStringTable.JU());
                    string conflictText = File.ReadAllText(conflictPath);
                    // The conflict file must contain both marker strings after the first sync.
                    Require(conflictText.Contains(EncodedStringTable.Ju()) && conflictText.Contains(EncodedStringTable.JV()), EncodedStringTable.Jv());
                    File.WriteAllText(notePath, EncodedStringTable.JW());
                    await engine.RunAsync(CancellationToken.None);
                    // A plain local edit followed by one run must keep the local text and leave no
                    // queued operations, so the upload completed within that run.
                    Require(File.ReadAllText(notePath) == EncodedStringTable.JW() && state.operations.Count == 0, EncodedStringTable.Jw());
                    File.WriteAllText(conflictPath, conflictText.Replace(EncodedStringTable.JV(), EncodedStringTable.JX()));
                    await engine.RunAsync(CancellationToken.None);
                    // Single throws unless exactly one node has a remote kind equal to bI().
                    SyncNode conflictNode = state.nodes.Single(node => node.remote?.kind == EncodedStringTable.bI());
                    // After the local change, the node must no longer be pendingCanonical, the
                    // file's SHA-256 must equal the remote hash, the new text must be present, and
                    // a file with the same name must exist at some depth under the root subfolder.
                    Require(!conflictNode.pendingCanonical && Utilities.ComputeFileSha256Hex(conflictPath) == conflictNode.remote.sha256 &&
                        File.ReadAllText(conflictPath).Contains(EncodedStringTable.JX()) &&
                        Directory.GetFiles(Path.Combine(state.root, EncodedStringTable.BL()), EncodedStringTable.JU(), SearchOption.AllDirectories).Any(), EncodedStringTable.Jx());

                    // A new folder with one file; after the run the file's remote item must have a
                    // parentId.
                    string newFolder = Path.Combine(state.root, EncodedStringTable.JY());
                    Directory.CreateDirectory(newFolder);
                    File.WriteAllText(Path.Combine(newFolder, EncodedStringTable.Fj()), EncodedStringTable.Jy());
                    await engine.RunAsync(CancellationToken.None);
                    Require(state.nodes.Any(node => node.remote?.name == EncodedStringTable.Fj() && node.remote.parentId != null), EncodedStringTable.JZ());
                    string renamedFolder = Path.Combine(state.root, EncodedStringTable.Jb());
                    // Renaming the folder on disk must produce a folder node with the new remote
                    // name while the child file keeps its text.
                    Directory.Move(newFolder, renamedFolder);
                    await engine.RunAsync(CancellationToken.None);
                    Require(state.nodes.Any(node => node.folder && node.remote?.name == EncodedStringTable.Jb()) &&
                        File.ReadAllText(Path.Combine(renamedFolder, EncodedStringTable.Fj())) == EncodedStringTable.Jy(), EncodedStringTable.Jz());

                    SyncNode noteNode = state.nodes.Single(node => node.remote?.name == EncodedStringTable.JC());
                    // The service edits the note remotely and the local copy is edited before the
                    // engine runs, so both sides changed.
                    await post(new ContentEditCommand<string, string, string>(EncodedStringTable.jA(), noteNode.remote.id, EncodedStringTable.ja()));
                    File.WriteAllText(notePath, EncodedStringTable.Jc());
                    await engine.RunAsync(CancellationToken.None);
                    // Two runs before checking; afterwards the note must hold the remote text and
                    // some root file matching a pattern must hold the local text.
                    await engine.RunAsync(CancellationToken.None);
                    Require(File.ReadAllText(notePath) == EncodedStringTable.ja() &&
                        Directory.GetFiles(state.root, EncodedStringTable.jB()).Any(file => File.ReadAllText(file) == EncodedStringTable.Jc()), EncodedStringTable.jb());
                    // One counter from the statistics command must be positive after this
                    // sequence.
                    Dictionary<string, object> stats = await post(new ServiceCommand<string>(EncodedStringTable.jC()));
                    Require(Convert.ToInt32(stats[EncodedStringTable.jc()]) > 0, EncodedStringTable.jD());

                    // Arms a service fault; later steps post a FaultCommand with jf() before
                    // expecting calls to succeed again.
                    await post(new FaultCommand<string, string>(EncodedStringTable.jd(), EncodedStringTable.cm()));
                    File.WriteAllText(notePath, EncodedStringTable.jE());
                    // ServiceException is swallowed because this run is expected to fail; any
                    // other exception type ends the whole check.
                    try { await engine.RunAsync(CancellationToken.None); } catch (ServiceException) { }
                    // The failed run must leave an operation with action Eq() queued and the local
                    // text untouched.
                    Require(state.operations.Any(op => op.action == EncodedStringTable.Eq()) && File.ReadAllText(notePath) == EncodedStringTable.jE(), EncodedStringTable.je());
                    // Disposing engine and client and rebuilding from store.LoadDocument simulates
                    // a restart; the queued operation must come back from the persisted document.
                    engine.Dispose();
                    client.Dispose();
                    client = new CloudClient(store, baseUri, true);
                    state = store.LoadDocument();
                    engine = new SyncEngine(store, client, state, new FullSyncMode());
                    Require(state.operations.Count > 0, EncodedStringTable.jF());
                    await post(new FaultCommand<string, string>(EncodedStringTable.jd(), EncodedStringTable.jf()));
                    // Clears each operation's backoff so the next run retries at once instead of
                    // waiting for nextAttempt.
                    foreach (PendingOperation operation in state.operations) operation.nextAttempt = DateTime.MinValue;
                    await engine.RunAsync(CancellationToken.None);
                    Require(state.operations.Count == 0, EncodedStringTable.jG());

                    // After this fault the first Eq() operation must be marked started; its opId
                    // is kept to find it again.
                    await post(new FaultCommand<string, string>(EncodedStringTable.jd(), EncodedStringTable.jg()));
                    File.WriteAllText(notePath, EncodedStringTable.jH());
                    try { await engine.RunAsync(CancellationToken.None); } catch (ServiceException) { }
                    string startedOpId = state.operations.First(op => op.action == EncodedStringTable.Eq()).opId;
                    Require(state.operations.Any(op => op.opId == startedOpId && op.started), EncodedStringTable.jh());
                    foreach (PendingOperation operation in state.operations) operation.nextAttempt = DateTime.MinValue;
                    await engine.RunAsync(CancellationToken.None);
                    stats = await post(new ServiceCommand<string>(EncodedStringTable.jC()));
                    // After the retry one counter must be zero and another positive.
                    Require(Convert.ToInt32(stats[EncodedStringTable.jI()]) == 0 && Convert.ToInt32(stats[EncodedStringTable.ji()]) > 0, EncodedStringTable.jJ());

                    // A new file whose upload is interrupted; its opId, hash and body file are
                    // recorded before the next run.
                    string uploadPath = Path.Combine(state.root, EncodedStringTable.JD());
                    File.WriteAllText(uploadPath, EncodedStringTable.jj());
                    await post(new FaultCommand<string, string>(EncodedStringTable.jd(), EncodedStringTable.jg()));
                    try { await engine.RunAsync(CancellationToken.None); } catch (ServiceException) { }
                    PendingOperation upload = state.operations.Single(op => op.action == EncodedStringTable.Eq() && op.name == EncodedStringTable.JD());
                    string uploadOpId = upload.opId;
                    string uploadSha = upload.sha256;
                    string uploadBody = upload.bodyFile;
                    // Runs with the backoff still set; the check requires the operation unchanged,
                    // still started, with no remote id and the same name and local text.
                    await engine.RunAsync(CancellationToken.None);
                    Require(upload.started && upload.id == null && upload.opId == uploadOpId && upload.sha256 == uploadSha && upload.bodyFile == uploadBody &&
                        upload.name == EncodedStringTable.JD() && File.ReadAllText(uploadPath) == EncodedStringTable.jj(), EncodedStringTable.jK());
                    // Only this operation's backoff is cleared; afterwards the listing must hold
                    // exactly one item with the name, so the resumed upload made no duplicate, and
                    // no root file may match the leftover pattern.
                    upload.nextAttempt = DateTime.MinValue;
                    await engine.RunAsync(CancellationToken.None);
                    ItemPage page = await client.ListAllItemsAsync(CancellationToken.None);
                    Require(state.operations.Count == 0 && page.items.Count(item => item.name == EncodedStringTable.JD()) == 1 &&
                        !Directory.GetFiles(state.root, EncodedStringTable.jk()).Any(), EncodedStringTable.jL());

                    // A file is moved after its upload has been queued and interrupted.
                    string draftPath = Path.Combine(state.root, EncodedStringTable.Jd());
                    string movedPath = Path.Combine(state.root, EncodedStringTable.JE());
                    File.WriteAllText(draftPath, EncodedStringTable.jl());
                    await post(new FaultCommand<string, string>(EncodedStringTable.jd(), EncodedStringTable.jg()));
                    try { await engine.RunAsync(CancellationToken.None); } catch (ServiceException) { }
                    PendingOperation draftUpload = state.operations.Single(op => op.name == EncodedStringTable.Jd());
                    string draftOpId = draftUpload.opId;
                    string draftSha = draftUpload.sha256;
                    File.Move(draftPath, movedPath);
                    // The run with backoff still set must keep the operation's recorded name, opId
                    // and hash, and no two live nodes may share a remote id.
                    await engine.RunAsync(CancellationToken.None);
                    Require(draftUpload.opId == draftOpId && draftUpload.sha256 == draftSha && draftUpload.name == EncodedStringTable.Jd() &&
                        state.nodes.Where(node => !node.retired && node.remote != null).Select(node => node.remote.id).Distinct().Count() ==
                        state.nodes.Count(node => !node.retired && node.remote != null), EncodedStringTable.jM());
                    // After the retry and two runs, the queue must be empty and a live node must
                    // have both local path and remote name equal to the moved name, with the draft
                    // text kept.
                    draftUpload.nextAttempt = DateTime.MinValue;
                    await engine.RunAsync(CancellationToken.None);
                    await engine.RunAsync(CancellationToken.None);
                    Require(state.operations.Count == 0 && File.ReadAllText(movedPath) == EncodedStringTable.jl() &&
                        state.nodes.Any(node => !node.retired && node.relative == EncodedStringTable.JE() && node.remote?.name == EncodedStringTable.JE()), EncodedStringTable.jm());

                    // Like the draft case, but the retry meets a different fault after the move.
                    string rejectedPath = Path.Combine(state.root, EncodedStringTable.Je());
                    string acceptedPath = Path.Combine(state.root, EncodedStringTable.JF());
                    File.WriteAllText(rejectedPath, EncodedStringTable.jN());
                    await post(new FaultCommand<string, string>(EncodedStringTable.jd(), EncodedStringTable.jg()));
                    try { await engine.RunAsync(CancellationToken.None); } catch (ServiceException) { }
                    PendingOperation rejected = state.operations.Single(op => op.name == EncodedStringTable.Je());
                    string rejectedOpId = rejected.opId;
                    File.Move(rejectedPath, acceptedPath);
                    rejected.nextAttempt = DateTime.MinValue;
                    // Armed after the backoff is cleared and before the run, so the retry hits
                    // this fault instead of the earlier one.
                    await post(new FaultCommand<string, string>(EncodedStringTable.jd(), EncodedStringTable.jn()));
                    await engine.RunAsync(CancellationToken.None);
                    // The operation must keep its opId, have no remote id, record error cu(), and
                    // no node may carry the rejected name.
                    Require(rejected.opId == rejectedOpId && rejected.id == null && rejected.error == EncodedStringTable.cu() &&
                        state.nodes.All(node => node.remote?.name != EncodedStringTable.Je()), EncodedStringTable.jO());
                    // With faults cleared, two runs must empty the queue and leave exactly one
                    // live node named like the accepted file.
                    await post(new FaultCommand<string, string>(EncodedStringTable.jd(), EncodedStringTable.jf()));
                    rejected.nextAttempt = DateTime.MinValue;
                    await engine.RunAsync(CancellationToken.None);
                    await engine.RunAsync(CancellationToken.None);
                    Require(state.operations.Count == 0 && File.ReadAllText(acceptedPath) == EncodedStringTable.jN() &&
                        state.nodes.Count(node => !node.retired && node.remote?.name == EncodedStringTable.JF()) == 1, EncodedStringTable.jo());

                    // The service creates an item; after the run its local path under the root is
                    // the parent directory of lockedPath.
                    await post(new CreateItemCommand<string, string, string, string>(EncodedStringTable.jP(), EncodedStringTable.jp(), EncodedStringTable.bh(), EncodedStringTable.jQ()));
                    await engine.RunAsync(CancellationToken.None);
                    string lockedPath = Path.Combine(state.root, EncodedStringTable.jp(), EncodedStringTable.Jf());
                    string restoredPath = Path.Combine(state.root, EncodedStringTable.JG());
                    File.WriteAllText(lockedPath, EncodedStringTable.jq());
                    await engine.RunAsync(CancellationToken.None);
                    // The upload of the file written inside it stays queued with error fZ() and
                    // rejectionStatus 422.
                    PendingOperation denied = state.operations.Single(op => op.name == EncodedStringTable.Jf());
                    string deniedOpId = denied.opId;
                    Require(denied.error == EncodedStringTable.fZ() && denied.rejectionStatus == 422, EncodedStringTable.jR());
                    // Resetting rejectionStatus and saving before the restart lets the reloaded
                    // engine handle the operation again; the file is moved to the root while no
                    // engine is running.
                    denied.rejectionStatus = 0;
                    store.SaveDocument(state);
                    engine.Dispose();
                    File.Move(lockedPath, restoredPath);
                    // After reload, two runs must empty the queue, leave a live node at the root
                    // path with no remote parent, and leave a file named after the refused opId in
                    // a store subfolder.
                    state = store.LoadDocument();
                    engine = new SyncEngine(store, client, state, new FullSyncMode());
                    await engine.RunAsync(CancellationToken.None);
                    await engine.RunAsync(CancellationToken.None);
                    Require(state.operations.Count == 0 && File.ReadAllText(restoredPath) == EncodedStringTable.jq() &&
                        state.nodes.Any(node => !node.retired && node.relative == EncodedStringTable.JG() && node.remote?.parentId == null) &&
                        File.Exists(Path.Combine(store.RootDirectory, EncodedStringTable.fy(), deniedOpId + EncodedStringTable.FS())), EncodedStringTable.jr());

                    // JSON round trips give deep copies, so adding a duplicate node with a fresh
                    // key leaves the live state untouched.
                    SyncState tampered = Utilities.DeserializeJson<SyncState>(Utilities.SerializeJson(state));
                    SyncNode duplicate = Utilities.DeserializeJson<SyncNode>(Utilities.SerializeJson(tampered.nodes.First(node => !node.retired && node.remote != null)));
                    duplicate.key = Utilities.NewGuidString();
                    tampered.nodes.Add(duplicate);
                    // Hash of the stored document before the attempt; it must match afterwards, so
                    // the constructor writes nothing when it rejects the state.
                    string documentHash = Utilities.ComputeFileSha256Hex(Path.Combine(store.RootDirectory, EncodedStringTable.bt()));
                    bool duplicateRejected = false;
                    try
                    {
                        // Only the constructor is exercised; the instance is not kept.
                        new SyncEngine(store, client, tampered, new FullSyncMode());
                    }
                    catch (ServiceException ex)
                    {
                        // Counts as rejected only for a ServiceException with the expected
                        // description; any other exception escapes to the outer catch.
                        duplicateRejected = ex.description == EncodedStringTable.bu();
                    }
                    Require(duplicateRejected && Utilities.ComputeFileSha256Hex(Path.Combine(store.RootDirectory, EncodedStringTable.bt())) == documentHash &&
                        File.Exists(restoredPath), EncodedStringTable.jS());

                    // Repeats the interrupted-upload-then-move check for three fault kinds. For
                    // each, a file inside the service-created folder fails to upload, is moved to
                    // the root, and a second failing run must not rewrite the queued operation's
                    // opId, name, parent, body file or hash.
                    foreach (string fault in new string[] { EncodedStringTable.js(), EncodedStringTable.jT(), EncodedStringTable.jt() })
                    {
                        // The fault kind is embedded in the file name, so each iteration has its
                        // own file and its own queued operation.
                        string faultName = EncodedStringTable.jU() + fault + EncodedStringTable.Fa();
                        string faultPath = Path.Combine(state.root, EncodedStringTable.jp(), faultName);
                        string faultTarget = Path.Combine(state.root, EncodedStringTable.Jn() + fault + EncodedStringTable.Fa());
                        File.WriteAllText(faultPath, EncodedStringTable.ju() + fault);
                        await post(new FaultCommand<string, string>(EncodedStringTable.jd(), fault));
                        try { await engine.RunAsync(CancellationToken.None); } catch (ServiceException) { }
                        PendingOperation faulted = state.operations.Single(op => op.name == faultName);
                        string faultOpId = faulted.opId;
                        string faultBody = faulted.bodyFile;
                        string faultSha = faulted.sha256;
                        string faultParent = faulted.parentId;
                        File.Move(faultPath, faultTarget);
                        try { await engine.RunAsync(CancellationToken.None); } catch (ServiceException) { }
                        Require(faulted.opId == faultOpId && faulted.name == faultName && faulted.parentId == faultParent &&
                            faulted.bodyFile == faultBody && faulted.sha256 == faultSha, EncodedStringTable.jV() + fault + EncodedStringTable.jv());
                        await post(new FaultCommand<string, string>(EncodedStringTable.jd(), EncodedStringTable.jf()));
                        // If a fault cleared the client's credentials, a new device flow signs in
                        // again before the retry.
                        if (client.Credentials == null)
                        {
                            DeviceAuthorization reauthorization = await client.StartDeviceFlowAsync(EncodedStringTable.jW(), CancellationToken.None);
                            await client.PollTokenAsync(reauthorization, CancellationToken.None);
                        }
                        // After the backoff is cleared and two runs, the queue must be empty and
                        // the file must be a live root node with its text.
                        faulted.nextAttempt = DateTime.MinValue;
                        await engine.RunAsync(CancellationToken.None);
                        await engine.RunAsync(CancellationToken.None);
                        Require(state.operations.Count == 0 && File.ReadAllText(faultTarget) == EncodedStringTable.ju() + fault &&
                            state.nodes.Any(node => !node.retired && node.relative == EncodedStringTable.Jn() + fault + EncodedStringTable.Fa() && node.remote?.parentId == null),
                            EncodedStringTable.jV() + fault + EncodedStringTable.jw());
                    }

                    // The local file is written first, then the service creates a file with the
                    // same name and different text. After two runs the path must hold the service
                    // text, a file matching a pattern the local text, the queue must be empty and
                    // the store subfolder must hold a matching file.
                    string editedPath = Path.Combine(state.root, EncodedStringTable.jX());
                    File.WriteAllText(editedPath, EncodedStringTable.Jg());
                    await post(new CreateFileCommand<string, string, string>(EncodedStringTable.jP(), EncodedStringTable.jX(), EncodedStringTable.jx()));
                    await engine.RunAsync(CancellationToken.None);
                    await engine.RunAsync(CancellationToken.None);
                    Require(File.ReadAllText(editedPath) == EncodedStringTable.jx() &&
                        Directory.GetFiles(state.root, EncodedStringTable.jY()).Any(file => File.ReadAllText(file) == EncodedStringTable.Jg()) &&
                        state.operations.Count == 0 &&
                        Directory.GetFiles(Path.Combine(store.RootDirectory, EncodedStringTable.fy()), EncodedStringTable.jy()).Length != 0, EncodedStringTable.jZ());

                    string largeName = EncodedStringTable.jz();
                    string largePath = Path.Combine(state.root, largeName);
                    // 200000 ASCII characters written as UTF-8 without a byte order mark give a
                    // 200000-byte file, which the later Offset check relies on.
                    File.WriteAllText(largePath, new string('x', 200000));
                    string largeSha = Utilities.ComputeFileSha256Hex(largePath);
                    await post(new FaultCommand<string, string>(EncodedStringTable.jd(), EncodedStringTable.KA()));
                    // Only a ServiceException with status 503 is expected; any other failure ends
                    // the whole check.
                    try { await engine.RunAsync(CancellationToken.None); } catch (ServiceException ex) when (ex.statusCode == 503) { }
                    PendingOperation largeUpload = state.operations.Single(op => op.name == largeName);
                    // The status entry keyed by this opId must carry message el(), code 503 and a
                    // ModifiedUtc more than 60 seconds after now, and the stored body must still
                    // hash to the file's SHA-256.
                    CacheEntry retryEntry = engine.statusReporter.GetSnapshot(-1L).Entries.Single(entry => entry.Key == largeUpload.opId);
                    Require(retryEntry.Message == EncodedStringTable.el() && retryEntry.Code == 503 && retryEntry.ModifiedUtc > DateTime.UtcNow.AddSeconds(60d) &&
                        Utilities.ComputeFileSha256Hex(store.GetStoredPath(largeUpload.bodyFile)) == largeSha, EncodedStringTable.Ka());
                    stats = await post(new ServiceCommand<string>(EncodedStringTable.jC()));
                    // Counter read before a RequestSync run; it must stay the same and attempts
                    // must remain 1, so an explicit sync request does not start the upload before
                    // serverRetryAt.
                    int uploadCount = Convert.ToInt32(stats[EncodedStringTable.KB()]);
                    engine.RequestSync();
                    await engine.RunAsync(CancellationToken.None);
                    stats = await post(new ServiceCommand<string>(EncodedStringTable.jC()));
                    Require(Convert.ToInt32(stats[EncodedStringTable.KB()]) == uploadCount && largeUpload.attempts == 1, EncodedStringTable.Kb());
                    string largeOpId = largeUpload.opId;
                    // After restart, serverRetryAt must come back within 1 ms, with the same hash,
                    // and the status entry must be rebuilt with the same message.
                    engine.Dispose();
                    state = store.LoadDocument();
                    engine = new SyncEngine(store, client, state, new FullSyncMode());
                    PendingOperation reloaded = state.operations.Single(op => op.opId == largeOpId);
                    Require((reloaded.serverRetryAt - largeUpload.serverRetryAt).Duration() < TimeSpan.FromMilliseconds(1d) && reloaded.sha256 == largeSha &&
                        engine.statusReporter.GetSnapshot(-1L).Entries.Any(entry => entry.Key == largeOpId && entry.Message == retryEntry.Message), EncodedStringTable.KC());
                    // Moving serverRetryAt into the past lets the upload proceed; it must then
                    // leave the current entries and appear in RecentEntries with Offset and Size
                    // both 200000.
                    reloaded.serverRetryAt = DateTime.UtcNow.AddSeconds(-1d);
                    engine.RequestSync();
                    await engine.RunAsync(CancellationToken.None);
                    SyncNode largeNode = state.nodes.Single(node => node.remote?.name == largeName);
                    CacheSnapshot snapshot = engine.statusReporter.GetSnapshot(-1L);
                    Require(largeNode.remote.sha256 == largeSha && Utilities.ComputeFileSha256Hex(largePath) == largeSha &&
                        !snapshot.Entries.Any(entry => entry.Key == largeOpId) &&
                        snapshot.RecentEntries.Any(entry => entry.Key == largeOpId && entry.Kind == EncodedStringTable.Eq() && entry.Status == EncodedStringTable.EN() &&
                            entry.Offset == 200000L && entry.Size == entry.Offset), EncodedStringTable.Kc());

                    string downloadName = EncodedStringTable.KD();
                    // 180000 ASCII characters give 180000 UTF-8 bytes, matching the Size check;
                    // the downloaded file's hash must equal the hash of those bytes.
                    string downloadText = new string('y', 180000);
                    await post(new CreateFileCommand<string, string, string>(EncodedStringTable.jP(), downloadName, downloadText));
                    await engine.RunAsync(CancellationToken.None);
                    Require(Utilities.ComputeFileSha256Hex(Path.Combine(state.root, downloadName)) == Utilities.ComputeSha256Hex(Encoding.UTF8.GetBytes(downloadText)) &&
                        engine.statusReporter.GetSnapshot(-1L).RecentEntries.Any(entry => entry.Relative == downloadName && entry.Kind == EncodedStringTable.ER() &&
                            entry.Status == EncodedStringTable.EN() && entry.Size == 180000L && entry.Size == entry.Offset), EncodedStringTable.Kd());

                    // After a failed run, a second run inside the backoff must not add to the
                    // upload counter.
                    await post(new FaultCommand<string, string>(EncodedStringTable.jd(), EncodedStringTable.js()));
                    File.WriteAllText(notePath, EncodedStringTable.KE());
                    try { await engine.RunAsync(CancellationToken.None); } catch (ServiceException) { }
                    stats = await post(new ServiceCommand<string>(EncodedStringTable.jC()));
                    int blockedCount = Convert.ToInt32(stats[EncodedStringTable.KB()]);
                    await engine.RunAsync(CancellationToken.None);
                    stats = await post(new ServiceCommand<string>(EncodedStringTable.jC()));
                    Require(Convert.ToInt32(stats[EncodedStringTable.KB()]) == blockedCount, EncodedStringTable.Ke());
                    // Clears backoff and runs again without a check.
                    foreach (PendingOperation operation in state.operations) operation.nextAttempt = DateTime.MinValue;
                    await engine.RunAsync(CancellationToken.None);

                    // With this fault the note edit must stay queued and the local text kept; the
                    // next fault command and backoff reset let the queue drain.
                    await post(new FaultCommand<string, string>(EncodedStringTable.jd(), EncodedStringTable.KF()));
                    File.WriteAllText(notePath, EncodedStringTable.Jh());
                    try { await engine.RunAsync(CancellationToken.None); } catch (ServiceException) { }
                    Require(state.operations.Count > 0 && File.ReadAllText(notePath) == EncodedStringTable.Jh(), EncodedStringTable.Kf());
                    await post(new FaultCommand<string, string>(EncodedStringTable.jd(), EncodedStringTable.jf()));
                    foreach (PendingOperation operation in state.operations) operation.nextAttempt = DateTime.MinValue;
                    await engine.RunAsync(CancellationToken.None);

                    // After one run the new root file must hold the text from Kg() while the
                    // written text survives in a copy matching a pattern under the root subfolder.
                    string collisionPath = Path.Combine(state.root, EncodedStringTable.KG());
                    File.WriteAllText(collisionPath, EncodedStringTable.JH());
                    await engine.RunAsync(CancellationToken.None);
                    Require(File.ReadAllText(collisionPath) == EncodedStringTable.Kg() &&
                        Directory.GetFiles(Path.Combine(state.root, EncodedStringTable.BL()), EncodedStringTable.KH(), SearchOption.AllDirectories)
                            .Any(file => File.ReadAllText(file) == EncodedStringTable.JH()), EncodedStringTable.Kh());
                    // Looked up again among live nodes only; after the service deletes the note,
                    // the local file must be gone and its last text kept in a copy under the root
                    // subfolder.
                    noteNode = state.nodes.Single(node => !node.retired && node.remote?.name == EncodedStringTable.JC());
                    await post(new ItemCommand<string, string>(EncodedStringTable.KI(), noteNode.remote.id));
                    await engine.RunAsync(CancellationToken.None);
                    Require(!File.Exists(notePath) &&
                        Directory.GetFiles(Path.Combine(state.root, EncodedStringTable.BL()), EncodedStringTable.JC(), SearchOption.AllDirectories)
                            .Any(file => File.ReadAllText(file) == EncodedStringTable.Jh()), EncodedStringTable.Ki());
                    // Moving the renamed folder out of the root must leave its node in state,
                    // marked retired.
                    string outsidePath = Path.Combine(workDir, EncodedStringTable.KJ());
                    Directory.Move(renamedFolder, outsidePath);
                    await engine.RunAsync(CancellationToken.None);
                    Require(state.nodes.Any(node => node.remote?.name == EncodedStringTable.Jb() && node.retired), EncodedStringTable.Kj());

                    // This fault must leave the client without credentials while the new file
                    // stays and its upload remains queued.
                    await post(new FaultCommand<string, string>(EncodedStringTable.jd(), EncodedStringTable.jt()));
                    File.WriteAllText(Path.Combine(state.root, EncodedStringTable.KK()), EncodedStringTable.Kk());
                    try { await engine.RunAsync(CancellationToken.None); } catch (ServiceException) { }
                    Require(client.Credentials == null && state.operations.Count > 0 && File.Exists(Path.Combine(state.root, EncodedStringTable.KK())), EncodedStringTable.KL());
                    // Recovery needs a new client, a new device flow and state reloaded from the
                    // store; after clearing backoff one run must empty the queue.
                    engine.Dispose();
                    client.Dispose();
                    await post(new FaultCommand<string, string>(EncodedStringTable.jd(), EncodedStringTable.jf()));
                    client = new CloudClient(store, baseUri, true);
                    authorization = await client.StartDeviceFlowAsync(EncodedStringTable.Kl(), CancellationToken.None);
                    await client.PollTokenAsync(authorization, CancellationToken.None);
                    state = store.LoadDocument();
                    engine = new SyncEngine(store, client, state, new FullSyncMode());
                    foreach (PendingOperation operation in state.operations) operation.nextAttempt = DateTime.MinValue;
                    await engine.RunAsync(CancellationToken.None);
                    Require(state.operations.Count == 0, EncodedStringTable.KM());

                    // The hidden marker file is set to Normal so it can be rewritten with changed
                    // text; the next run must fail with a ServiceException carrying Bt().
                    string markerPath = Path.Combine(state.root, EncodedStringTable.Bk());
                    string markerText = File.ReadAllText(markerPath);
                    File.SetAttributes(markerPath, FileAttributes.Normal);
                    File.WriteAllText(markerPath, markerText.Replace(EncodedStringTable.Km(), EncodedStringTable.KN()));
                    bool markerRejected = false;
                    try
                    {
                        await engine.RunAsync(CancellationToken.None);
                    }
                    catch (ServiceException ex)
                    {
                        markerRejected = ex.description == EncodedStringTable.Bt();
                    }
                    // Text and Hidden attribute are restored before Require, so a failed check
                    // still leaves the marker as it was.
                    File.WriteAllText(markerPath, markerText);
                    File.SetAttributes(markerPath, FileAttributes.Hidden);
                    Require(markerRejected, EncodedStringTable.Kn());
                    // Persists applyingRemote as set; a fresh engine over the reloaded document
                    // must clear it during its run.
                    state.applyingRemote = true;
                    store.SaveDocument(state);
                    engine.Dispose();
                    engine = new SyncEngine(store, client, store.LoadDocument(), new FullSyncMode());
                    await engine.RunAsync(CancellationToken.None);
                    Require(!engine.syncState.applyingRemote, EncodedStringTable.KO());
                    await engine.PersistStateAsync();
                    engine.Dispose();
                    // Set to null so the final finally does not dispose this engine a second time.
                    engine = null;

                    // Placeholder checks run only with the extra flag; they use a second store and
                    // root driven by CloudFilesProvider instead of FullSyncMode.
                    if (Array.IndexOf(args, EncodedStringTable.Ko()) >= 0)
                    {
                        await post(new ServiceCommand<string>(EncodedStringTable.KP()));
                        var placeholderStore = new SecureStore(Path.Combine(workDir, EncodedStringTable.Kp()));
                        // Copies the current credentials into the new store so the second client
                        // starts signed in.
                        placeholderStore.SaveSecrets(client.Credentials);
                        CloudClient placeholderClient = new CloudClient(placeholderStore, baseUri, true);
                        try
                        {
                            // The false last argument differs from the first CreateState call.
                            SyncState placeholderState = SyncEngine.CreateState(placeholderStore, EncodedStringTable.Jp(), Path.Combine(workDir, EncodedStringTable.KQ()), false);
                            var provider = new CloudFilesProvider();
                            engine = new SyncEngine(placeholderStore, placeholderClient, placeholderState, provider);
                            await engine.RunAsync(CancellationToken.None);
                            string emptyPath = Path.Combine(placeholderState.root, EncodedStringTable.JI());
                            string replacedPath = Path.Combine(placeholderState.root, EncodedStringTable.Ji());
                            // An empty local file becomes the remote item whose identity is then
                            // borrowed.
                            File.WriteAllBytes(emptyPath, Array.Empty<byte>());
                            await engine.RunAsync(CancellationToken.None);
                            RemoteItem emptyRemote = placeholderState.nodes.Single(node => !node.retired && node.relative == EncodedStringTable.JI()).remote;
                            byte[] replacement = Encoding.UTF8.GetBytes(EncodedStringTable.Kq());
                            File.WriteAllBytes(replacedPath, replacement);
                            // Turns the full replacement file into a placeholder carrying the
                            // empty file's remote id and etag, then unpins it; the check needs the
                            // borrowed metadata, not hydrated, and a file identity distinct from
                            // the empty file.
                            provider.EnsurePlaceholder(placeholderState.root, EncodedStringTable.Ji(), emptyRemote);
                            provider.SetPinned(replacedPath, false);
                            RemoteItem replacedMetadata = provider.GetMetadata(replacedPath);
                            string replacementSha = Utilities.ComputeFileSha256Hex(replacedPath);
                            Require(replacedMetadata?.id == emptyRemote.id && replacedMetadata.etag == emptyRemote.etag && !provider.IsHydrated(replacedPath) &&
                                SafeFileOps.ReadFileIdentity(replacedPath) != SafeFileOps.ReadFileIdentity(emptyPath), EncodedStringTable.KR());
                            // The borrowed identity must be handled as a new upload: the operation
                            // is started with no remote id, and its stored body and the unchanged
                            // local bytes both hash to the replacement.
                            await post(new FaultCommand<string, string>(EncodedStringTable.jd(), EncodedStringTable.jg()));
                            try { await engine.RunAsync(CancellationToken.None); } catch (ServiceException) { }
                            PendingOperation replaceUpload = placeholderState.operations.SingleOrDefault(op => op.name == EncodedStringTable.Ji());
                            Require(replaceUpload != null && replaceUpload.started && replaceUpload.id == null && replaceUpload.action == EncodedStringTable.Eq() &&
                                replaceUpload.sha256 == replacementSha && Utilities.ComputeFileSha256Hex(placeholderStore.GetStoredPath(replaceUpload.bodyFile)) == replacementSha &&
                                File.ReadAllBytes(replacedPath).SequenceEqual(replacement), EncodedStringTable.Kr());
                            string replaceOpId = replaceUpload.opId;
                            // Persist, dispose and reload with a new provider so the upload
                            // resumes after a restart.
                            await engine.PersistStateAsync();
                            engine.Dispose();
                            placeholderState = placeholderStore.LoadDocument();
                            provider = new CloudFilesProvider();
                            engine = new SyncEngine(placeholderStore, placeholderClient, placeholderState, provider);
                            placeholderState.operations.Single(op => op.opId == replaceOpId).nextAttempt = DateTime.MinValue;
                            await engine.RunAsync(CancellationToken.None);
                            await engine.RunAsync(CancellationToken.None);
                            // The listing must show a new item with the replacement hash exactly
                            // once, the original empty item untouched with zero bytes, and each
                            // local path's metadata pointing at its own item.
                            page = await placeholderClient.ListAllItemsAsync(CancellationToken.None);
                            RemoteItem uploaded = page.items.Single(item => !item.trashed && item.name == EncodedStringTable.Ji());
                            RemoteItem original = page.items.Single(item => !item.trashed && item.name == EncodedStringTable.JI());
                            Require(uploaded.id != emptyRemote.id && uploaded.sha256 == replacementSha &&
                                page.items.Count(item => !item.trashed && item.sha256 == replacementSha) == 1 &&
                                original.id == emptyRemote.id && original.etag == emptyRemote.etag && original.bytes == 0L &&
                                provider.GetMetadata(replacedPath)?.id == uploaded.id && provider.GetMetadata(emptyPath)?.id == emptyRemote.id &&
                                File.ReadAllBytes(replacedPath).SequenceEqual(replacement) && placeholderState.operations.Count == 0, EncodedStringTable.KS());

                            // First non-folder node with remote kind bi() that can be written; it
                            // must be a placeholder with the expected reparse tag and a bit of
                            // RecallAttributes set.
                            SyncNode writableFile = placeholderState.nodes.First(node => !node.folder && node.remote?.kind == EncodedStringTable.bi() && node.remote.canWrite);
                            string writablePath = SafeFileOps.CombineUnderRoot(placeholderState.root, writableFile.relative);
                            Require(SafeFileOps.HasExpectedReparseTag(writablePath) && (File.GetAttributes(writablePath) & RecallAttributes) != 0, EncodedStringTable.Ks());
                            string foreignPath = Path.Combine(placeholderState.root, EncodedStringTable.JJ());
                            string aliasPath = Path.Combine(placeholderState.root, EncodedStringTable.Jj());
                            // A made-up remote item with a random id and a 64-character etag that
                            // the service never created.
                            RemoteItem foreign = new RemoteItem();
                            foreign.id = Utilities.NewGuidString();
                            foreign.etag = new string('e', 64);
                            foreign.kind = EncodedStringTable.bi();
                            File.WriteAllBytes(foreignPath, replacement);
                            provider.EnsurePlaceholder(placeholderState.root, EncodedStringTable.JJ(), foreign);
                            // A second placeholder points at the writable file's remote item;
                            // before the run the foreign one must be not hydrated and the alias
                            // hydrated.
                            provider.EnsurePlaceholder(placeholderState.root, EncodedStringTable.Jj(), writableFile.remote);
                            Require(!provider.IsHydrated(foreignPath) && provider.IsHydrated(aliasPath), EncodedStringTable.KT());
                            // One run must keep both placeholders' metadata, create no remote
                            // items with either name and queue nothing; both files are then
                            // deleted.
                            await engine.RunAsync(CancellationToken.None);
                            page = await placeholderClient.ListAllItemsAsync(CancellationToken.None);
                            Require(provider.GetMetadata(foreignPath)?.id == foreign.id && provider.GetMetadata(aliasPath)?.id == writableFile.remote.id &&
                                provider.IsHydrated(aliasPath) &&
                                page.items.All(item => item.name != EncodedStringTable.JJ() && item.name != EncodedStringTable.Jj()) &&
                                placeholderState.operations.Count == 0, EncodedStringTable.Kt());
                            File.Delete(foreignPath);
                            File.Delete(aliasPath);

                            // Same child-process read as ReadViaChildProcessAsync but with a fixed
                            // result file; the child must return non-empty content.
                            string childResultPath = Path.Combine(workDir, EncodedStringTable.KU());
                            Process child = Process.Start(new ProcessStartInfo(Application.ExecutablePath,
                                EncodedStringTable.ho() + writablePath + EncodedStringTable.hP() + childResultPath + EncodedStringTable.al())
                            {
                                UseShellExecute = false,
                                CreateNoWindow = true
                            });
                            try
                            {
                                if (!await Task.Run(() => child.WaitForExit(30000)))
                                {
                                    child.Kill();
                                    throw new TimeoutException(EncodedStringTable.Ku());
                                }
                                if (child.ExitCode != 0) throw new InvalidOperationException(EncodedStringTable.KV());
                            }
                            finally { if (child != null) child.Dispose(); }
                            Require(Convert.ToString(Utilities.DeserializeJson<Dictionary<string, object>>(File.ReadAllText(childResultPath))[EncodedStringTable.hQ()]).Length > 0, EncodedStringTable.Kv());
                            // A local write to the placeholder must sync within one run and keep
                            // its text.
                            File.WriteAllText(writablePath, EncodedStringTable.KW());
                            await engine.RunAsync(CancellationToken.None);
                            Require(File.ReadAllText(writablePath) == EncodedStringTable.KW() && engine.syncState.operations.Count == 0, EncodedStringTable.Kw());

                            // A local folder and file must be uploaded, and the folder must carry
                            // the expected reparse tag.
                            string placeholderFolder = Path.Combine(placeholderState.root, EncodedStringTable.KX());
                            Directory.CreateDirectory(placeholderFolder);
                            File.WriteAllText(Path.Combine(placeholderFolder, EncodedStringTable.JK()), EncodedStringTable.Kx());
                            await engine.RunAsync(CancellationToken.None);
                            Require(SafeFileOps.HasExpectedReparseTag(placeholderFolder) && placeholderState.nodes.Any(node => node.remote?.name == EncodedStringTable.JK()), EncodedStringTable.KY());

                            // A folder with one child is synced and both ids recorded; moving it
                            // out of the root must retire both nodes.
                            string treeFolder = Path.Combine(placeholderState.root, EncodedStringTable.Jk());
                            Directory.CreateDirectory(treeFolder);
                            File.WriteAllText(Path.Combine(treeFolder, EncodedStringTable.Ky()), EncodedStringTable.KZ());
                            await engine.RunAsync(CancellationToken.None);
                            SyncNode treeNode = placeholderState.nodes.Single(node => !node.retired && node.relative == EncodedStringTable.Jk());
                            SyncNode treeChild = placeholderState.nodes.Single(node => !node.retired && node.relative == EncodedStringTable.JL());
                            string treeId = treeNode.remote.id;
                            string treeChildId = treeChild.remote.id;
                            string parkedFolder = Path.Combine(workDir, EncodedStringTable.Kz());
                            Directory.Move(treeFolder, parkedFolder);
                            await engine.RunAsync(CancellationToken.None);
                            Require(treeNode.retired && treeChild.retired, EncodedStringTable.kA());
                            // retiredIdentityEtag is cleared and saved, the child is edited while
                            // parked, and after the move back two runs must revive both nodes
                            // under the old ids, not trashed, with the new text.
                            treeNode.retiredIdentityEtag = null;
                            treeChild.retiredIdentityEtag = null;
                            placeholderStore.SaveDocument(placeholderState);
                            File.WriteAllText(Path.Combine(parkedFolder, EncodedStringTable.Ky()), EncodedStringTable.ka());
                            Directory.Move(parkedFolder, treeFolder);
                            await engine.RunAsync(CancellationToken.None);
                            await engine.RunAsync(CancellationToken.None);
                            Require(!treeNode.retired && !treeChild.retired && !treeNode.remote.trashed && !treeChild.remote.trashed &&
                                treeNode.remote.id == treeId && treeChild.remote.id == treeChildId && placeholderState.operations.Count == 0 &&
                                File.ReadAllText(Path.Combine(treeFolder, EncodedStringTable.Ky())) == EncodedStringTable.ka(), EncodedStringTable.kB());

                            // A service-created file renamed locally must keep its remote id and
                            // placeholder etag, and a child process must read the service text.
                            await post(new CreateFileCommand<string, string, string>(EncodedStringTable.jP(), EncodedStringTable.Jl(), EncodedStringTable.kb()));
                            await engine.RunAsync(CancellationToken.None);
                            SyncNode trackedNode = placeholderState.nodes.Single(node => !node.retired && node.remote?.name == EncodedStringTable.Jl());
                            string trackedId = trackedNode.remote.id;
                            string trackedPath = SafeFileOps.CombineUnderRoot(placeholderState.root, trackedNode.relative);
                            string renamedTrackedPath = Path.Combine(placeholderState.root, EncodedStringTable.kC());
                            File.Move(trackedPath, renamedTrackedPath);
                            await engine.RunAsync(CancellationToken.None);
                            Require(trackedNode.remote.id == trackedId && provider.GetMetadata(renamedTrackedPath).etag == trackedNode.remote.etag &&
                                await ReadViaChildProcessAsync(renamedTrackedPath, workDir) == EncodedStringTable.kb(), EncodedStringTable.kc());
                            // Changing the extension must queue an operation with action fS() and
                            // error Da(); moving it back must empty the queue and keep the etag
                            // and content.
                            string parkedTrackedPath = Path.ChangeExtension(renamedTrackedPath, EncodedStringTable.Ij());
                            File.Move(renamedTrackedPath, parkedTrackedPath);
                            await engine.RunAsync(CancellationToken.None);
                            Require(placeholderState.operations.Any(op => op.action == EncodedStringTable.fS() && op.error == EncodedStringTable.Da()), EncodedStringTable.kD());
                            File.Move(parkedTrackedPath, renamedTrackedPath);
                            await engine.RunAsync(CancellationToken.None);
                            Require(placeholderState.operations.Count == 0 && provider.GetMetadata(renamedTrackedPath).etag == trackedNode.remote.etag &&
                                await ReadViaChildProcessAsync(renamedTrackedPath, workDir) == EncodedStringTable.kb(), EncodedStringTable.kd());
                            // Scan before moving the file into the placeholder folder; afterwards
                            // its remote parent must be set and etag and content kept.
                            await engine.ScanAsync(CancellationToken.None);
                            string nestedTrackedPath = Path.Combine(placeholderFolder, EncodedStringTable.kC());
                            File.Move(renamedTrackedPath, nestedTrackedPath);
                            await engine.RunAsync(CancellationToken.None);
                            Require(trackedNode.remote.id == trackedId && trackedNode.remote.parentId != null &&
                                provider.GetMetadata(nestedTrackedPath).etag == trackedNode.remote.etag &&
                                await ReadViaChildProcessAsync(nestedTrackedPath, workDir) == EncodedStringTable.kb(), EncodedStringTable.kE());
                            await engine.ScanAsync(CancellationToken.None);
                            // Rename, move to the root with a null parent and content edit are
                            // posted together; one run must apply all three to the same local
                            // file.
                            await post(new RenameCommand<string, string, string>(EncodedStringTable.ke(), trackedId, EncodedStringTable.kF()));
                            await post(new MoveCommand<string, string, string>(EncodedStringTable.kf(), trackedId, null));
                            await post(new ContentEditCommand<string, string, string>(EncodedStringTable.jA(), trackedId, EncodedStringTable.kG()));
                            await engine.RunAsync(CancellationToken.None);
                            trackedPath = SafeFileOps.CombineUnderRoot(placeholderState.root, trackedNode.relative);
                            Require(trackedNode.relative == EncodedStringTable.kF() && provider.GetMetadata(trackedPath).etag == trackedNode.remote.etag &&
                                await ReadViaChildProcessAsync(trackedPath, workDir) == EncodedStringTable.kG(), EncodedStringTable.kg());
                            // A plain File.Copy of the placeholder must become its own remote item
                            // with a new id and the copied text.
                            string copyPath = Path.Combine(placeholderState.root, EncodedStringTable.JM());
                            File.Copy(trackedPath, copyPath, false);
                            await engine.RunAsync(CancellationToken.None);
                            SyncNode copyNode = placeholderState.nodes.Single(node => !node.retired && node.relative == EncodedStringTable.JM());
                            Require(copyNode.remote.id != trackedId && provider.GetMetadata(copyPath).id == copyNode.remote.id &&
                                File.ReadAllText(copyPath) == EncodedStringTable.kG(), EncodedStringTable.kH());

                            // Two 100-character folder names push the path past 260 characters,
                            // which the check requires; the file must still be a placeholder
                            // mapped to its node.
                            string longFolder = Path.Combine(placeholderState.root, new string('a', 100));
                            string longParent = Path.Combine(longFolder, new string('b', 100));
                            string longPath = Path.Combine(longParent, EncodedStringTable.Fj());
                            Directory.CreateDirectory(longParent);
                            File.WriteAllText(longPath, EncodedStringTable.kh());
                            await engine.RunAsync(CancellationToken.None);
                            SyncNode longNode = placeholderState.nodes.Single(node => !node.retired && SafeFileOps.CombineUnderRoot(placeholderState.root, node.relative) == longPath);
                            Require(longPath.Length > 260 && SafeFileOps.HasExpectedReparseTag(longPath) && provider.GetMetadata(longPath).id == longNode.remote.id, EncodedStringTable.kI());
                            await engine.ScanAsync(CancellationToken.None);
                            // The long path must be readable from a child process and keep its id
                            // and text after the outer folder is moved.
                            Require(await ReadViaChildProcessAsync(longPath, workDir) == EncodedStringTable.kh(), EncodedStringTable.ki());
                            string movedLongFolder = Path.Combine(placeholderState.root, new string('c', 100));
                            Directory.Move(longFolder, movedLongFolder);
                            await engine.RunAsync(CancellationToken.None);
                            longPath = Path.Combine(movedLongFolder, new string('b', 100), EncodedStringTable.Fj());
                            Require(provider.GetMetadata(longPath).id == longNode.remote.id && File.ReadAllText(longPath) == EncodedStringTable.kh(), EncodedStringTable.kJ());
                            // Restart with a new provider; the tracked file's placeholder etag
                            // must still match its node.
                            await engine.PersistStateAsync();
                            engine.Dispose();
                            placeholderState = placeholderStore.LoadDocument();
                            provider = new CloudFilesProvider();
                            engine = new SyncEngine(placeholderStore, placeholderClient, placeholderState, provider);
                            await engine.RunAsync(CancellationToken.None);
                            trackedNode = placeholderState.nodes.Single(node => !node.retired && node.remote?.id == trackedId);
                            Require(provider.GetMetadata(SafeFileOps.CombineUnderRoot(placeholderState.root, trackedNode.relative)).etag == trackedNode.remote.etag, EncodedStringTable.kj());

                            // SyncAsync(true) must pin every file node; after SyncAsync(false) and
                            // a scan the writable file must again have a bit of RecallAttributes
                            // set.
                            await engine.SyncAsync(true, CancellationToken.None);
                            Require(placeholderState.nodes.Where(node => !node.folder).All(node => node.pinned), EncodedStringTable.kK());
                            await engine.SyncAsync(false, CancellationToken.None);
                            await engine.ScanAsync(CancellationToken.None);
                            Require((File.GetAttributes(writablePath) & RecallAttributes) != 0, EncodedStringTable.kk());
                            // The first of two service-created files must arrive with a bit of
                            // RecallAttributes set; the service then edits it and deletes the
                            // second, and one run follows with no check.
                            await post(new CreateFileCommand<string, string, string>(EncodedStringTable.jP(), EncodedStringTable.Jm(), EncodedStringTable.kL()));
                            await post(new CreateFileCommand<string, string, string>(EncodedStringTable.jP(), EncodedStringTable.JN(), EncodedStringTable.kl()));
                            await engine.RunAsync(CancellationToken.None);
                            SyncNode changedNode = placeholderState.nodes.Single(node => !node.retired && node.remote?.name == EncodedStringTable.Jm());
                            SyncNode removedNode = placeholderState.nodes.Single(node => !node.retired && node.remote?.name == EncodedStringTable.JN());
                            Require((File.GetAttributes(SafeFileOps.CombineUnderRoot(placeholderState.root, changedNode.relative)) & RecallAttributes) != 0, EncodedStringTable.kM());
                            await post(new ContentEditCommand<string, string, string>(EncodedStringTable.jA(), changedNode.remote.id, EncodedStringTable.km()));
                            await post(new ItemCommand<string, string>(EncodedStringTable.KI(), removedNode.remote.id));
                            await engine.RunAsync(CancellationToken.None);

                            // A placeholder for a made-up 3-byte remote item under a nested path
                            // is created directly through the provider.
                            string strayRelative = EncodedStringTable.kN();
                            string strayPath = SafeFileOps.CombineUnderRoot(placeholderState.root, strayRelative);
                            Directory.CreateDirectory(Path.GetDirectoryName(strayPath));
                            RemoteItem stray = new RemoteItem();
                            stray.id = Utilities.NewGuidString();
                            stray.etag = new string('d', 64);
                            stray.name = EncodedStringTable.kn();
                            stray.kind = EncodedStringTable.bi();
                            stray.bytes = 3L;
                            provider.EnsurePlaceholder(placeholderState.root, strayRelative, stray);
                            bool firstRunFailed = false;
                            try
                            {
                                await engine.RunAsync(true, CancellationToken.None);
                            }
                            catch (ServiceException)
                            {
                                firstRunFailed = true;
                            }
                            // RunAsync(true, ...) must fail with a ServiceException while keeping
                            // credentials and leaving the root pinned.
                            Require(firstRunFailed && placeholderClient.Credentials != null && provider.IsPinned(placeholderState.root), EncodedStringTable.kO());
                            // Metadata on the stray placeholder must update before the next fault
                            // is armed.
                            Require(provider.TryUpdateMetadata(strayPath, stray), EncodedStringTable.ko());
                            await post(new FaultCommand<string, string>(EncodedStringTable.jd(), EncodedStringTable.kP()));
                            bool secondRunFailed = false;
                            try
                            {
                                await engine.RunAsync(true, CancellationToken.None);
                            }
                            catch (ServiceException)
                            {
                                secondRunFailed = true;
                            }
                            // The second failure must mark the state unregistered, keep
                            // credentials, and leave the writable file as a plain file with its
                            // text.
                            Require(secondRunFailed && placeholderState.unregistered && placeholderClient.Credentials != null &&
                                !SafeFileOps.HasExpectedReparseTag(writablePath) && File.ReadAllText(writablePath) == EncodedStringTable.KW(), EncodedStringTable.kp());
                            await engine.PersistStateAsync();
                            engine.Dispose();
                            // After reload the state stays unregistered, the root is unpinned and
                            // Status equals DB().
                            placeholderState = placeholderStore.LoadDocument();
                            provider = new CloudFilesProvider();
                            engine = new SyncEngine(placeholderStore, placeholderClient, placeholderState, provider);
                            await engine.RunAsync(CancellationToken.None);
                            Require(placeholderState.unregistered && !provider.IsPinned(placeholderState.root) && engine.Status == EncodedStringTable.DB(), EncodedStringTable.kQ());
                            // With faults cleared, RunAsync(true, ...) must keep the plain file
                            // with its text and end with no credentials.
                            await post(new FaultCommand<string, string>(EncodedStringTable.jd(), EncodedStringTable.jf()));
                            await engine.RunAsync(true, CancellationToken.None);
                            Require(File.Exists(writablePath) && !SafeFileOps.HasExpectedReparseTag(writablePath) &&
                                File.ReadAllText(writablePath) == EncodedStringTable.KW() && placeholderClient.Credentials == null, EncodedStringTable.kq());
                            engine.Dispose();
                            engine = null;
                        }
                        finally { if (placeholderClient != null) placeholderClient.Dispose(); }
                    }

                    // Success summary with the collected checks and whether the placeholder
                    // section ran.
                    File.WriteAllText(resultsPath, Utilities.SerializeJson(new SyncSummary<bool, List<string>, bool, bool, bool, bool, bool, bool>(
                        true, Checks, true, true, true, Array.IndexOf(args, EncodedStringTable.Ko()) >= 0, false, false)));
                    return 0;
                }
                catch (Exception ex)
                {
                    // Failure summary with the checks passed so far, exception type and message,
                    // and provider messages; the lock keeps LogHandler from adding to Errors while
                    // it is serialized.
                    lock (Errors) File.WriteAllText(resultsPath, Utilities.SerializeJson(new FailureSummary<bool, List<string>, string, List<string>, bool, bool>(
                        false, Checks, ex.GetType().Name + EncodedStringTable.ez() + ex.Message, Errors, false, false)));
                    return 1;
                }
                finally
                {
                    // Disposes the current engine and client; sections that dispose their own
                    // engine set it to null first.
                    if (engine != null) engine.Dispose();
                    if (client != null) client.Dispose();
                }
            }
            finally
            {
                // The HTTP client outlives the inner try so commands stay usable until the summary
                // is written.
                if (http != null) http.Dispose();
            }
        }
    }
}

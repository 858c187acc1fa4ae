/*
 * Drives an end-to-end run of the sync engine against a loopback server and records which stages
 * pass. RunAsync checks its arguments and seeds a secure store from a session read on standard
 * input. It then keeps changing the local root or the server and calls engine.RunAsync, checking
 * node, operation and file state after each round. Separate copies of the same executable are
 * started with an input path and an output path so files are read from another process. The shared
 * steps list goes into the result file on success or failure, so it shows how far the run got.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CloudSync;
using EncodedStringTables;
namespace Sync;
internal static class SyncRunner
{
  /// <summary>
  /// Returns the token right after the first exact match of name. If name is absent or is the last
  /// token, it throws ArgumentException carrying name. For example, {"a","x","b"} with name "b"
  /// gives index 2, and 3 &gt;= 3, so it throws.
  /// </summary>
  private static string GetArgument(string[] args, string name)
  {
    int index = Array.IndexOf(args, name);
    if (index < 0 || index + 1 >= args.Length) throw new ArgumentException(name);
    return args[index + 1];
  }
  /// <summary>
  /// Parses json as nested dictionaries: a top-level object, a body under one key, and a header and
  /// an entries list inside the body. Any missing key throws KeyNotFoundException and any wrong
  /// shape throws InvalidCastException, so those failures surface before the value checks.
  /// </summary>
  private static void VerifyDocument(string json, string expected)
  {
    Dictionary<string, object> document = Utilities.DeserializeJson<Dictionary<string, object>>(json),
      body = (Dictionary<string, object>)document[EncodedStringTable.bI()],
      header = (Dictionary<string, object>)body[EncodedStringTable.ep()];
    IList entries = (IList)body[EncodedStringTable.eQ()];
    Dictionary<string, object> entry = (Dictionary<string, object>)entries[0];
    // All conditions must hold together: fixed string values at each level, a version field equal
    // to 1, and exactly one entry. The one substring test takes the caller's expected text, so the
    // same check serves the document before and after it is edited.
    if (Convert.ToString(document[EncodedStringTable.eq()]) != EncodedStringTable.eR() ||
      Convert.ToInt32(document[EncodedStringTable.er()]) != 1 ||
      Convert.ToString(body[EncodedStringTable.eS()]) != EncodedStringTable.es() ||
      !Convert.ToString(body[EncodedStringTable.eT()]).Contains(expected) ||
      Convert.ToString(header[EncodedStringTable.et()]) != EncodedStringTable.eU() ||
      Convert.ToString(header[EncodedStringTable.eT()]) != EncodedStringTable.eu() ||
      entries.Count != 1 ||
      Convert.ToString(entry[EncodedStringTable.eV()]) != EncodedStringTable.ev() ||
      Convert.ToString(entry[EncodedStringTable.eW()]) != EncodedStringTable.ew())
      throw new InvalidOperationException(EncodedStringTable.eX());
  }
  /// <summary>
  /// Starts this executable with inputPath and a fresh output file, waits up to 30 seconds, then
  /// returns one field from the JSON that the child wrote. It is used to read a file's contents
  /// from outside the engine's own process.
  /// </summary>
  private static async Task<string> RunProcessAsync(string inputPath, string outputDirectory)
  {
    // A new GUID in each output name keeps repeated calls in the same work directory from reading
    // an earlier child's result.
    string outputPath = Path.Combine(outputDirectory, EncodedStringTable.hO() + Utilities.NewGuidString() + EncodedStringTable.FS());
    Process process = Process.Start(new ProcessStartInfo(Application.ExecutablePath, EncodedStringTable.ho() + inputPath + EncodedStringTable.hP() + outputPath + EncodedStringTable.al()) { UseShellExecute = false, CreateNoWindow = true });
    try
    {
      // WaitForExit runs on a pool thread so the caller's await is not blocked. A false result
      // means the 30-second limit passed.
      if (!await Task.Run(() => process.WaitForExit(30000)))
      {
        process.Kill();
        throw new TimeoutException(EncodedStringTable.hp());
      }
      // A nonzero exit is reported with the same message as a timeout, so only the exception type
      // tells the two apart.
      if (process.ExitCode != 0) throw new
        InvalidOperationException(EncodedStringTable.hp());
    }
    finally { process?.Dispose(); }
    // The output file is read after the process is disposed. If the child exited 0 without writing
    // it, ReadAllText throws and the caller's stage fails.
    return
      Convert.ToString(Utilities.DeserializeJson<Dictionary<string, object>>(File.ReadAllText(outputPath))[EncodedStringTable.hQ()]);
  }
  /// <summary>
  /// Returns 2 when the arguments are rejected, without writing a result file. It returns 0 after
  /// every stage passes and writes a summary. Any exception inside the try writes a failure record
  /// with the steps reached so far, plus the exception type and message, and returns 1.
  /// </summary>
  internal static async Task<int> RunAsync(string[] args)
  {
    // These argument lookups sit outside the try, so a missing argument throws out of RunAsync
    // instead of producing a result file.
    string workDirectory = Path.GetFullPath(GetArgument(args, EncodedStringTable.hq())), resultPath = Path.GetFullPath(GetArgument(args, EncodedStringTable.Ce()));
    // All guards run before anything is created. The server must be loopback with one fixed
    // scheme, and the work directory name must start with a fixed prefix (ordinal compare). The
    // directory must be missing or empty.
    Uri serverUri = new Uri(GetArgument(args, EncodedStringTable.hR())); if (!serverUri.IsLoopback || serverUri.Scheme != EncodedStringTable.Fl() || !Path.GetFileName(workDirectory).StartsWith(EncodedStringTable.CF(), StringComparison.Ordinal) || Directory.Exists(workDirectory) && Directory.EnumerateFileSystemEntries(workDirectory).Any()) return 2;
    // engine is declared outside the try so the finally block can dispose it if a stage throws
    // midway.
    Directory.CreateDirectory(workDirectory); List<string> steps = new(); SyncEngine? engine = null;
    try
    {
      // The whole of standard input is one JSON session, and its User dictionary must hold both
      // keys read below.
      AuthSession session = Utilities.DeserializeJson<AuthSession>(Console.In.ReadToEnd());
      // expiresAt is absolute UTC time. An expiresIn of 3600 gives one hour from the moment this
      // runs.
      Credentials credentials = new()
      {
        accountId = Convert.ToString(session.User[EncodedStringTable.hr()]),
        email = Convert.ToString(session.User[EncodedStringTable.hS()]),
        deviceId = session.deviceId,
        accessToken = session.accessToken,
        refreshToken = session.refreshToken,
        expiresAt = DateTime.UtcNow.AddSeconds(session.expiresIn)
      };
      // Secrets are saved before the client is built because the client reads credentials from
      // this store.
      SecureStore store = new(Path.Combine(workDirectory, EncodedStringTable.hs())); store.SaveSecrets(credentials);
      using (CloudClient client = new(store, serverUri, true))
      {
        // A refresh is forced first. The step is recorded only if it succeeds.
        await client.EnsureFreshCredentialsAsync(CancellationToken.None, true); steps.Add(EncodedStringTable.hT());
        SyncState state = SyncEngine.CreateState(store, credentials.accountId, Path.Combine(workDirectory, EncodedStringTable.ht()), false);
        CloudFilesProvider provider = new(); engine = new(store, client, state, provider);
        // The first sync must produce at least two nodes, and one of them must be of the document
        // kind.
        await engine.RunAsync(CancellationToken.None); if (state.nodes.Count < 2 || !state.nodes.Any(static node => node.remote.kind == EncodedStringTable.bI())) throw new InvalidOperationException(EncodedStringTable.hU());
        steps.Add(EncodedStringTable.hu());
        // First throws InvalidOperationException if no node of either kind exists, and the outer
        // catch turns that into a failure record.
        SyncNode fileNode = state.nodes.First(static node => node.remote.kind == EncodedStringTable.bi()), documentNode = state.nodes.First(static node => node.remote.kind == EncodedStringTable.bI());
        string filePath = SafeFileOps.CombineUnderRoot(state.root, fileNode.relative), documentPath = SafeFileOps.CombineUnderRoot(state.root, documentNode.relative), openResultPath = Path.Combine(workDirectory, EncodedStringTable.hV());
        // Same child-process pattern as RunProcessAsync, but its output file is never parsed.
        // Success is judged by reading filePath directly afterwards.
        Process process = Process.Start(new ProcessStartInfo(Application.ExecutablePath, EncodedStringTable.ho() + filePath + EncodedStringTable.hP() + openResultPath + EncodedStringTable.al()) { UseShellExecute = false, CreateNoWindow = true });
        try
        {
          if (!await Task.Run(() => process.WaitForExit(30000))) { process.Kill(); throw new
              TimeoutException(EncodedStringTable.hv()); }
          if (process.ExitCode != 0) throw new
            InvalidOperationException(EncodedStringTable.hv());
        }
        finally { process?.Dispose(); }
        if (!File.ReadAllText(filePath).Contains(EncodedStringTable.hW())) throw new
          InvalidOperationException(EncodedStringTable.hw());
        // Edit-upload stage: the local file is overwritten and synced, then the server copy is
        // downloaded and must match the new text exactly.
        steps.Add(EncodedStringTable.hX()); File.WriteAllText(filePath, EncodedStringTable.hx());
        await engine.RunAsync(CancellationToken.None);
        if (File.ReadAllText(await client.DownloadFileAsync(fileNode.remote, CancellationToken.None, false, null)) !=
          EncodedStringTable.hx()) throw new InvalidOperationException(EncodedStringTable.hY()); steps.Add(EncodedStringTable.hy());
        string pendingPath = Path.Combine(state.root, EncodedStringTable.hl());
        // The server must accept this POST first, since EnsureSuccessStatusCode throws on a
        // non-success status and ends the run.
        File.WriteAllText(pendingPath, EncodedStringTable.hZ());
        using (HttpClient http = new())
        using (HttpResponseMessage response = await http.PostAsync(new Uri(serverUri, EncodedStringTable.hz()), new StringContent(Utilities.SerializeJson(new
            NamedAction<string, string>(EncodedStringTable.IA(), EncodedStringTable.hl())), Encoding.UTF8, EncodedStringTable.Fn())))
          response.EnsureSuccessStatusCode();
        // Only a ServiceException with that exact description is swallowed; any other error fails
        // the stage.
        try { await engine.RunAsync(CancellationToken.None); } catch (ServiceException
          serviceError) when (serviceError.description == EncodedStringTable.cm()) { }
        // Single demands exactly one queued operation of this action for the file name, so zero or
        // a duplicate throws.
        PendingOperation upload = state.operations.Single(static operation => operation.action == EncodedStringTable.Eq() && operation.name ==
          EncodedStringTable.hl());
        // These fields are captured so the next check can prove the retry reuses the same
        // operation rather than queuing a new one. The null-forgiving operators suppress warnings
        // only, not runtime nulls.
        string opId = upload.opId!, sha256 = upload.sha256!, bodyFile = upload.bodyFile!;
        // After another round the operation must be started and still have no id. Its opId, hash,
        // body file and name must be unchanged, and the local file must still exist.
        await engine.RunAsync(CancellationToken.None); if (!upload.started || upload.id != null || upload.opId != opId || upload.sha256 != sha256 || upload.bodyFile != bodyFile || upload.name != EncodedStringTable.hl() || !File.Exists(pendingPath)) throw new
          InvalidOperationException(EncodedStringTable.Ia());
        // Setting nextAttempt to the earliest DateTime makes any time comparison treat the
        // operation as already due in the next round.
        upload.nextAttempt = DateTime.MinValue;
        await engine.RunAsync(CancellationToken.None); ItemPage page = await client.ListAllItemsAsync(CancellationToken.None);
        // Success means an empty queue and exactly one server item with that name, so a duplicated
        // upload fails here.
        if (state.operations.Count != 0 || page.items.Count(static item => item.name == EncodedStringTable.hl()) != 1)
          throw new
          InvalidOperationException(EncodedStringTable.IB());
        // Conflict stage: the local file gets one body while a different body is uploaded to the
        // server under the same name.
        steps.Add(EncodedStringTable.Ib()); string conflictPath = Path.Combine(state.root, EncodedStringTable.IC()),
          remoteBodyPath = Path.Combine(workDirectory, EncodedStringTable.Ic()); File.WriteAllText(conflictPath, EncodedStringTable.hM());
        File.WriteAllText(remoteBodyPath, EncodedStringTable.ID());
        await client.UploadFileAsync(new OperationInfo<string, string, string, string>(Utilities.NewGuidString(), EncodedStringTable.IC(), EncodedStringTable.bi(), null), remoteBodyPath, Utilities.ComputeFileSha256Hex(remoteBodyPath), CancellationToken.None, null);
        await engine.RunAsync(CancellationToken.None); await engine.RunAsync(CancellationToken.None);
        // The child-process read must return the server body. Some file in the root matching the
        // pattern must hold the local body, and the queue must be empty.
        if (await RunProcessAsync(conflictPath, workDirectory) !=
          EncodedStringTable.ID() || !Directory.GetFiles(state.root,
          EncodedStringTable.Id()).Any(static file => File.ReadAllText(file) == EncodedStringTable.hM()) ||
          state.operations.Count != 0) throw new
          InvalidOperationException(EncodedStringTable.IE());
        // Folder stage: a folder with one child is created and synced, and the remote ids are
        // captured.
        steps.Add(EncodedStringTable.Ie()); string folderPath = Path.Combine(state.root, EncodedStringTable.hm());
        Directory.CreateDirectory(folderPath);
        File.WriteAllText(Path.Combine(folderPath, EncodedStringTable.IF()), EncodedStringTable.If());
        // Filtering on !retired means Single fails if a path has no live node or more than one.
        await engine.RunAsync(CancellationToken.None); SyncNode folderNode = state.nodes.Single(static node => !node.retired && node.relative == EncodedStringTable.hm()), childNode = state.nodes.Single(static node => !node.retired && node.relative == EncodedStringTable.hN());
        string folderId = folderNode.remote.id!, childId = childNode.remote.id!; string movedFolderPath = Path.Combine(workDirectory, EncodedStringTable.IG()); Directory.Move(folderPath, movedFolderPath);
        // Moving the folder out of the root must retire both nodes.
        await engine.RunAsync(CancellationToken.None); if (!folderNode.retired || !childNode.retired) throw new
          InvalidOperationException(EncodedStringTable.Ig());
        // The child is edited while outside the root, then moved back.
        File.WriteAllText(Path.Combine(movedFolderPath, EncodedStringTable.IF()), EncodedStringTable.IH()); Directory.Move(movedFolderPath, folderPath);
        await engine.RunAsync(CancellationToken.None); await engine.RunAsync(CancellationToken.None);
        // After two rounds both nodes must be live and untrashed with their original remote ids,
        // and the edited text must survive.
        if (folderNode.retired || childNode.retired || folderNode.remote.trashed || childNode.remote.trashed || folderNode.remote.id != folderId || childNode.remote.id != childId || File.ReadAllText(Path.Combine(folderPath, EncodedStringTable.IF())) != EncodedStringTable.IH() || state.operations.Count != 0) throw new
          InvalidOperationException(EncodedStringTable.Ih()); steps.Add(EncodedStringTable.II());
        await engine.SyncAsync(false, CancellationToken.None); await engine.ScanAsync(CancellationToken.None);
        string fileId = fileNode.remote.id!; string renamedPath = Path.Combine(state.root, EncodedStringTable.Ii());
        // A rename inside the root must keep the remote id. The local etag must equal the remote
        // one, and a separate process must read the current text.
        File.Move(filePath, renamedPath); await engine.RunAsync(CancellationToken.None);
        if (fileNode.remote.id != fileId || provider.GetMetadata(renamedPath).etag !=
          fileNode.remote.etag || await RunProcessAsync(renamedPath, workDirectory) != EncodedStringTable.hx()) throw new
          InvalidOperationException(EncodedStringTable.IJ());
        // Changing the extension must leave an operation of that action with a specific error
        // recorded. Moving the file back must then clear the queue.
        string wrongExtensionPath = Path.ChangeExtension(renamedPath, EncodedStringTable.Ij());
        File.Move(renamedPath, wrongExtensionPath); await engine.RunAsync(CancellationToken.None);
        if (!state.operations.Any(static operation => operation.action == EncodedStringTable.fS() && operation.error == EncodedStringTable.Da())) throw new
          InvalidOperationException(EncodedStringTable.IK());
        File.Move(wrongExtensionPath, renamedPath);
        await engine.RunAsync(CancellationToken.None); if (state.operations.Count != 0 || provider.GetMetadata(renamedPath).etag != fileNode.remote.etag || await RunProcessAsync(renamedPath, workDirectory) != EncodedStringTable.hx()) throw new
          InvalidOperationException(EncodedStringTable.Ik()); steps.Add(EncodedStringTable.IL());
        // Moving the file into the synced folder must keep its id and set its remote parent to
        // folderId.
        await engine.ScanAsync(CancellationToken.None); filePath = Path.Combine(folderPath, EncodedStringTable.Ii());
        File.Move(renamedPath, filePath); await engine.RunAsync(CancellationToken.None);
        if (fileNode.remote.id != fileId || fileNode.remote.parentId != folderId || provider.GetMetadata(filePath).etag !=
          fileNode.remote.etag || await RunProcessAsync(filePath, workDirectory) != EncodedStringTable.hx()) throw new
          InvalidOperationException(EncodedStringTable.Il()); steps.Add(EncodedStringTable.IM());
        await engine.ScanAsync(CancellationToken.None);
        // Remote-side chain: rename, then move with a null parent, then upload new content. Each
        // call passes the etag returned by the previous one.
        RemoteItem renamed = await client.PostForItemAsync(new ActionRequest<string, string, string, string, string>(EncodedStringTable.fS(), Utilities.NewGuidString(), fileNode.remote.id!, fileNode.remote.etag, EncodedStringTable.Im()), CancellationToken.None);
        RemoteItem moved = await client.PostForItemAsync(new ChildActionRequest<string, string, string, string, string>(EncodedStringTable.fu(), Utilities.NewGuidString(), fileNode.remote.id!, renamed.etag, null), CancellationToken.None);
        string uploadBodyPath = Path.Combine(workDirectory, EncodedStringTable.IN()); File.WriteAllText(uploadBodyPath, EncodedStringTable.hn());
        await client.UploadFileAsync(new RemoteItemRequest<string, string, string, string, string, string>(Utilities.NewGuidString(), fileNode.remote.id, moved.etag, moved.name, null, EncodedStringTable.bi()), uploadBodyPath, Utilities.ComputeFileSha256Hex(uploadBodyPath), CancellationToken.None, null);
        // The local path is rebuilt from the node because the remote rename changed where the file
        // lives.
        await engine.RunAsync(CancellationToken.None); filePath = SafeFileOps.CombineUnderRoot(state.root, fileNode.relative);
        if (fileNode.relative != EncodedStringTable.Im() || provider.GetMetadata(filePath).etag !=
          fileNode.remote.etag || await RunProcessAsync(filePath, workDirectory) !=
          EncodedStringTable.hn()) throw new InvalidOperationException(EncodedStringTable.In()); steps.Add(EncodedStringTable.IO());
        // The node is marked in sync and the server gets new content with the current etag.
        await engine.ScanAsync(CancellationToken.None); provider.SetInSync(filePath, true); File.WriteAllText(uploadBodyPath,
          EncodedStringTable.Io());
        await client.UploadFileAsync(new RemoteItemRequest<string, string, string, string, string, string>(Utilities.NewGuidString(), fileNode.remote.id, fileNode.remote.etag, fileNode.remote.name, null, EncodedStringTable.bi()), uploadBodyPath, Utilities.ComputeFileSha256Hex(uploadBodyPath), CancellationToken.None, null);
        await engine.RunAsync(CancellationToken.None);
        // The round must leave, somewhere under that subdirectory, a file still holding the
        // previous local text.
        if (!Directory.GetFiles(Path.Combine(state.root, EncodedStringTable.BL()),
          EncodedStringTable.IP(), SearchOption.AllDirectories).Any(static file => File.ReadAllText(file) == EncodedStringTable.hn())) throw new
          InvalidOperationException(EncodedStringTable.Ip()); steps.Add(EncodedStringTable.IQ());
        // The document must contain three markers and pass VerifyDocument with the first marker.
        await engine.SyncAsync(true, CancellationToken.None); string documentText =
          File.ReadAllText(documentPath); if
          (!documentText.Contains(EncodedStringTable.Iq()) || !documentText.Contains(EncodedStringTable.IR()) || !documentText.Contains(EncodedStringTable.Ir())) throw new
            InvalidOperationException(EncodedStringTable.IS()); VerifyDocument(documentText, EncodedStringTable.Iq());
        // The long-path inspection stage runs only when this environment variable names an
        // assembly.
        string? inspectorPath = Environment.GetEnvironmentVariable(EncodedStringTable.Is()); if
          (!string.IsNullOrEmpty(inspectorPath))
        {
          // Two 120-character segments push the path past the 294-character length checked below.
          string longDirectory = Path.Combine(state.root, new string('u', 120), new string('v', 120));
          Directory.CreateDirectory(longDirectory); string longPath = Path.Combine(longDirectory, EncodedStringTable.IT());
          // File.Copy with overwrite false throws if the target already exists.
          File.Copy(documentPath, longPath, false); await engine.RunAsync(CancellationToken.None);
          await engine.SyncAsync(true, CancellationToken.None); string longText = File.ReadAllText(longPath);
          if (longPath.Length <= 294 || !SafeFileOps.HasExpectedReparseTag(longPath))
            throw new InvalidOperationException(EncodedStringTable.It() + longPath.Length + EncodedStringTable.BI() + SafeFileOps.HasExpectedReparseTag(longPath));
          // The type is required to exist, and its members are found among non-public ones. The
          // first method is static and opens a handle on longPath.
          Type inspectorType = Assembly.LoadFrom(inspectorPath).GetType(EncodedStringTable.IU(), true)!; const BindingFlags
            flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic; object
            handle = inspectorType.GetMethod(EncodedStringTable.Iu(), flags)!.Invoke(null, new object[] { longPath })!;
          try
          {
            // After the call with true, a boolean property must read true, and an inspection of
            // longText must return a fixed string.
            inspectorType.GetMethod(EncodedStringTable.IV(), flags)!.Invoke(handle, new object[] { true }); if (!(bool)inspectorType.GetProperty(EncodedStringTable.Iv(),
              flags)!.GetValue(handle, null)!) throw new
                InvalidOperationException(EncodedStringTable.IW());
            string inspection = Convert.ToString(inspectorType.GetMethod(EncodedStringTable.Iw(), flags)!.Invoke(handle, new object[] { longText }))!;
            if (inspection != EncodedStringTable.IX()) throw new InvalidOperationException(EncodedStringTable.Ix() + inspection);
            steps.Add(EncodedStringTable.IY());
          }
          finally
          { inspectorType.GetMethod(EncodedStringTable.Iy(), flags)!.Invoke(handle, null); }
          // After release, another round must leave the reparse tag in place.
          await engine.RunAsync(CancellationToken.None);
          if (!SafeFileOps.HasExpectedReparseTag(longPath)) throw new InvalidOperationException(EncodedStringTable.IZ());
          steps.Add(EncodedStringTable.Iz());
        } File.WriteAllText(documentPath, documentText.Replace(EncodedStringTable.Iq(), EncodedStringTable.iA()));
        // After the first marker is replaced in the file, the round must clear pendingCanonical
        // and leave a hash equal to the remote one, with the new marker present.
        await engine.RunAsync(CancellationToken.None);
        if (documentNode.pendingCanonical || Utilities.ComputeFileSha256Hex(documentPath) != documentNode.remote.sha256 ||
          !File.ReadAllText(documentPath).Contains(EncodedStringTable.iA()) || !File.ReadAllText(documentPath).Contains(EncodedStringTable.IR())) throw new
          InvalidOperationException(EncodedStringTable.ia()); VerifyDocument(File.ReadAllText(documentPath), EncodedStringTable.iA());
        steps.Add(EncodedStringTable.iB()); steps.Add(EncodedStringTable.ib()); string movedDocumentPath = Path.Combine(state.root, EncodedStringTable.iC());
        // Moving the document in the root must keep its etag and hash, and a separate process must
        // still see the markers.
        File.Move(documentPath, movedDocumentPath); await engine.RunAsync(CancellationToken.None);
        string processedText = await RunProcessAsync(movedDocumentPath, workDirectory);
        if (provider.GetMetadata(movedDocumentPath).etag != documentNode.remote.etag || Utilities.ComputeFileSha256Hex(movedDocumentPath) != documentNode.remote.sha256 ||
          !processedText.Contains(EncodedStringTable.ic()) || !processedText.Contains(EncodedStringTable.IR()) || !processedText.Contains(EncodedStringTable.Ir())) throw new
          InvalidOperationException(EncodedStringTable.iD()); steps.Add(EncodedStringTable.id());
        VerifyDocument(processedText, EncodedStringTable.iA()); if (state.operations.Count != 0) throw new
          InvalidOperationException(EncodedStringTable.iE());
        // The final round is passed true. The file must then exist without the expected reparse
        // tag and hold the text uploaded earlier.
        await engine.RunAsync(true, CancellationToken.None); if (!File.Exists(filePath) || SafeFileOps.HasExpectedReparseTag(filePath) || File.ReadAllText(filePath) != EncodedStringTable.Io()) throw new
          InvalidOperationException(EncodedStringTable.ie()); steps.Add(EncodedStringTable.iF());
        // Disposing here and setting engine to null keeps the finally block from disposing it a
        // second time.
        engine.Dispose(); engine = null;
      }
      // Every flag in the summary is a fixed value; only steps varies.
      File.WriteAllText(resultPath, Utilities.SerializeJson(new SyncSummary<bool, List<string>, bool, bool, bool, bool,
        bool, bool>(true, steps, true, true, true, false, false, false)));
      return 0;
    }
    catch (Exception error) { File.WriteAllText(resultPath, Utilities.SerializeJson(new FailureRecord<bool,
          List<string>, string, bool, bool>(false, steps, error.GetType().Name + EncodedStringTable.ez() +
          error.Message, false, false))); return 1; }
    finally { engine?.Dispose(); }
  }
}

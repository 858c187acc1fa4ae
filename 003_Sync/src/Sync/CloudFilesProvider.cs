/*
 * Bridges the sync engine to a native cloud-files library through P/Invoke. It registers and
 * connects a sync root, creates, converts, updates and commits placeholders, reads their stored
 * identity and sends hydration data back. SetHydrationHandler must run first, because it stores
 * the root, the handler and the connection key that later placeholder and transfer calls pass to
 * native code. Native fetch and cancel callbacks arrive in the nested ConnectContext. It turns
 * each fetch into a DownloadRequest, tracks that request's cancellation source in pendingRequests
 * under a transfer/request key, and runs the handler on the thread pool once connectedEvent is
 * set. Dispose and Unregister tear the connection down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using CloudSync;
using EncodedStringTables;

namespace Sync
{
    /// <summary>
    /// Most operations report a negative native result through ThrowIfFailed, so callers see a
    /// ServiceException instead of a raw code. IsPlaceholder and IsPinned instead turn failures
    /// into false, and TryUpdateMetadata returns false for a result of 1.
    /// </summary>
    internal sealed class CloudFilesProvider : ISyncProvider, IDisposable, IFileNotifier, IFileOperations
    {
        /// <summary>
        /// Every DllImport below binds to this one library. If it cannot be loaded,
        /// SetHydrationHandler maps the load failure to a ServiceException.
        /// </summary>
        private const string DllName = "GardaTra.CloudFiles.dll";

        /// <summary>
        /// Dispose cancels this source. Fetch callbacks check it to drop new requests, and each
        /// request's token is linked to it, so a shutdown cancels every in-flight hydration. It is
        /// not readonly because SetHydrationHandler replaces it once it has been cancelled.
        /// </summary>
        private System.Threading.CancellationTokenSource shutdownSource = new System.Threading.CancellationTokenSource();
        /// <summary>
        /// Set only after CfConnect succeeds. Queued fetch tasks wait on it, so a handler does not
        /// run before connectionKey holds the key that WriteChunk sends back. Each
        /// SetHydrationHandler call resets it first.
        /// </summary>
        private readonly System.Threading.ManualResetEventSlim connectedEvent = new System.Threading.ManualResetEventSlim(false);
        /// <summary>
        /// Maps the string built from a transfer key and a request key to that request's linked
        /// cancellation source. The dictionary is also the lock object for every access, because
        /// native callback threads and pool threads both touch it.
        /// </summary>
        private readonly Dictionary<string, System.Threading.CancellationTokenSource> pendingRequests =
            new Dictionary<string, System.Threading.CancellationTokenSource>();
        /// <summary>
        /// Optional sink for failure messages from the fetch path. When it is null, failures are
        /// not logged.
        /// </summary>
        internal static Action<string> LogHandler;
        /// <summary>
        /// Filled by CfConnect and reset to 0 by Dispose. A value of 0 counts as not connected:
        /// WriteChunk then skips the native call and GetValidatedFileTime rejects.
        /// </summary>
        private ulong connectionKey;
        /// <summary>
        /// The delegates handed to CfConnect are kept in fields so the garbage collector cannot
        /// reclaim them while native code still holds their function pointers.
        /// </summary>
        private FetchCallback fetchCallback;
        private CancelCallback cancelCallback;
        /// <summary>
        /// Root given to the last SetHydrationHandler call. IsPlaceholder and GetValidatedFileTime
        /// compare paths against it, and while it is null IsPlaceholder returns false.
        /// </summary>
        private string syncRoot;
        /// <summary>
        /// Kept so that Unregister can reconnect with the same handler if native unregistration
        /// fails.
        /// </summary>
        private Func<DownloadRequest, Task> hydrationHandler;

        /// <summary>
        /// OnFetchRequested reads p2 as a UTF-16 relative path and takes the four longs as offset,
        /// length, transfer key and request key.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void FetchCallback(IntPtr p0, IntPtr p1, IntPtr p2, long p3, long p4, long p5, long p6);

        /// <summary>
        /// The two longs are the transfer key and the request key of the fetch to cancel, the same
        /// pair used to build the pendingRequests key.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void CancelCallback(IntPtr p0, long p1, long p2);

        /// <summary>
        /// This import, CfPin, CfHydrate, CfDehydrate and CfUnregister declare Cdecl, while the
        /// others declare StdCall. Each must match the convention of its native export.
        /// </summary>
        [DllImport(DllName, EntryPoint = "PtpCfRegister", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int CfRegister(
            string p0,
            string p1,
            string p2,
            string p3);

        /// <summary>
        /// IsPinned treats any non-negative result as true.
        /// </summary>
        [DllImport(DllName, EntryPoint = "PtpCfOwnedRoot", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int CfOwnedRoot(string p0);

        /// <summary>
        /// The final out parameter receives the connection key that later create, update and
        /// transfer calls pass as their first argument.
        /// </summary>
        [DllImport(DllName, EntryPoint = "PtpCfConnect", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int CfConnect(
            string p0,
            FetchCallback p1,
            CancelCallback p2,
            IntPtr p3,
            out ulong p4);

        /// <summary>
        /// The id and etag are marshalled as ANSI strings (LPStr), as in CfUpdate and CfConvert,
        /// whereas the accepted-id imports marshal them as UTF-8.
        /// </summary>
        [DllImport(
            DllName,
            EntryPoint = "PtpCfCreate",
            CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
        private static extern int CfCreate(
            ulong p0,
            string p1,
            [MarshalAs(UnmanagedType.LPStr)] string p2,
            long p3,
            long p4,
            int p5,
            [MarshalAs(UnmanagedType.LPStr)] string p6);

        [DllImport(
            DllName,
            EntryPoint = "PtpCfUpdate",
            CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
        private static extern int CfUpdate(
            ulong p0,
            string p1,
            [MarshalAs(UnmanagedType.LPStr)] string p2,
            long p3,
            long p4,
            int p5,
            [MarshalAs(UnmanagedType.LPStr)] string p6);

        [DllImport(DllName, EntryPoint = "PtpCfConvert", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int CfConvert(
            string p0,
            [MarshalAs(UnmanagedType.LPStr)] string p1,
            [MarshalAs(UnmanagedType.LPStr)] string p2);

        /// <summary>
        /// p7 and p8 are a caller-owned buffer and its length, and the native side writes the
        /// accepted id into that buffer. CreateAcceptedPlaceholder requires the value returned in
        /// p9 to be positive.
        /// </summary>
        [DllImport(
            DllName,
            EntryPoint = "PtpCfCreateAccepted",
            CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
        private static extern int CfCreateAccepted(
            ulong p0,
            string p1,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string p2,
            long p3,
            long p4,
            int p5,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string p6,
            byte[] p7,
            int p8,
            out long p9);

        [DllImport(
            DllName,
            EntryPoint = "PtpCfConvertAccepted",
            CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
        private static extern int CfConvertAccepted(
            string p0,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string p1,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string p2,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string p3,
            int p4);

        [DllImport(
            DllName,
            EntryPoint = "PtpCfUpdateAccepted",
            CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
        private static extern int CfUpdateAccepted(
            ulong p0,
            string p1,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string p2,
            long p3,
            long p4,
            int p5,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string p6,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string p7,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string p8,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string p9);

        [DllImport(
            DllName,
            EntryPoint = "PtpCfCommitUploaded",
            CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
        private static extern int CfCommitUploaded(
            string p0,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string p1,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string p2,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string p3);

        [DllImport(
            DllName,
            EntryPoint = "PtpCfCommitUploadedAccepted",
            CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
        private static extern int CfCommitUploadedAccepted(
            string p0,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string p1,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string p2,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string p3,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string p4);

        [DllImport(
            DllName,
            EntryPoint = "PtpCfDetachRecoveryFileAccepted",
            CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
        private static extern int CfDetachRecoveryFileAccepted(
            string p0,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string p1,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string p2,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string p3,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string p4);

        [DllImport(
            DllName,
            EntryPoint = "PtpCfDetachRecoveryDirectoryAccepted",
            CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
        private static extern int CfDetachRecoveryDirectoryAccepted(
            string p0,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string p1,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string p2,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string p3);

        /// <summary>
        /// Copies the stored identity into the buffer whose length is p2 and reports the byte count
        /// in p3. ReadIdentity then decodes those bytes as UTF-8.
        /// </summary>
        [DllImport(
            DllName,
            EntryPoint = "PtpCfGetIdentity",
            CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
        private static extern int CfGetIdentity(
            string p0,
            byte[] p1,
            int p2,
            out int p3);

        [DllImport(
            DllName,
            EntryPoint = "PtpCfSetInSync",
            CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
        private static extern int CfSetInSync(
            string p0,
            int p1);

        [DllImport(DllName, EntryPoint = "PtpCfPin", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int CfPin(
            string p0,
            int p1);

        /// <summary>
        /// Returns four state values. IsHydrated uses the second and Exists uses the third.
        /// </summary>
        [DllImport(
            DllName,
            EntryPoint = "PtpCfGetState",
            CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
        private static extern int CfGetState(
            string p0,
            out uint p1,
            out uint p2,
            out int p3,
            out int p4);

        /// <summary>
        /// A result of 1 is a separate outcome, which TryUpdateMetadata turns into false rather
        /// than an exception.
        /// </summary>
        [DllImport(
            DllName,
            EntryPoint = "PtpCfDiscardEmptyPlaceholder",
            CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
        private static extern int CfDiscardEmptyPlaceholder(
            string p0,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string p1,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string p2);

        [DllImport(
            DllName,
            EntryPoint = "PtpCfRefreshIdentity",
            CallingConvention = CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
        private static extern int CfRefreshIdentity(
            string p0,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string p1,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string p2,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string p3);

        [DllImport(DllName, EntryPoint = "PtpCfHydrate", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int CfHydrate(string p0);

        [DllImport(DllName, EntryPoint = "PtpCfDehydrate", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int CfDehydrate(string p0);

        /// <summary>
        /// Takes no strings, so no CharSet is set. p4, p5 and p6 are the data buffer, the number of
        /// bytes to send and a status value.
        /// </summary>
        [DllImport(DllName, EntryPoint = "PtpCfTransfer", CallingConvention = CallingConvention.StdCall)]
        private static extern int CfTransfer(ulong p0, long p1, long p2, long p3, byte[] p4, int p5, int p6);

        [DllImport(DllName, EntryPoint = "PtpCfDisconnect", CallingConvention = CallingConvention.StdCall)]
        private static extern int CfDisconnect(ulong p0);

        [DllImport(DllName, EntryPoint = "PtpCfUnregister", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int CfUnregister(string p0);

        /// <summary>
        /// Unregister checks this before it disconnects, so a refusal leaves the connection intact.
        /// </summary>
        [DllImport(DllName, EntryPoint = "PtpCfCanUnregister", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern int CfCanUnregister(string p0);

        /// <summary>
        /// Always true here, since file content is supplied through the hydration callback.
        /// </summary>
        public bool FilesOnDemand => true;

        /// <summary>
        /// Negative results are failures; zero and positive results pass. The code is cast to uint
        /// before formatting with EncodedStringTable.BW(), so a result of -1 is formatted from
        /// 4294967295 rather than from a negative number.
        /// </summary>
        private static void ThrowIfFailed(int result)
        {
            if (result < 0)
                throw new ServiceException(EncodedStringTable.GP() + ((uint)result).ToString(EncodedStringTable.BW()), 0, 0);
        }

        /// <summary>
        /// Registers the root, then connects with callbacks bound to a new ConnectContext. It must
        /// run before any placeholder or transfer call, because it sets syncRoot and connectionKey.
        /// </summary>
        public void SetHydrationHandler(
            string rootPath, Func<DownloadRequest, Task> handler)
        {
            // Native callbacks reach this provider, the root and the handler only through this
            // context object.
            var context = new ConnectContext
            {
                Provider = this,
                RootPath = rootPath,
                FetchHandler = handler
            };
            syncRoot = context.RootPath;
            hydrationHandler = context.FetchHandler;
            // Reset before connecting, so fetches delivered during a reconnect wait for the new
            // key.
            connectedEvent.Reset();
            // A source cancelled by an earlier Dispose cannot be reset. Without a new one, every
            // linked token would start cancelled and every fetch would be dropped.
            if (shutdownSource.IsCancellationRequested)
                shutdownSource = new System.Threading.CancellationTokenSource();
            try
            {
                ThrowIfFailed(CfRegister(
                    context.RootPath,
                    EncodedStringTable.ak(),
                    EncodedStringTable.Gp(),
                    Utilities.ClientVersion));
                // The delegates are stored in fields before CfConnect, so they stay reachable for
                // as long as native code may call them.
                fetchCallback = new FetchCallback(context.OnFetchRequested);
                cancelCallback = new CancelCallback(context.OnCancelRequested);
                ThrowIfFailed(CfConnect(context.RootPath, fetchCallback, cancelCallback, IntPtr.Zero, out connectionKey));
                // Reached only when connect succeeds. If anything above throws, queued fetch tasks
                // keep waiting until their own token is cancelled.
                connectedEvent.Set();
            }
            catch (DllNotFoundException)
            {
                // Load failures and missing-export failures become ServiceExceptions with their
                // own messages. Other exceptions, including those from ThrowIfFailed, pass through
                // unchanged.
                throw new ServiceException(EncodedStringTable.cx(), 0, 0);
            }
            catch (EntryPointNotFoundException)
            {
                throw new ServiceException(EncodedStringTable.cy(), 0, 0);
            }
        }

        /// <summary>
        /// Checks the cheap prefix first. The path must start with the root, with its trailing
        /// separators trimmed, followed by the text from EncodedStringTable.av(), compared
        /// case-insensitively. The stored identity must then parse as a RemoteItem whose id and
        /// etag pass IsWellFormedId with 32 and 64.
        /// </summary>
        public bool IsPlaceholder(string path)
        {
            if (syncRoot == null || !path.StartsWith(
                syncRoot.TrimEnd(System.IO.Path.DirectorySeparatorChar) +
                EncodedStringTable.av(),
                StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            try
            {
                var item = Utilities.DeserializeJson<RemoteItem>(ReadIdentity(path));
                return Utilities.IsWellFormedId(item?.id, 32) && Utilities.IsWellFormedId(item?.etag, 64);
            }
            catch
            {
                // Any failure while reading or parsing the identity, including a native error,
                // yields false instead of an exception.
                return false;
            }
        }

        public bool IsPinned(string path)
        {
            try
            {
                // Any exception from the native call, such as a missing library, also gives false.
                return CfOwnedRoot(path) >= 0;
            }
            catch
            {
                return false;
            }
        }

        public RemoteItem GetMetadata(string path)
        {
            // When the path qualifies, the identity is read twice: once inside IsPlaceholder to
            // validate it and once here to return it. Otherwise the result is null.
            return IsPlaceholder(path) ? Utilities.DeserializeJson<RemoteItem>(ReadIdentity(path)) : null;
        }

        public bool IsHydrated(string path)
        {
            // Only the second state value is used. It is tested against mask 48, so a state of 16
            // or 32 gives true and a state of 8 gives false.
            ThrowIfFailed(CfGetState(path, out _, out var state, out _, out _));
            return (state & 48) != 0;
        }

        public bool TryUpdateMetadata(string path, RemoteItem item)
        {
            // A result of 1 returns false, other non-negative results return true, and negative
            // results throw.
            var result = CfDiscardEmptyPlaceholder(path, item.id, item.etag);
            if (result == 1)
                return false;
            ThrowIfFailed(result);
            return true;
        }

        /// <summary>
        /// Never changes identity: the path must already be a placeholder with the same id,
        /// otherwise the method throws. Only a changed etag triggers the native refresh, which
        /// receives both the old and the new etag. Equal etags make the call a no-op.
        /// </summary>
        public void UpdateMetadata(string path, RemoteItem item)
        {
            var current = GetMetadata(path);
            if (current == null || current.id != item.id)
                throw new ServiceException(EncodedStringTable.GQ(), 0, 0);
            if (current.etag != item.etag)
                ThrowIfFailed(CfRefreshIdentity(path, item.id, current.etag, item.etag));
        }

        /// <summary>
        /// Static so that the callback context can use it without a provider instance. A reported
        /// length of 0, a negative length or one above 4096 is rejected, so an empty identity is an
        /// error rather than an empty string.
        /// </summary>
        private static string ReadIdentity(string path)
        {
            var buffer = new byte[4096];
            ThrowIfFailed(CfGetIdentity(path, buffer, buffer.Length, out var length));
            if (length <= 0 || length > buffer.Length)
                throw new ServiceException(EncodedStringTable.Gq(), 0, 0);
            return System.Text.Encoding.UTF8.GetString(buffer, 0, length);
        }

        /// <summary>
        /// Guard shared by the accepted-id paths. It requires a live connection and a root equal to
        /// syncRoot after GetFullPath and separator trimming, compared case-insensitively. It also
        /// requires an item whose id and etag pass the checks and whose size lies between 0 and
        /// Utilities.MaxSessionBytes.
        /// </summary>
        private long GetValidatedFileTime(string root, RemoteItem item)
        {
            if (connectionKey == 0 ||
                !string.Equals(
                    System.IO.Path.GetFullPath(root).TrimEnd(System.IO.Path.DirectorySeparatorChar),
                    System.IO.Path.GetFullPath(syncRoot).TrimEnd(System.IO.Path.DirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase) ||
                item == null ||
                !Utilities.IsWellFormedId(item.id, 32) ||
                !Utilities.IsWellFormedId(item.etag, 64) ||
                item.bytes < 0 ||
                item.bytes > Utilities.MaxSessionBytes)
                throw new ServiceException(EncodedStringTable.GR(), 0, 0);
            // Parsed with the invariant culture and RoundtripKind, so a value ending in Z keeps
            // Utc kind. A null or unparseable value falls back to the current UTC time instead of
            // failing.
            if (!System.DateTime.TryParse(
                item.modifiedAt,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind,
                out DateTime modified))
            {
                modified = DateTime.UtcNow;
            }
            // ToUniversalTime leaves Utc values unchanged and treats Local and Unspecified values
            // as local time before converting them.
            return modified.ToUniversalTime().ToFileTimeUtc();
        }

        /// <summary>
        /// Creates a new placeholder through the connection and returns the accepted id that native
        /// code wrote.
        /// </summary>
        public string CreateAcceptedPlaceholder(string root, string relativePath, RemoteItem item)
        {
            var fileTime = GetValidatedFileTime(root, item);
            SafeFileOps.CombineUnderRoot(root, relativePath);
            // Holds 24 bytes for the id plus a trailing byte that must still be zero after the
            // call.
            var identityBuffer = new byte[25];
            ThrowIfFailed(CfCreateAccepted(
                connectionKey,
                relativePath,
                item.id,
                item.bytes,
                fileTime,
                item.kind == EncodedStringTable.bh() ? 1 : 0,
                item.etag,
                identityBuffer,
                identityBuffer.Length,
                out var usn));
            // Only the first 24 bytes are decoded, as ASCII. The id is rejected unless it passes
            // IsWellFormedId with 24, the 25th byte is 0 and the returned usn is positive.
            var acceptedId = System.Text.Encoding.ASCII.GetString(identityBuffer, 0, 24);
            if (!Utilities.IsWellFormedId(acceptedId, 24) || identityBuffer[24] != 0 || usn <= 0)
                throw new ServiceException(EncodedStringTable.Gr(), 0, 0);
            return acceptedId;
        }

        /// <summary>
        /// Chooses between two native calls. If the target already has the expected reparse tag, it
        /// is updated in place, and previous must be non-null, must pass the checks and must have
        /// the same id. Otherwise the existing item is converted using its full path.
        /// </summary>
        public void ConvertToAcceptedPlaceholder(
            string root,
            string relativePath,
            RemoteItem item,
            string acceptedId,
            RemoteItem previous)
        {
            var fileTime = GetValidatedFileTime(root, item);
            if (!Utilities.IsWellFormedId(acceptedId, 24))
                throw new ServiceException(EncodedStringTable.GS(), 0, 0);
            var fullPath = SafeFileOps.CombineUnderRoot(root, relativePath);
            if (SafeFileOps.HasExpectedReparseTag(fullPath))
            {
                if (previous == null ||
                    !Utilities.IsWellFormedId(previous.id, 32) ||
                    !Utilities.IsWellFormedId(previous.etag, 64) ||
                    previous.id != item.id)
                {
                    throw new ServiceException(EncodedStringTable.Gs(), 0, 0);
                }
                // The update passes the relative path and the connection key. Both the new id and
                // etag and the previous ones are passed, along with the accepted id.
                ThrowIfFailed(CfUpdateAccepted(
                    connectionKey,
                    relativePath,
                    item.id,
                    item.bytes,
                    fileTime,
                    item.kind == EncodedStringTable.bh() ? 1 : 0,
                    item.etag,
                    acceptedId,
                    previous.id,
                    previous.etag));
                return;
            }
            ThrowIfFailed(CfConvertAccepted(
                fullPath,
                item.id,
                item.etag,
                acceptedId,
                item.kind == EncodedStringTable.bh() ? 1 : 0));
        }

        /// <summary>
        /// Picks one of four actions. It creates when nothing exists at the path, and converts when
        /// an item exists but is not a placeholder. When the item is a placeholder whose kind
        /// equals EncodedStringTable.bh(), it only refreshes metadata; any other placeholder is
        /// updated through CfUpdate.
        /// </summary>
        public void EnsurePlaceholder(
            string root, string relativePath, RemoteItem item)
        {
            // Unlike the accepted-id paths, this does not validate the root, the id, the etag or
            // the size before calling native code.
            if (!System.DateTime.TryParse(
                item.modifiedAt,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind,
                out DateTime modified))
            {
                modified = DateTime.UtcNow;
            }
            // The full path is used for the existence and placeholder checks, while CfCreate and
            // CfUpdate receive the relative path with the connection key.
            var fullPath = SafeFileOps.CombineUnderRoot(root, relativePath);
            if (File.Exists(fullPath) || Directory.Exists(fullPath))
            {
                if (!IsPlaceholder(fullPath))
                {
                    ThrowIfFailed(CfConvert(fullPath, item.id, item.etag));
                    return;
                }
                if (item.kind == EncodedStringTable.bh())
                {
                    // UpdateMetadata throws if the stored id differs from item.id.
                    UpdateMetadata(fullPath, item);
                    return;
                }
                // Reached only when kind differs from EncodedStringTable.bh(), so the kind flag
                // evaluates to 0 here.
                ThrowIfFailed(CfUpdate(
                    connectionKey,
                    relativePath,
                    item.id,
                    item.bytes,
                    modified.ToUniversalTime().ToFileTimeUtc(),
                    item.kind == EncodedStringTable.bh() ? 1 : 0,
                    item.etag));
                return;
            }
            // Creates the placeholder in the connected root when neither a file nor a directory
            // exists at the path.
            ThrowIfFailed(CfCreate(
                connectionKey,
                relativePath,
                item.id,
                item.bytes,
                modified.ToUniversalTime().ToFileTimeUtc(),
                item.kind == EncodedStringTable.bh() ? 1 : 0,
                item.etag));
        }

        /// <summary>
        /// Records the uploaded item's id, etag and hash on the item at the combined full path.
        /// </summary>
        public void CommitUploaded(
            string root, string relativePath, RemoteItem item, string hash, string acceptedId = null)
        {
            var fullPath = SafeFileOps.CombineUnderRoot(root, relativePath);
            // Without an accepted id the commit is unconditional. With one, the conditional
            // entry point is used.
            ThrowIfFailed(acceptedId == null ?
                CfCommitUploaded(fullPath, item.id, item.etag, hash) :
                CfCommitUploadedAccepted(fullPath, item.id, item.etag, hash, acceptedId));
        }

        /// <summary>
        /// Checks before the native call: item must be non-null, acceptedId must pass
        /// IsWellFormedId with 24, and expectedEtag, when given, must pass it with 64. A null
        /// expectedEtag is passed to native code as a null pointer.
        /// </summary>
        public void DetachRecoveryFile(
            string path, RemoteItem item, string acceptedId, string expectedEtag = null)
        {
            if (item == null ||
                !Utilities.IsWellFormedId(acceptedId, 24) ||
                expectedEtag != null && !Utilities.IsWellFormedId(expectedEtag, 64))
            {
                throw new ServiceException(EncodedStringTable.GB(), 0, 0);
            }
            ThrowIfFailed(CfDetachRecoveryFileAccepted(path, item.id, item.etag, expectedEtag, acceptedId));
        }

        /// <summary>
        /// Same checks as DetachRecoveryFile, without an expected etag.
        /// </summary>
        public void DetachRecoveryDirectory(string path, RemoteItem item, string acceptedId)
        {
            if (item == null || !Utilities.IsWellFormedId(acceptedId, 24))
                throw new ServiceException(EncodedStringTable.GB(), 0, 0);
            ThrowIfFailed(CfDetachRecoveryDirectoryAccepted(path, item.id, item.etag, acceptedId));
        }

        public void SetPinned(string path, bool value)
        {
            ThrowIfFailed(CfPin(path, value ? 1 : 0));
        }

        public void SetInSync(string path, bool value)
        {
            ThrowIfFailed(CfSetInSync(path, value ? 1 : 0));
        }

        /// <summary>
        /// True only when the third state value equals exactly 1. Any other value, including other
        /// non-zero ones, gives false.
        /// </summary>
        public bool Exists(string path)
        {
            ThrowIfFailed(CfGetState(path, out _, out _, out var placeholderState, out _));
            return placeholderState == 1;
        }

        public void Dehydrate(string path)
        {
            ThrowIfFailed(CfDehydrate(path));
        }

        public void Hydrate(string path)
        {
            ThrowIfFailed(CfHydrate(path));
        }

        /// <summary>
        /// Sends the request's transfer key and request key back with the offset, the data and a
        /// status. While connectionKey is 0 the call is skipped, so writes after Dispose neither
        /// reach native code nor throw.
        /// </summary>
        public void WriteChunk(DownloadRequest request, long offset, byte[] buffer, int count, int status)
        {
            if (connectionKey != 0)
                ThrowIfFailed(CfTransfer(connectionKey, request.TransferKey, request.RequestKey, offset, buffer, count, status));
        }

        /// <summary>
        /// The order matters. It first asks native code whether the root may be unregistered, then
        /// disconnects through Dispose, then unregisters. A refusal in the first step throws before
        /// anything is torn down.
        /// </summary>
        public void Unregister(string rootPath)
        {
            ThrowIfFailed(CfCanUnregister(rootPath));
            Dispose();
            try
            {
                ThrowIfFailed(CfUnregister(rootPath));
            }
            catch
            {
                // On failure it reconnects with the stored handler so the root keeps serving
                // fetches, ignores any reconnect error, and rethrows the original exception with
                // its stack intact.
                try { SetHydrationHandler(rootPath, hydrationHandler); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Cancels shutdownSource before disconnecting, so in-flight handlers see cancellation and
        /// later fetch callbacks return at once. If CfDisconnect fails, the exception propagates
        /// before connectionKey is cleared, so the provider still counts as connected. When
        /// connectionKey is already 0, only the KeepAlive calls run.
        /// </summary>
        public void Dispose()
        {
            if (connectionKey != 0)
            {
                shutdownSource.Cancel();
                ThrowIfFailed(CfDisconnect(connectionKey));
                connectionKey = 0;
            }
            // Keeps both callback delegates reachable at least until this point.
            GC.KeepAlive(fetchCallback);
            GC.KeepAlive(cancelCallback);
        }

        /// <summary>
        /// Its methods are the targets of the delegates passed to CfConnect, so they run on native
        /// callback threads and reach provider state through Provider.
        /// </summary>
        private sealed class ConnectContext
        {
            public CloudFilesProvider Provider;
            public string RootPath;
            public Func<DownloadRequest, Task> FetchHandler;

            /// <summary>
            /// Tries not to let exceptions reach native code. Failures are caught, logged and
            /// answered with an empty transfer carrying the status -1073688812.
            /// </summary>
            internal void OnFetchRequested(
                IntPtr p0,
                IntPtr p1,
                IntPtr p2,
                long offset,
                long length,
                long transferKey,
                long requestKey)
            {
                // After shutdown, new fetches are dropped without any reply.
                if (Provider.shutdownSource.IsCancellationRequested)
                    return;

                var info = new DownloadRequest
                {
                    Offset = offset,
                    Length = length,
                    TransferKey = transferKey,
                    RequestKey = requestKey
                };
                try
                {
                    // The key is the transfer key, the separator from EncodedStringTable.ez(),
                    // then the request key. OnCancelRequested builds the same string, so transfer
                    // 7 with request 3 maps to "7", the separator, then "3" in both places.
                    var interactionKey = string.Concat(
                        transferKey.ToString(),
                        EncodedStringTable.ez(),
                        requestKey.ToString());
                    // p2 is read as UTF-16 and combined under RootPath. The handler therefore
                    // receives the stored identity together with the relative path.
                    var relativePath = Marshal.PtrToStringUni(p2);
                    info.Identity = ReadIdentity(SafeFileOps.CombineUnderRoot(RootPath, relativePath));
                    info.RelativePath = relativePath;
                    // Linked to shutdownSource, so Dispose cancels this token as well as a cancel
                    // callback for the same key.
                    var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(
                        Provider.shutdownSource.Token);
                    info.CancellationToken = linkedSource.Token;
                    lock (Provider.pendingRequests)
                    {
                        // When a key repeats, the older source is cancelled before it is replaced,
                        // so only the newest request for that key stays registered.
                        if (Provider.pendingRequests.TryGetValue(interactionKey, out var previous))
                            previous.Cancel();
                        Provider.pendingRequests[interactionKey] = linkedSource;
                    }
                    // Runs the handler on the thread pool so the native callback returns quickly.
                    Task.Run(async () =>
                    {
                        try
                        {
                            // Blocks until the connection completes or this request is cancelled.
                            // Cancellation raises OperationCanceledException, which the filtered
                            // catch below swallows.
                            Provider.connectedEvent.Wait(linkedSource.Token);
                            await FetchHandler(info);
                        }
                        catch (OperationCanceledException) when (linkedSource.IsCancellationRequested)
                        {
                        }
                        catch (Exception exception)
                        {
                            // Cancellation is swallowed only when this request's own source was
                            // cancelled. Any other exception is logged, using the ServiceException
                            // description when there is one and the type name otherwise, and is
                            // then answered with the failure status.
                            LogHandler?.Invoke(EncodedStringTable.kt() + (exception is ServiceException serviceError ? serviceError.description : exception.GetType().Name));
                            try
                            {
                                // The failure reply uses the request's original offset, an empty
                                // buffer and a count of 0. A failure of the reply itself is
                                // ignored.
                                Provider.WriteChunk(info, offset, new byte[0], 0, -1073688812);
                            }
                            catch
                            {
                            }
                        }
                        finally
                        {
                            // Removes the entry only if it still holds this source. If a newer
                            // request under the same key has replaced it, that entry must stay.
                            lock (Provider.pendingRequests)
                            {
                                if (Provider.pendingRequests.TryGetValue(interactionKey, out var current) &&
                                    ReferenceEquals(current, linkedSource))
                                {
                                    Provider.pendingRequests.Remove(interactionKey);
                                }
                            }
                            // Disposed once it can no longer be found in pendingRequests, so later
                            // cancel callbacks cannot reach it.
                            linkedSource.Dispose();
                        }
                    });
                }
                catch (Exception exception)
                {
                    // Failures before the task is queued, such as an unreadable identity or a
                    // rejected path, are logged with a different prefix and answered in the same
                    // way.
                    LogHandler?.Invoke(EncodedStringTable.kR() + (exception is ServiceException serviceError ? serviceError.description : exception.GetType().Name));
                    try
                    {
                        Provider.WriteChunk(info, offset, new byte[0], 0, -1073688812);
                    }
                    catch
                    {
                    }
                }
            }

            /// <summary>
            /// Unknown keys are ignored, for example a request that has already finished and
            /// removed itself. This method only signals the token; the task's finally block removes
            /// the entry.
            /// </summary>
            internal void OnCancelRequested(IntPtr p0, long transferKey, long requestKey)
            {
                var key = transferKey.ToString() + EncodedStringTable.ez() + requestKey.ToString();
                lock (Provider.pendingRequests)
                {
                    if (Provider.pendingRequests.TryGetValue(key, out var cancellation))
                        cancellation.Cancel();
                }
            }
        }
    }
}

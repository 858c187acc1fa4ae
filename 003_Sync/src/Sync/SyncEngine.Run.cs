/*
 * Runs one sync pass and creates local items from remote entries. RunAsync holds runLock while it
 * reconciles the local tree and drains the operation queue. It then lists and applies every remote
 * item and sets the status and the files-on-demand in-sync marks. The stop overload sets paused
 * before it takes the same lock, so a pass in flight returns at its later pause check.
 * HydrateAsync records a pending creation on the node and passes it to ProcessCreationAsync, which
 * builds the item under a temporary relative path, moves it to its target and clears the pending
 * fields. ProcessItemAsync serves a provider's ranged read from the downloaded blob after checking
 * the requested id and etag.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using CloudSync;
using EncodedStringTables;

namespace Sync
{
    internal sealed partial class SyncEngine : IDisposable
    {
        /// <summary>
        /// Works in two phases keyed on creationPendingFileId: while it is null the item is first
        /// built at creationPendingRelative, otherwise that step is skipped and only promotion to
        /// creationPendingTargetRelative runs. ValidateCreationPending is called before each phase,
        /// and the pending fields are cleared only after the move has been verified.
        /// </summary>
        private async Task ProcessCreationAsync(SyncNode node, CancellationToken token)
        {
            ValidateCreationPending(node);
            RemoteItem previousRemote = node.creationPendingRemote;
            if (node.creationPendingFileId == null)
            {
                string creationTempLocal = SafeFileOps.CombineUnderRoot(syncState.root, node.creationPendingRelative);
                // An entry already at the temporary path is not overwritten. It is kept as a
                // recovery orphan that carries the remote item, a conflict is recorded, and the
                // node gets a fresh temporary name that is persisted before anything is created.
                if (File.Exists(creationTempLocal) || Directory.Exists(creationTempLocal))
                {
                    // A second orphan for the same remote id is refused, so an item that collides
                    // again stops here instead of adding another entry.
                    if (syncState.creationOrphans.Any(p => p.remote != null && p.remote.id == previousRemote.id))
                        throw new ServiceException(EncodedStringTable.FR(), 0, 0);
                    syncState.creationOrphans.Add(new RecoveryEntry
                    {
                        key = Utilities.NewGuidString(),
                        relative = node.creationPendingRelative,
                        originalRelative = node.creationPendingTargetRelative,
                        reason = EncodedStringTable.iV(),
                        remote = Utilities.DeserializeJson<RemoteItem>(Utilities.SerializeJson(previousRemote))
                    });
                    RecordConflict(EncodedStringTable.iV(), node.creationPendingRelative);
                    node.creationPendingRelative = EncodedStringTable.gS() + Utilities.NewGuidString() + EncodedStringTable.ae();
                    PersistState();
                }

                string previousCreationTempRelative = node.creationPendingRelative;
                // The item is built in one of three ways: a provider placeholder under
                // files-on-demand, an empty folder, or the downloaded blob written with its
                // expected size and SHA-256. Each way calls CompleteCreation with the new file id
                // inside a marker or lease that is verified afterwards.
                if (provider.FilesOnDemand)
                {
                    IFileOperations filesOnDemandWorkspace = provider as IFileOperations;
                    if (filesOnDemandWorkspace == null)
                        throw new ServiceException(EncodedStringTable.GI(), 0, 0);
                    using (SafeFileOps.IdentityMarker applyTransaction = SafeFileOps.IdentityMarker.Create(syncState, previousCreationTempRelative, provider.IsPinned, provider.IsPlaceholder))
                    {
                        string acceptedId = filesOnDemandWorkspace.CreateAcceptedPlaceholder(syncState.root, previousCreationTempRelative, previousRemote);
                        // The identity marker is bound to the accepted file id so Verify can detect
                        // if the item was replaced while it was being completed.
                        applyTransaction.Bind(acceptedId, node.folder, CreateIdentityPredicate(previousRemote));
                        CompleteCreation(node, acceptedId);
                        applyTransaction.Verify();
                    }
                }
                else if (node.folder)
                {
                    using (SafeFileOps.FileLease folderApplyTransaction = SafeFileOps.FileLease.ForNewFolder(syncState, previousCreationTempRelative, provider.IsPinned, provider.IsPlaceholder))
                    {
                        CompleteCreation(node, folderApplyTransaction.fileId);
                        folderApplyTransaction.VerifyState();
                    }
                }
                else
                {
                    // The blob is downloaded before the identity marker is opened, so the network
                    // wait happens outside it.
                    string blobLocal = await DownloadAsync(previousRemote, token, false, null);
                    using (SafeFileOps.IdentityMarker applyTransaction = SafeFileOps.IdentityMarker.Create(syncState, previousCreationTempRelative, provider.IsPinned, provider.IsPlaceholder))
                    using (FileStream localBlobRead = new FileStream(blobLocal, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        var result = SafeFileOps.WriteFileToDirectory(syncState, previousCreationTempRelative, localBlobRead, previousRemote.bytes, previousRemote.sha256, provider.IsPinned, provider.IsPlaceholder);
                        applyTransaction.Bind(result.Item2, false, null);
                        CompleteCreation(node, result.Item2);
                        applyTransaction.Verify();
                    }
                }
            }

            ValidateCreationPending(node);
            string targetRelative = node.creationPendingTargetRelative;
            string targetLocal = SafeFileOps.CombineUnderRoot(syncState.root, targetRelative);
            // If the target path already has an entry, that entry is used as the source and no
            // move is made. Otherwise the item is still at the temporary path.
            string currentCreationTempRelative = File.Exists(targetLocal) || Directory.Exists(targetLocal)
                ? targetRelative
                : node.creationPendingRelative;
            string finalRelative = node.relative;
            SafeFileOps.FileLease promotion;
            try
            {
                // FileLease.ForNode reads the path from node.relative, so it is pointed at the temporary
                // or already-moved location for the call and always restored afterwards, even when
                // opening throws.
                node.relative = currentCreationTempRelative;
                promotion = SafeFileOps.FileLease.ForNode(syncState, node, provider.IsPinned, provider.IsPlaceholder, CreateIdentityPredicate(previousRemote), true);
            }
            finally
            {
                node.relative = finalRelative;
            }
            using (promotion)
            {
                // The move only happens when the source is the temporary path.
                if (currentCreationTempRelative != targetRelative)
                    promotion.MoveTo(targetRelative);
                promotion.VerifyState();

                // The pending fields are cleared and persisted only after the first VerifyState,
                // and the lease is checked again once the new state is saved.
                node.relative = targetRelative;
                node.creationPendingRelative = null;
                node.creationPendingFileId = null;
                node.creationPendingTargetRelative = null;
                node.creationPendingRemote = null;
                PersistState();
                promotion.VerifyState();

                // Under files-on-demand a created file becomes a placeholder after promotion;
                // folders are left as they are.
                if (provider.FilesOnDemand && !node.folder)
                    ConvertCreatedFileToPlaceholder(node, previousRemote, promotion);

                promotion.Revalidate();
            }
        }

        /// <summary>
        /// Restores a node's content from a remote item through the creation path: the node's
        /// current location becomes the target and a new temporary name is chosen.
        /// </summary>
        private async Task HydrateAsync(SyncNode node, RemoteItem remote, CancellationToken token)
        {
            // Refused while the node has a pending creation, recovery or canonical staging,
            // because the fields set below would overwrite that state.
            if (HasCreationPending(node) || HasRecoveryPending(node) || HasCanonicalStaging(node))
                throw new ServiceException(EncodedStringTable.Gi(), 0, 0);
            node.creationPendingRelative = EncodedStringTable.gS() + Utilities.NewGuidString() + EncodedStringTable.ae();
            node.creationPendingTargetRelative = node.relative;
            // The remote item is stored after a JSON round trip, the same way orphans store it.
            // Both file ids are cleared so that the build phase of ProcessCreationAsync runs.
            node.creationPendingRemote = Utilities.DeserializeJson<RemoteItem>(Utilities.SerializeJson(remote));
            node.creationPendingFileId = null;
            node.fileId = null;
            // The pending fields are persisted before any file is touched.
            PersistState();
            await ProcessCreationAsync(node, token);
        }

        /// <summary>
        /// Performs one pass; runLock serialises passes with each other and with the stop overload.
        /// </summary>
        public async Task RunAsync(CancellationToken token)
        {
            await runLock.WaitAsync(token);
            try
            {
                try
                {
                    SafeFileOps.PrepareRoot(syncState, false, provider.IsPinned);
                    if (syncState.unregistered)
                    {
                        SetStatus(EncodedStringTable.DB());
                        return;
                    }
                    if (paused)
                    {
                        SaveState();
                        SetStatus(EncodedStringTable.cN());
                        return;
                    }

                    DateTime now = DateTime.UtcNow;
                    // The wake flag is consumed on every pass, but it yields a full run only if at
                    // least 15 seconds have passed since the last one. With the last full run 10
                    // seconds ago, the flag is cleared and fullRun stays false.
                    bool fullRun = Interlocked.Exchange(ref wakeRequested, 0) != 0 && now - lastFullRunTime >= TimeSpan.FromSeconds(15d);
                    if (fullRun)
                        lastFullRunTime = now;
                    conflictRaised = false;
                    issues.Clear();
                    SetStatus(EncodedStringTable.cj());
                    // applyingRemote is still set if an earlier pass stopped while applying remote
                    // items. In that case the local tree is not reconciled until the listing has
                    // been applied again.
                    if (!syncState.applyingRemote)
                        ReconcileLocalTree();
                    SaveState();
                    PublishSnapshot();

                    // An account mismatch after refreshing credentials stops the pass before the
                    // queue is touched.
                    await remoteClient.EnsureFreshCredentialsAsync(token, false);
                    if (remoteClient.Credentials.accountId != syncState.accountId)
                        throw new ServiceException(EncodedStringTable.Bt(), 0, 0);

                    await ProcessQueueAsync(token, fullRun);
                    if (paused)
                    {
                        SaveState();
                        SetStatus(EncodedStringTable.cN());
                        return;
                    }

                    ItemPage page = null;
                    // Makes up to three listing attempts. A failure whose description matches iv
                    // is swallowed on the first two attempts; on the third it propagates, and any
                    // other ServiceException propagates at once.
                    for (int attempt = 0; attempt < 3; attempt++)
                    {
                        try
                        {
                            page = await remoteClient.ListAllItemsAsync(token);
                            break;
                        }
                        catch (ServiceException ex) when (ex.description == EncodedStringTable.iv() && attempt < 2)
                        {
                        }
                    }
                    // A null page can only arrive here if the listing itself returned null.
                    if (page == null)
                        throw new ServiceException(EncodedStringTable.iv(), 0, 0);

                    var remoteIndex = SafeFileOps.IndexRemoteItems(page.items);
                    // The flag is saved before applying, so an interrupted apply is visible to the
                    // next pass. The generation is recorded and the flag cleared only after the
                    // apply returns.
                    syncState.applyingRemote = true;
                    SaveState();
                    await ApplyRemoteItemsAsync(page, remoteIndex, token);
                    syncState.generation = page.generation;
                    syncState.applyingRemote = false;
                    ReconcileLocalTree();
                    SaveState();

                    if (provider.FilesOnDemand)
                    {
                        // inSync needs an empty queue, no orphans and no node needing reconcile.
                        // Only then are placeholder folders marked, while the root is always set
                        // to the computed value, so it is cleared when work remains.
                        bool inSync = syncState.operations.Count == 0 && syncState.creationOrphans.Count == 0 && !syncState.nodes.Any(DelegateCache.Instance.NeedsReconcile);
                        if (inSync)
                        {
                            foreach (SyncNode folder in syncState.nodes.Where(DelegateCache.Instance.IsActiveFolder))
                            {
                                string folderLocal = SafeFileOps.CombineUnderRoot(syncState.root, folder.relative);
                                if (Directory.Exists(folderLocal) && provider.IsPlaceholder(folderLocal))
                                    provider.SetInSync(folderLocal, true);
                            }
                        }
                        provider.SetInSync(syncState.root, inSync);
                    }
                    PublishSnapshot();

                    string status;
                    // The idle status needs no conflict, orphan, operation error or node awaiting
                    // reconcile, plus an empty queue. A queue that holds only error-free
                    // operations gives aZ; anything else gives cO.
                    if (!conflictRaised && syncState.creationOrphans.Count <= 0
                        && !syncState.operations.Any(DelegateCache.Instance.HasOperationError)
                        && !syncState.nodes.Any(DelegateCache.Instance.NeedsReconcile))
                        status = syncState.operations.Count <= 0 ? EncodedStringTable.cn() : EncodedStringTable.aZ();
                    else
                        status = EncodedStringTable.cO();
                    SetStatus(status);
                }
                catch (ServiceException ex)
                {
                    // A ServiceException still saves and publishes state and shows its description
                    // before it is rethrown. Other exceptions only release the lock.
                    SaveState();
                    PublishSnapshot();
                    SetStatus(ex.description);
                    throw;
                }
            }
            finally
            {
                runLock.Release();
            }
        }

        /// <summary>
        /// Stops the engine, and first unregisters the root when asked.
        /// </summary>
        public async Task RunAsync(bool unregister, CancellationToken token)
        {
            // A final SyncAsync runs before paused is set and before the lock is taken.
            if (unregister && !syncState.unregistered)
                await SyncAsync(true, token);

            // paused is set before waiting for the lock, so a pass already running returns at its
            // post-queue pause check. Later passes return right after PrepareRoot.
            paused = true;
            await runLock.WaitAsync(token);
            try
            {
                SaveState();
                if (unregister && !syncState.unregistered)
                {
                    // Unregistering is refused while any node still has a pending transition. The
                    // unregistered flag is saved only after provider.Unregister returns.
                    if (syncState.nodes.Any(DelegateCache.Instance.HasPendingTransition))
                        throw new ServiceException(EncodedStringTable.iW(), 0, 0);
                    provider.Unregister(syncState.root);
                    syncState.unregistered = true;
                    SaveState();
                }
                // Sign-out runs on both paths, after any unregistering.
                await remoteClient.SignOutAsync(token);
                // The provider is kept when unregistering and disposed only on a plain
                // stop.
                if (!unregister)
                    provider.Dispose();
                SetStatus(EncodedStringTable.Dc());
            }
            finally
            {
                runLock.Release();
            }
        }

        /// <summary>
        /// Answers a provider's ranged read. request.Identity holds a JSON RemoteItem that must
        /// still match what the engine knows, or the request fails with iw.
        /// </summary>
        private async Task ProcessItemAsync(DownloadRequest request)
        {
            RemoteItem requested = Utilities.DeserializeJson<RemoteItem>(request.Identity);
            RemoteItem remote;
            CachedEntry entry;
            // A path with a creation record is checked against that record: same id and etag, a
            // file identity that passes IsWellFormedId, and the file on disk still carrying that
            // identity. Other paths are looked up by id in nodeIndex and must match its etag.
            if (creationRecords.TryGetValue(request.RelativePath ?? EncodedStringTable.T(), out entry))
            {
                remote = entry.Remote;
                if (requested == null || !Utilities.IsWellFormedId(entry.FileIdentity, 24) || remote == null
                    || requested.id != remote.id || requested.etag != remote.etag
                    || SafeFileOps.ReadFileIdentity(SafeFileOps.CombineUnderRoot(syncState.root, request.RelativePath)) != entry.FileIdentity)
                    throw new ServiceException(EncodedStringTable.iw(), 0, 0);
            }
            else if (requested == null || !nodeIndex.TryGetValue(requested.id ?? EncodedStringTable.T(), out remote) || remote.etag != requested.etag)
            {
                throw new ServiceException(EncodedStringTable.iw(), 0, 0);
            }

            // Offset may equal the size; with a non-zero size that writes nothing. A Length that
            // reaches past the end is clipped below.
            if (request.Offset < 0L || request.Length < 0L || request.Offset > remote.bytes)
                throw new ServiceException(EncodedStringTable.iw(), 0, 0);

            string blobLocal = await DownloadAsync(remote, request.CancellationToken, false, request.RelativePath);
            // checked makes an overflowing Offset + Length throw OverflowException instead of
            // wrapping. Example: size 10485760, offset 8388608 and length 4194304 give end
            // 10485760, so one 2097152-byte chunk is written.
            long end = Math.Min(remote.bytes, checked(request.Offset + request.Length));
            using (FileStream blobRead = new FileStream(blobLocal, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                blobRead.Position = request.Offset;
                byte[] buffer = new byte[4194304];
                long position = request.Offset;
                // Each iteration reads at most one 4 MiB buffer and passes it to WriteChunk at its
                // absolute position.
                while (position < end)
                {
                    request.CancellationToken.ThrowIfCancellationRequested();
                    int read = await blobRead.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, end - position), request.CancellationToken);
                    // A zero read before end means the blob is shorter than remote.bytes.
                    if (read == 0)
                        throw new ServiceException(EncodedStringTable.iX(), 0, 0);
                    provider.WriteChunk(request, position, buffer, read, 0);
                    position += read;
                }
                // A zero-byte file never enters the loop, so one empty chunk is written at offset
                // 0.
                if (remote.bytes == 0L)
                    provider.WriteChunk(request, 0L, new byte[0], 0, 0);
            }
        }
    }
}

/*
 * The SyncEngine methods here move files between full local copies and online-only placeholders,
 * reconcile pin state and clear recovery entries. ScanAsync and SyncAsync each hold runLock for a
 * whole pass over syncState.nodes. With keepPinned, SyncAsync first runs RunRecoveryLoopAsync over
 * syncState.creationOrphans; otherwise it calls RetryCreationOrphans. StageCanonicalAsync
 * downloads a remote version, writes it over the local file and records a backup path in
 * node.canonicalBackup. RefreshPlaceholdersAsync reapplies pin state to a node and its
 * descendants; node fields such as localHash, materializedRemote and pinned are saved through
 * PersistState or SaveState after they change.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CloudSync;
using EncodedStringTables;

namespace Sync
{
    internal sealed partial class SyncEngine : IDisposable
    {
        /// <summary>
        /// Converts verified local copies back into online-only placeholders. A node is skipped
        /// when it is a folder-kind remote, is pinned, or has staging, creation, related recovery
        /// or queued operations, so only settled leaf files are touched.
        /// </summary>
        public async Task ScanAsync(CancellationToken token)
        {
            // When FilesOnDemand is false the method throws before runLock is taken, so no release
            // is needed on that path.
            if (!provider.FilesOnDemand)
            {
                throw new ServiceException(EncodedStringTable.cW(), 0, 0);
            }
            // Holds runLock for the whole pass so this pass never interleaves with
            // a sync pass, which takes the same lock.
            await runLock.WaitAsync(token);
            try
            {
                // Nodes with no remote are never visited, and every check below is made again for
                // each node as enumeration reaches it.
                foreach (var item in syncState.nodes.Where((SyncNode i) => i.remote != null && i.remote.kind != EncodedStringTable.bh() && !i.pinned))
                {
                    token.ThrowIfCancellationRequested();
                    // Any queued operation for the same node key means local state may still
                    // change, so converting it now could discard pending work.
                    if (item.pendingCanonical || item.restorePending || HasCreationPending(item) || HasRelatedRecoveryPending(item) || syncState.operations.Any((PendingOperation operation) => operation.nodeKey == item.key))
                    {
                        continue;
                    }
                    // CombineUnderRoot builds the absolute path from syncState.root and the node's
                    // relative path; the same call is repeated inside the lease predicate so the
                    // leased candidate must equal this path.
                    string path = SafeFileOps.CombineUnderRoot(syncState.root, item.relative);
                    // A missing path or a remote hash that is not exactly 64 characters ends
                    // this pass for the node, and it is left as is.
                    if (!provider.Exists(path) || !Utilities.IsWellFormedId(item.remote.sha256, 64))
                    {
                        continue;
                    }
                    // A hydrated file is accepted by comparing stored metadata only, while any
                    // other existing file falls through to the content hash check further down.
                    if (provider.IsHydrated(path))
                    {
                        // materializedRemote, when set, is the version expected on disk, so it
                        // must match item.remote in kind, byte count and sha256; a recorded
                        // localHash must also equal the remote hash, while a null localHash
                        // passes.
                        var expected = item.materializedRemote ?? item.remote;
                        if (expected == null || expected.kind != item.remote.kind || expected.bytes != item.remote.bytes || expected.sha256 != item.remote.sha256 || item.localHash != null && item.localHash != item.remote.sha256)
                        {
                            continue;
                        }
                        using (var lease = SafeFileOps.FileLease.ForNode(syncState, item, provider.IsPinned, provider.IsPlaceholder, (string candidate) => candidate == SafeFileOps.CombineUnderRoot(syncState.root, item.relative), false))
                        {
                            // The download result is not used here; the call only runs when the
                            // remote cannot defer its download.
                            if (!item.remote.canDeferDownload)
                            {
                                await DownloadAsync(item.remote, token, false, null);
                            }
                            ApplyProviderPlaceholder(item, item.remote, lease);
                            // State is updated and persisted before dehydration, so a failure in
                            // DehydrateFile leaves the node recorded with the applied remote and
                            // no materializedRemote.
                            item.materializedRemote = null;
                            item.localHash = item.remote.sha256;
                            PersistState();
                            // The lease is closed before DehydrateFile, which receives the file id
                            // and Revalidate to check identity again afterwards.
                            lease.Close();
                            DehydrateFile(item, path, lease.fileId, lease.Revalidate);
                        }
                        // The hydrated branch always ends here and never reaches the hashing
                        // branch below.
                        continue;
                    }
                    using (var session = OpenFileHandle(item, false, item.remote))
                    {
                        string hash = ComputeStreamHash(session);
                        // The content hash must equal the remote sha256 and, when recorded,
                        // localHash; for example, a null localHash with a matching hash passes,
                        // while a matching hash with a different localHash skips the node.
                        if (hash != item.remote.sha256 || item.localHash != null && hash != item.localHash)
                        {
                            continue;
                        }
                        if (!item.remote.canDeferDownload)
                        {
                            await DownloadAsync(item.remote, token, false, null);
                        }
                        // Handles are released before CommitUploaded, which works on the path;
                        // ValidateChain is called again afterwards for the session.FileId handle.
                        session.Finish();
                        session.ValidateChain();
                        provider.CommitUploaded(syncState.root, item.relative, item.remote, hash, session.FileId);
                        session.ValidateChain();
                        // VerifyRemoteState runs after the commit with the same file id, and node
                        // fields are updated only if it returns without throwing.
                        VerifyRemoteState(item, item.remote, path, session.FileId);
                        item.materializedRemote = null;
                        item.localHash = hash;
                        DehydrateFile(item, path, session.FileId, session.ValidateChain);
                    }
                }
            }
            finally
            {
                // Releasing in finally lets a cancellation or an exception from any node still
                // free runLock for the next pass.
                runLock.Release();
            }
        }

        /// <summary>
        /// Applies the requested pin state to every node whose remote kind is not
        /// EncodedStringTable.bh(); an unregistered state returns before runLock is taken.
        /// </summary>
        public async Task SyncAsync(bool keepPinned, CancellationToken token)
        {
            if (syncState.unregistered)
            {
                return;
            }
            await runLock.WaitAsync(token);
            try
            {
                if (keepPinned)
                {
                    await RunRecoveryLoopAsync(token);
                }
                else
                {
                    RetryCreationOrphans();
                }
                foreach (var item in syncState.nodes.Where((SyncNode i) => i.remote != null && i.remote.kind != EncodedStringTable.bh()))
                {
                    string path = SafeFileOps.CombineUnderRoot(syncState.root, item.relative);
                    // The pinned flag is saved before the skip checks, so nodes with staging,
                    // creations or related recovery still record the requested state.
                    item.pinned = keepPinned;
                    SaveState();
                    if (HasCanonicalStaging(item) || HasCreationPending(item) || HasRelatedRecoveryPending(item))
                    {
                        continue;
                    }
                    // A full local file under files-on-demand is hashed and queued for upload when
                    // the remote hash is null or differs, and no in-sync or pin change is applied
                    // to it.
                    if (provider.FilesOnDemand && File.Exists(path) && !provider.IsPlaceholder(path))
                    {
                        using (var session = SafeFileOps.OpenFile(syncState, item, provider.IsPinned, provider.IsPlaceholder, false))
                        {
                            string hash = ComputeStreamHash(session);
                            if (item.remote.sha256 == null || hash != item.remote.sha256)
                            {
                                QueueUpload(item, session, hash);
                            }
                        }
                        continue;
                    }
                    // SetInSync runs for placeholders, for missing files and for every path when
                    // FilesOnDemand is false.
                    provider.SetInSync(path, keepPinned);
                    SaveState();
                    if (keepPinned && provider.FilesOnDemand)
                    {
                        // Clearing the pin and then setting it again on a thread-pool task makes
                        // SetPinned(true) be applied even to a path that was already pinned.
                        await Task.Run(() =>
                        {
                            provider.SetPinned(path, false);
                            provider.SetPinned(path, true);
                        }, token);
                    }
                }
            }
            finally
            {
                runLock.Release();
            }
        }

        private async Task StageCanonicalAsync(SyncNode node, PendingOperation operation, RemoteItem remote, CancellationToken token)
        {
            // The download runs before any check, so every branch below has a staged file
            // available, including the ones that return without using it.
            string stagedPath = await DownloadAsync(remote, token, false, null);
            string path = SafeFileOps.CombineUnderRoot(syncState.root, node.relative);
            try
            {
                // An existing staging for the node is committed directly, without reading the
                // local file.
                if (HasCanonicalStaging(node))
                {
                    CommitCanonicalStage(node, operation, remote);
                    return;
                }
                if (File.Exists(path))
                {
                    using (var session = OpenFileHandle(node, true, null))
                    {
                        string hash = ComputeStreamHash(session);
                        // A local file that already holds the remote content needs no staging, so
                        // the node is marked settled and any backup path is dropped.
                        if (hash == remote.sha256)
                        {
                            node.localHash = hash;
                            node.pendingCanonical = false;
                            node.canonicalBackup = null;
                            return;
                        }
                        // A local hash that matches neither the remote nor the operation's sha256
                        // returns with pendingCanonical still set.
                        if (hash != operation.sha256)
                        {
                            return;
                        }
                        MarkInSyncIfOnDemand(session);
                        string backup = session.CreateRecoveryPath(node.relative, EncodedStringTable.Db());
                        // The backup path is stored relative to the root: with root "C:\Sync\"
                        // trimmed to "C:\Sync" (7 characters) plus 1 for the separator,
                        // "C:\Sync\a\x" becomes "a\x".
                        node.canonicalBackup = backup.Substring(syncState.root.TrimEnd(new char[]
                        {
                            '\\'
                        }).Length + 1);
                        using (var stream = new FileStream(stagedPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            // WriteToStore copies the staged download with its expected size and
                            // hash, and its result is passed to RecordCanonicalStage.
                            RecordCanonicalStage(node, operation, remote, session.WriteToStore(stream, remote.bytes, remote.sha256));
                        }
                        // The open file is renamed to the recorded backup path, and its identity
                        // is checked again after the rename.
                        session.Rename(node.canonicalBackup);
                        session.Revalidate();
                        DetachIfOnDemand(session);
                    }
                }
                else if (node.canonicalBackup != null)
                {
                    // With no file at the path but a recorded backup, staging resumes by writing
                    // into the backup session instead.
                    using (var session = SafeFileOps.OpenCanonicalBackup(syncState, node, provider.IsPinned, provider.IsPlaceholder, CreateMatchPredicate(node, null), true))
                    {
                        MarkInSyncIfOnDemand(session);
                        using (var stream = new FileStream(stagedPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            RecordCanonicalStage(node, operation, remote, session.WriteToStore(stream, remote.bytes, remote.sha256));
                        }
                        DetachIfOnDemand(session);
                    }
                }
                else
                {
                    // With neither a file nor a backup, an operation of kind
                    // EncodedStringTable.fv() is queued and pendingCanonical is cleared without a
                    // commit.
                    QueueOperation(node, EncodedStringTable.fv(), null, null);
                    node.pendingCanonical = false;
                    return;
                }
                CommitCanonicalStage(node, operation, remote);
            }
            catch (IOException)
            {
                // Only IOException is wrapped into ServiceException; other exceptions propagate
                // unchanged.
                throw new ServiceException(EncodedStringTable.co(), 0, 0);
            }
        }

        private async Task RunRecoveryLoopAsync(CancellationToken token)
        {
            RetryCreationOrphans();
            // The ToArray snapshot lets entries be removed from syncState.creationOrphans during
            // the loop.
            RecoveryEntry[] array = syncState.creationOrphans.ToArray();
            foreach (RecoveryEntry entry in array)
            {
                token.ThrowIfCancellationRequested();
                // Entries resolved here need no lease and stay out of the steps below.
                if (TryResolveOrphan(entry))
                {
                    continue;
                }
                using (var lease = SafeFileOps.FileLease.ForOrphan(syncState, entry, provider.IsPinned, provider.IsPlaceholder, CreateIdentityPredicate(entry.remote)))
                {
                    // Remotes of the EncodedStringTable.bh() kind are handled as a tree through a
                    // walker opened on the leased file id.
                    if (entry.remote.kind == EncodedStringTable.bh())
                    {
                        string path = lease.Path;
                        lease.Close();
                        using (var walker = SafeFileOps.OpenTreeWalker(syncState, path, provider.IsPinned, provider.IsPlaceholder, lease.fileId))
                        {
                            // The walked tree must hold the leased folder with the entry's identity,
                            // which is detached from the placeholder system; otherwise recovery stops
                            // with an error.
                            if (!walker.Walk(new RecoveryDirectoryDetacher { Name = path, Context = new OrphanContext { Entry = entry, Lease = lease, Engine = this } }.TryDetach, true))
                            {
                                throw new ServiceException(EncodedStringTable.Gm(), 0, 0);
                            }
                            // Verification runs once under the lease, then the entry is removed
                            // and persisted, and both the lease and the tree are checked again
                            // afterwards.
                            lease.RunWithinLease(walker.Verify);
                            syncState.creationOrphans.Remove(entry);
                            PersistState();
                            lease.Revalidate();
                            walker.Verify();
                        }
                        continue;
                    }
                    // Only paths carrying the expected reparse tag go through the placeholder
                    // steps; others go straight to MarkRecovered.
                    if (SafeFileOps.HasExpectedReparseTag(lease.Path))
                    {
                        provider.SetInSync(lease.Path, true);
                        if (provider.IsHydrated(lease.Path))
                        {
                            await DownloadAsync(entry.remote, token, false, null);
                            await Task.Run(() =>
                            {
                                provider.SetPinned(lease.Path, false);
                                provider.SetPinned(lease.Path, true);
                            }, token);
                        }
                        // After the optional download and re-pin, a path that is still hydrated
                        // ends recovery with an error.
                        if (provider.IsHydrated(lease.Path))
                        {
                            throw new ServiceException(EncodedStringTable.DD(), 0, 0);
                        }
                        lease.VerifyState();
                        IFileNotifier notifier = provider as IFileNotifier;
                        // Detaching requires the provider to implement IFileNotifier; otherwise
                        // recovery fails with an error.
                        if (notifier == null)
                        {
                            throw new ServiceException(EncodedStringTable.Ga(), 0, 0);
                        }
                        string localPath = lease.Path;
                        // The lease is closed before DetachRecoveryFile, which is passed the saved path
                        // and the lease's file id.
                        lease.Close();
                        notifier.DetachRecoveryFile(localPath, entry.remote, lease.fileId, null);
                        lease.SetFilter(null);
                    }
                    // The entry is marked recovered, removed and persisted, and the lease state is
                    // verified once more after the save.
                    lease.MarkRecovered();
                    syncState.creationOrphans.Remove(entry);
                    PersistState();
                    lease.VerifyState();
                }
            }
        }

        private async Task RefreshPlaceholdersAsync(SyncNode target, CancellationToken token)
        {
            if (!provider.FilesOnDemand)
            {
                return;
            }
            // Selects the target and its descendants by a case-insensitive prefix with a
            // backslash, so target "a" matches "a\b.txt" but not "ab.txt"; ToArray fixes the set
            // before awaiting.
            SyncNode[] nodes = syncState.nodes.Where((SyncNode candidate) => candidate == target || candidate.relative.StartsWith(target.relative + "\\", StringComparison.OrdinalIgnoreCase)).ToArray();
            foreach (SyncNode node in nodes)
            {
                string path = SafeFileOps.CombineUnderRoot(syncState.root, node.relative);
                // Missing paths and full local files are left untouched; only existing
                // placeholders are refreshed.
                if (!File.Exists(path) || !provider.IsPlaceholder(path))
                {
                    continue;
                }
                bool hydrated = provider.IsHydrated(path);
                // A hydrated, unpinned node with no queued operation first tries an in-place
                // metadata update, and success ends the work for that node.
                if (hydrated && !node.pinned && !syncState.operations.Any((PendingOperation operation) => operation.nodeKey == node.key))
                {
                    if (provider.TryUpdateMetadata(path, node.materializedRemote ?? node.remote))
                    {
                        continue;
                    }
                }
                provider.SetInSync(path, true);
                if (hydrated)
                {
                    // Otherwise the in-sync flag is set, and hydrated content is downloaded again,
                    // with true as the third argument, before the pin is cleared and set.
                    await DownloadAsync(node.materializedRemote ?? node.remote, token, true, null);
                    await Task.Run(() =>
                    {
                        provider.SetPinned(path, false);
                        provider.SetPinned(path, true);
                    }, token);
                }
                // Any placeholder still hydrated at this point stops the whole refresh with an
                // error.
                if (provider.IsHydrated(path))
                {
                    throw new ServiceException(EncodedStringTable.DD(), 0, 0);
                }
            }
        }
    }
}

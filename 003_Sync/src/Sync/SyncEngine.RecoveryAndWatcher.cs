/*
 * Handles the recovery side of the sync engine and the background loop that runs it. It renames
 * tracked nodes, retries creation orphans, detaches or dehydrates on-demand placeholders, and
 * moves files or folders into recovery locations, replaying any pending uploads there before
 * retiring the nodes. It also checks remote trash ancestry to find restore targets. All of these
 * methods read and change the shared syncState: its nodes, operations and creationOrphans lists.
 * Changes are saved with SaveState or PersistState, and where a lease, session or walker is held
 * it is checked again after the disk changes and the save. Watcher and timer events only signal
 * the loop, which waits, pauses briefly and then runs a full pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CloudSync;
using EncodedStringTables;

namespace Sync
{
    internal sealed partial class SyncEngine : IDisposable
    {
        /// <summary>
        /// Moves a node to newRelative while holding a lease on its file, then rewrites the node's
        /// stored path. For a folder it also rewrites every node the matcher selects inside the old
        /// folder, so the saved tree keeps matching the disk.
        /// </summary>
        private void RenameNode(SyncNode node, string newRelative)
        {
            PathKeyMatcher matcher = new PathKeyMatcher();
            matcher.Engine = this;
            matcher.Item = node;
            // The old path is captured before the node is changed, because it is needed later for
            // the child prefix replacement.
            matcher.RelativeFolder = matcher.Item.relative;
            SafeFileOps.CombineUnderRoot(syncState.root, newRelative);
            using (SafeFileOps.FileLease lease = SafeFileOps.FileLease.ForNode(syncState, matcher.Item, provider.IsPinned, provider.IsPlaceholder, matcher.IsLocalPathOfItem, true))
            {
                // A case-only rename such as "Doc" to "doc" resolves to an item that already
                // exists. If that item's file identity is not the leased one, a different item
                // holds the name, so the rename throws rather than move onto it.
                if (string.Equals(matcher.RelativeFolder, newRelative, StringComparison.OrdinalIgnoreCase) && matcher.RelativeFolder != newRelative && SafeFileOps.ReadFileIdentity(SafeFileOps.CombineUnderRoot(syncState.root, newRelative)) != lease.fileId)
                {
                    throw new ServiceException(EncodedStringTable.cz(), 0, 0);
                }
                // The move and a lease check both happen before any stored path is changed, so a
                // failed move leaves the state untouched.
                lease.MoveTo(newRelative);
                lease.VerifyState();
                matcher.Item.relative = newRelative;
                if (matcher.Item.folder)
                {
                    foreach (SyncNode child in syncState.nodes.Where(matcher.IsOtherItemInFolder))
                    {
                        // Only the old prefix is cut off and the rest, including its leading
                        // separator, is kept. Example: old "A", new "B", child "A\x\y.txt" becomes
                        // "B" + "\x\y.txt" = "B\x\y.txt".
                        child.relative = newRelative + child.relative.Substring(matcher.RelativeFolder.Length);
                    }
                }
                SaveState();
                // The lease is checked once more after the save, so a change to the item during
                // the save still raises an error.
                lease.VerifyState();
            }
        }

        /// <summary>
        /// Retries each creation orphan in turn. An orphan's failure is recorded as a conflict and
        /// does not stop the others.
        /// </summary>
        private void RetryCreationOrphans()
        {
            // The loop runs over a copy, because TryResolveOrphan removes entries from
            // creationOrphans during the loop.
            foreach (RecoveryEntry orphan in syncState.creationOrphans.ToArray())
            {
                try
                {
                    if (TryResolveOrphan(orphan))
                    {
                        continue;
                    }
                    using (SafeFileOps.FileLease lease = SafeFileOps.FileLease.ForOrphan(syncState, orphan, provider.IsPinned, provider.IsPlaceholder, CreateIdentityPredicate(orphan.remote)))
                    {
                        // A recovery path and file id are chosen only once and saved before the
                        // commit. A later retry then reuses the same path instead of choosing a
                        // new one.
                        if (orphan.recoveryRelative == null)
                        {
                            string recoveryRelative = lease.GetRecoveryPath();
                            orphan.recoveryFileId = lease.fileId;
                            orphan.recoveryRelative = recoveryRelative;
                            PersistState();
                        }
                        lease.CommitRecovery();
                        lease.VerifyState();
                        PersistState();
                    }
                }
                catch (ServiceException ex)
                {
                    // The conflict is reported at the recovery path when one has been assigned, or
                    // else at the orphan's own relative path. Exception types other than these
                    // three propagate and end the whole retry.
                    RecordConflict(ex.description, orphan.recoveryRelative ?? orphan.relative);
                }
                catch (UnauthorizedAccessException)
                {
                    RecordConflict(EncodedStringTable.Gj(), orphan.recoveryRelative ?? orphan.relative);
                }
                catch (IOException)
                {
                    RecordConflict(EncodedStringTable.co(), orphan.recoveryRelative ?? orphan.relative);
                }
            }
        }

        /// <summary>
        /// Returns false when OrphanRecovery.Open gives null, so the caller falls back to the lease
        /// route. Otherwise the orphan is dropped from the list and saved between two checks, and a
        /// conflict is recorded at its original path.
        /// </summary>
        private bool TryResolveOrphan(RecoveryEntry orphan)
        {
            using (SafeFileOps.OrphanRecovery recovery = SafeFileOps.OrphanRecovery.Open(syncState, orphan, provider.IsPinned, provider.IsPlaceholder))
            {
                if (recovery == null)
                {
                    return false;
                }
                recovery.VerifyOrphan();
                // The in-memory removal comes first so that the save writes the list without this
                // orphan.
                syncState.creationOrphans.Remove(orphan);
                try
                {
                    PersistState();
                    recovery.VerifyOrphan();
                }
                catch
                {
                    // If the save or the second check fails, the entry is put back and saved again
                    // before rethrowing. The stored list then still holds an orphan that was not
                    // resolved, and the Contains check stops a duplicate entry.
                    if (!syncState.creationOrphans.Contains(orphan))
                    {
                        syncState.creationOrphans.Add(orphan);
                        PersistState();
                    }
                    throw;
                }
                RecordConflict(EncodedStringTable.GK(), orphan.originalRelative);
                return true;
            }
        }

        /// <summary>
        /// Returns true only when files on demand is enabled, the path is a placeholder, a tracked
        /// node matches the same file and, for a file, no hydrated content is left. The dehydrate
        /// flag marks a file in sync and drops its content. The notify flag detaches the item
        /// through the provider's notifier.
        /// </summary>
        private bool TryHandleOnDemand(string path, string fileId, bool isFolder, bool dehydrate, bool notify)
        {
            // The context fields are set first because MatchesSameFile reads them, and Remote is
            // filled in before that search.
            OnDemandContext context = new OnDemandContext();
            context.IsFolder = isFolder;
            context.FileId = fileId;
            context.Engine = this;
            if (!provider.FilesOnDemand || !provider.IsPlaceholder(path))
            {
                return false;
            }
            context.Remote = provider.GetMetadata(path);
            if (syncState.nodes.FirstOrDefault(context.MatchesSameFile) == null)
            {
                return false;
            }
            if (!context.IsFolder)
            {
                if (dehydrate)
                {
                    provider.SetInSync(path, true);
                    if (provider.IsHydrated(path))
                    {
                        provider.Dehydrate(path);
                    }
                }
                // This check runs even after dehydrating, so a file whose content could not be
                // dropped still makes the method return false.
                if (provider.IsHydrated(path))
                {
                    return false;
                }
            }
            if (notify)
            {
                IFileNotifier notifier = provider as IFileNotifier;
                // Notification is required in this mode. A provider without IFileNotifier is an
                // error and is never silently skipped.
                if (notifier == null)
                {
                    throw new ServiceException(EncodedStringTable.Ga(), 0, 0);
                }
                if (context.IsFolder)
                {
                    notifier.DetachRecoveryDirectory(path, context.Remote, context.FileId);
                }
                else
                {
                    notifier.DetachRecoveryFile(path, context.Remote, context.FileId, null);
                }
            }
            return true;
        }

        /// <summary>
        /// Walks the tree at path with TryDeferDownload as the per-item callback. If the walk
        /// reports false, it throws before any recovery path is chosen.
        /// </summary>
        private void MoveWithCheck(SyncNode node, string path, string fileId)
        {
            using (SafeFileOps.TreeWalker walker = SafeFileOps.OpenTreeWalkerUnchecked(syncState, path, provider.IsPinned, provider.IsPlaceholder, fileId))
            {
                if (!walker.WalkPlaceholders(TryDeferDownload))
                {
                    throw new ServiceException(EncodedStringTable.Gk(), 0, 0);
                }
            }
        }

        /// <summary>
        /// Prepares the recovery folder for a folder node, reusing an existing pending recovery
        /// only when it fits this call exactly.
        /// </summary>
        private string ResolveRecoveryPath(SyncNode node, string originalRelative, string reason)
        {
            RecoveryMarker marker = new RecoveryMarker();
            marker.Item = node;
            marker.OriginalRelative = originalRelative;
            marker.Reason = reason;
            marker.Engine = this;
            if (HasRecoveryPending(marker.Item))
            {
                // A pending record is accepted only when every pending field agrees with this
                // request. Its kind must be null or the one allowed kind, and it must have no body
                // or copy fields. Its file id must be well formed (24) and equal the node's
                // current one, its original path and reason must match, and its target path must
                // be non-empty. Any other mix throws rather than guess which step was interrupted.
                if (marker.Item.recoveryPendingKind != null && marker.Item.recoveryPendingKind != EncodedStringTable.GL() || (marker.Item.recoveryPendingBodyFile != null || marker.Item.recoveryPendingBodySha256 != null || marker.Item.recoveryPendingCopyKey != null || marker.Item.recoveryPendingCopyOperationId != null || !Utilities.IsWellFormedId(marker.Item.recoveryPendingFileId, 24) || marker.Item.recoveryPendingFileId != marker.Item.fileId || marker.Item.recoveryPendingOriginalRelative != marker.OriginalRelative || marker.Item.recoveryPendingReason != marker.Reason || string.IsNullOrEmpty(marker.Item.recoveryPendingRelative)))
                {
                    throw new ServiceException(EncodedStringTable.Ge(), 0, 0);
                }
            }
            string pendingPath = marker.Item.recoveryPendingRelative == null ? null : SafeFileOps.CombineUnderRoot(syncState.root, marker.Item.recoveryPendingRelative);
            // If an earlier attempt already moved the folder to its pending location, the walk
            // starts there. Otherwise it starts from the original location.
            string sourcePath = pendingPath != null && Directory.Exists(pendingPath) ? pendingPath : SafeFileOps.CombineUnderRoot(syncState.root, marker.OriginalRelative);
            MoveWithCheck(marker.Item, sourcePath, marker.Item.fileId);
            return SafeFileOps.EnsureFolder(syncState, marker.Item, marker.OriginalRelative, marker.Reason, provider.IsPinned, provider.IsPlaceholder, marker.Item.recoveryPendingRelative, marker.SetRecoveryPath, marker.CanRecoverPath, marker.TryRecoverPath);
        }

        /// <summary>
        /// Retires a recovered subtree in three passes over one snapshot of its nodes. The snapshot
        /// is taken once, so all passes see the same nodes even after the third pass sets their
        /// retired flags.
        /// </summary>
        private void ReplayOperations(SyncNode node, Dictionary<string, RemoteItem> remoteById)
        {
            ActiveSubtreeMatcher subtree = new ActiveSubtreeMatcher();
            subtree.Item = node;
            SyncNode[] subtreeNodes = syncState.nodes.Where(subtree.IsActiveSubtreeItem).ToArray();
            foreach (SyncNode current in subtreeNodes)
            {
                BodyNodeMatcher bodyMatcher = new BodyNodeMatcher();
                bodyMatcher.Item = current;
                foreach (PendingOperation operation in syncState.operations.Where(bodyMatcher.HasBodyFileOperation).ToArray())
                {
                    // First pass: each pending body upload is written out as a stored file beside
                    // its node, named with its operation id, so the content is kept before the
                    // operation is dropped.
                    using (FileStream stream = new FileStream(blobStore.GetStoredPath(operation.bodyFile), FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // The stored blob is hashed and checked against the recorded SHA-256
                        // before anything is written. A mismatch throws before any node is
                        // retired.
                        if (Utilities.ComputeStreamSha256Hex(stream) != operation.sha256)
                        {
                            throw new ServiceException(EncodedStringTable.cw(), 0, 0);
                        }
                        // Hashing read the stream to its end, so it is rewound before the same
                        // stream is written out.
                        stream.Position = 0L;
                        SafeFileOps.WriteStoredFile(syncState, bodyMatcher.Item.relative, EncodedStringTable.Gl() + operation.opId, stream, stream.Length, operation.sha256, provider.IsPinned, provider.IsPlaceholder, operation.opId);
                    }
                }
            }
            foreach (SyncNode current in subtreeNodes)
            {
                NodeMatcher nodeMatcher = new NodeMatcher();
                nodeMatcher.Item = current;
                // Second pass: a journal entry is written for every operation tied to a subtree
                // node, before the third pass removes those operations.
                foreach (PendingOperation operation in syncState.operations.Where(nodeMatcher.HasItemNodeKey).ToArray())
                {
                    WriteOperationJournal(operation, EncodedStringTable.GM());
                }
            }
            foreach (SyncNode current in subtreeNodes)
            {
                KeyNodeMatcher keyMatcher = new KeyNodeMatcher();
                keyMatcher.Item = current;
                // Third pass: the current remote etag is kept as the retired identity. The node is
                // then marked retired and its operations are removed.
                keyMatcher.Item.retiredIdentityEtag = keyMatcher.Item.remote?.etag;
                keyMatcher.Item.restorePending = false;
                keyMatcher.Item.retired = true;
                syncState.operations.RemoveAll(keyMatcher.HasItemKeyMatch);
                RemoteItem latest;
                // If the latest listing still holds the node's remote item, the node takes that
                // newer copy. Otherwise it keeps the one it had.
                if (keyMatcher.Item.remote != null && remoteById.TryGetValue(keyMatcher.Item.remote.id, out latest))
                {
                    keyMatcher.Item.remote = latest;
                }
                ClearRecoveryPending(keyMatcher.Item);
            }
            // A single conflict is recorded for the subtree root, not one for each node, and
            // everything is saved once at the end.
            RecordConflict(EncodedStringTable.cY(), subtree.Item.relative);
            PersistState();
        }

        private void RecoverMove(SyncNode node, string path, Dictionary<string, RemoteItem> remoteById)
        {
            // The node must have a pending recovery for its current file id. Otherwise the
            // recovery record and the disk may describe different items, so it throws.
            if (!HasRecoveryPending(node) || node.recoveryPendingFileId != node.fileId)
            {
                throw new ServiceException(EncodedStringTable.Ge(), 0, 0);
            }
            using (SafeFileOps.TreeWalker walker = SafeFileOps.OpenTreeWalker(syncState, path, provider.IsPinned, provider.IsPlaceholder, node.recoveryPendingFileId))
            {
                // Each placeholder in the tree is passed to TryDownloadNow. Any placeholder it
                // cannot handle aborts the move before operations are replayed.
                if (!walker.Walk(TryDownloadNow, true))
                {
                    throw new ServiceException(EncodedStringTable.Gm(), 0, 0);
                }
                walker.Verify();
                ReplayOperations(node, remoteById);
                // The walker is checked before and after the replay, so a change to the tree
                // during the replay is still detected.
                walker.Verify();
            }
        }

        /// <summary>
        /// Moves a node aside into a recovery location. Folders go to ResolveRecoveryPath; files
        /// are handled here under a locked session.
        /// </summary>
        private string FinishRecovery(string path, string relative, string reason, SyncNode node)
        {
            if (node == null)
            {
                throw new ServiceException(EncodedStringTable.GB(), 0, 0);
            }
            if (node.folder)
            {
                return ResolveRecoveryPath(node, relative, reason);
            }
            using (SafeFileOps.LockedSession session = OpenFileHandle(node, true, null))
            {
                // The locked handle must resolve to the expected path, compared ignoring case, or
                // the file found by id is somewhere else and the method throws.
                if (!session.Path.Equals(path, StringComparison.OrdinalIgnoreCase))
                {
                    throw new ServiceException(EncodedStringTable.bg(), 0, 0);
                }
                MarkInSyncIfOnDemand(session);
                // A local hash that differs from the recorded one is only recorded as a conflict.
                // The file is still moved, so local edits are kept rather than lost.
                if (node.localHash != null && ComputeStreamHash(session) != node.localHash)
                {
                    RecordConflict(EncodedStringTable.cV(), relative);
                }
                string recoveryRelative = session.CreateRecoveryPath(relative, reason);
                // The recovery is marked pending before the rename, so an interruption after the
                // rename leaves a record that points at the new location. The pending kind depends
                // on whether the reason equals the value passed in ReplayOperations.
                MarkRecoveryPending(node, recoveryRelative, reason, reason == EncodedStringTable.cY() ? EncodedStringTable.GF() : EncodedStringTable.Gf(), null, null);
                session.Rename(node.recoveryPendingRelative);
                session.Revalidate();
                DetachIfOnDemand(session);
            }
            // Kinds other than the replay kind continue through RecoverPendingChange. The replay
            // kind returns the absolute pending path and leaves the replay to the caller.
            if (!(node.recoveryPendingKind == EncodedStringTable.GF()))
            {
                return RecoverPendingChange(node, null);
            }
            return SafeFileOps.CombineUnderRoot(syncState.root, node.recoveryPendingRelative);
        }

        /// <summary>
        /// Walks up the parentId chain and returns true if the item or any known ancestor is
        /// trashed. Example: a file in a folder F that is trashed gives true through F. The walk
        /// stops with false at a root, or at a parent id missing from remoteById, because
        /// TryGetValue then sets current to null.
        /// </summary>
        private static bool IsInTrash(RemoteItem item, Dictionary<string, RemoteItem> remoteById)
        {
            RemoteItem current = item;
            while (current != null)
            {
                if (current.trashed)
                {
                    return true;
                }
                if (current.parentId == null)
                {
                    break;
                }
                remoteById.TryGetValue(current.parentId, out current);
            }
            return false;
        }

        /// <summary>
        /// Checks each path component from the root down. A reparse point anywhere, or an
        /// intermediate component that is not a directory, gives false.
        /// </summary>
        private bool IsSafeLocalPath(string relative)
        {
            SafeFileOps.CombineUnderRoot(syncState.root, relative);
            string current = syncState.root;
            string[] parts = relative.Split('\\');
            for (int i = 0; i < parts.Length; i++)
            {
                current = Path.Combine(current, parts[i]);
                try
                {
                    FileAttributes attributes = File.GetAttributes(current);
                    if ((attributes & FileAttributes.ReparsePoint) != 0 || i < parts.Length - 1 && (attributes & FileAttributes.Directory) == 0)
                    {
                        return false;
                    }
                }
                catch (FileNotFoundException)
                {
                    // A missing component means the rest of the path does not exist yet, so
                    // nothing beneath it can be a link, and the path is accepted.
                    return true;
                }
                catch (DirectoryNotFoundException)
                {
                    return true;
                }
                catch (IOException)
                {
                    // Other I/O, access or security errors give false, because the component
                    // cannot be checked.
                    return false;
                }
                catch (UnauthorizedAccessException)
                {
                    return false;
                }
                catch (System.Security.SecurityException)
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Finds the nearest tracked folder to restore into for a trashed remote item that belongs
        /// to this node, has the required role and can be written. Returns null when any condition
        /// fails.
        /// </summary>
        private SyncNode FindRestoreTarget(SyncNode node, RemoteItem remote, Dictionary<string, RemoteItem> remoteById, Dictionary<string, string> pathsById)
        {
            if (remote == null || (node.remote?.id != remote.id || remote.role != EncodedStringTable.GN() || !remote.canWrite || !IsInTrash(remote, remoteById)))
            {
                return null;
            }
            HashSet<string> visited = new HashSet<string>(StringComparer.Ordinal);
            AcknowledgedFolderMatcher matcher = new AcknowledgedFolderMatcher();
            matcher.Expected = remote;
            while (matcher.Expected?.parentId != null)
            {
                // The visited set ends the walk on a parent cycle, and an unknown parent ends it
                // as well. TryGetValue writes the parent straight into matcher.Expected, so
                // IsAcknowledgedFolder tests against the current ancestor.
                if (!visited.Add(matcher.Expected.id) || !remoteById.TryGetValue(matcher.Expected.parentId, out matcher.Expected))
                {
                    return null;
                }
                SyncNode folder = syncState.nodes.FirstOrDefault(matcher.IsAcknowledgedFolder);
                // Ancestors are tried from the nearest one upward. The first tracked folder whose
                // remote item is trashed, has the role and can be written is returned.
                if (folder != null && matcher.Expected.trashed && matcher.Expected.role == EncodedStringTable.GN() && matcher.Expected.canWrite)
                {
                    return folder;
                }
            }
            return null;
        }

        private bool HasMatchingNodes(SyncNode node)
        {
            RelatedOperationMatcher matcher = new RelatedOperationMatcher();
            matcher.Target = node;
            matcher.Engine = this;
            return syncState.nodes.Any(matcher.OverlapsWithOperation);
        }

        private bool HasOwnTrashLocation(SyncNode node)
        {
            TrashAncestorMatcher matcher = new TrashAncestorMatcher();
            matcher.Location = node;
            // Every stored trash-location field must be well formed: the ancestor id (32) and both
            // etags (64). HasMatchingNodes must also hold before any node is searched for the
            // ancestor.
            if (matcher.Location.remote == null || !Utilities.IsWellFormedId(matcher.Location.ownTrashLocationAncestorId, 32) || !Utilities.IsWellFormedId(matcher.Location.ownTrashLocationAncestorEtag, 64) || !Utilities.IsWellFormedId(matcher.Location.ownTrashLocationItemEtag, 64) || !HasMatchingNodes(matcher.Location))
            {
                return false;
            }
            return syncState.nodes.Any(matcher.IsTrashLocationAncestor);
        }

        /// <summary>
        /// Returns true only when the folder and the target are both at their expected paths in
        /// pathsById, compared ignoring case. The target must also lie under the folder by the
        /// prefix test, every item the context selects must be restorable, and no pending operation
        /// may touch those items.
        /// </summary>
        private bool IsSubtreeUnchanged(SyncNode target, SyncNode folder, Dictionary<string, string> pathsById)
        {
            SubtreeCheckContext context = new SubtreeCheckContext();
            context.Target = target;
            context.Engine = this;
            string targetPath, folderPath;
            if (!pathsById.TryGetValue(folder.remote.id, out folderPath) || !string.Equals(folderPath, folder.relative, StringComparison.OrdinalIgnoreCase) || !pathsById.TryGetValue(context.Target.remote.id, out targetPath) || !string.Equals(targetPath, context.Target.relative, StringComparison.OrdinalIgnoreCase) || !context.Target.relative.StartsWith(folder.relative + EncodedStringTable.av(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            context.Items = syncState.nodes.Where(context.IsSubtreeOf).ToArray();
            return context.Items.All(context.IsRestorableItem) && !syncState.operations.Any(context.HasOperationInItems);
        }

        /// <summary>
        /// Drops a file's local content and then marks the node dehydrated. The caller's revalidate
        /// action runs before and after the provider call.
        /// </summary>
        private void DehydrateFile(SyncNode node, string path, string fileId, Action revalidate)
        {
            HydrateContext context = new HydrateContext();
            context.Item = node;
            revalidate();
            // The caller's handle is revalidated before and after the local content is dropped,
            // because that may block for a long time.
            provider.Dehydrate(path);
            revalidate();
            // The remote state is checked after dehydration and before the hydrated flag is
            // cleared and saved.
            VerifyRemoteState(context.Item, context.Item.remote, path, fileId);
            context.Item.hydrated = false;
            SaveState();
            string cachedPath = blobStore.ResolveEntryPath(context.Item.remote.id, context.Item.remote.etag);
            // The cached blob for this remote version is deleted only when the download can be
            // deferred and the file exists. It is also kept whenever a creation orphan passes
            // HasSameRemoteVersion for this node.
            if (context.Item.remote.canDeferDownload && !syncState.creationOrphans.Any(context.HasSameRemoteVersion) && File.Exists(cachedPath))
            {
                File.Delete(cachedPath);
            }
        }

        /// <summary>
        /// Cancels first, so the sync loop's pending wait or delay ends. The timer and watcher are
        /// then disposed so no new wake-ups arrive, and the provider is disposed last.
        /// </summary>
        public void Dispose()
        {
            stopSource.Cancel();
            pollTimer?.Dispose();
            rootWatcher?.Dispose();
            provider.Dispose();
        }

        /// <summary>
        /// Every watcher event, a watcher error and the poll timer all only call SignalWake. The
        /// event details are ignored, because each pass rescans rather than applying single events.
        /// </summary>
        private void OnWatcherChanged(object sender, FileSystemEventArgs e)
        {
            SignalWake();
        }

        private void OnWatcherCreated(object sender, FileSystemEventArgs e)
        {
            SignalWake();
        }

        private void OnWatcherDeleted(object sender, FileSystemEventArgs e)
        {
            SignalWake();
        }

        private void OnWatcherRenamed(object sender, RenamedEventArgs e)
        {
            SignalWake();
        }

        private void OnWatcherError(object sender, ErrorEventArgs e)
        {
            SignalWake();
        }

        private void OnTimerElapsed(object state)
        {
            SignalWake();
        }

        /// <summary>
        /// Runs until stopped, one sync pass for each wake-up, with a 500 ms pause after the signal
        /// before the pass.
        /// </summary>
        private async Task RunSyncLoopAsync()
        {
            while (!stopSource.IsCancellationRequested)
            {
                try
                {
                    await wakeSignal.WaitAsync(stopSource.Token);
                    await Task.Delay(500, stopSource.Token);
                    await RunAsync(stopSource.Token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (ServiceException ex)
                {
                    SetStatus(ex.description);
                }
                catch
                {
                    SetStatus(EncodedStringTable.iT());
                }
            }
        }

        /// <summary>
        /// Dehydrates without notifying; used as the per-item callback of the placeholder walk in
        /// MoveWithCheck.
        /// </summary>
        private bool TryDeferDownload(string path, string fileId, bool isFolder)
        {
            return TryHandleOnDemand(path, fileId, isFolder, true, false);
        }

        /// <summary>
        /// Notifies without dehydrating, so a file that is still hydrated makes the walk in
        /// RecoverMove fail.
        /// </summary>
        private bool TryDownloadNow(string path, string fileId, bool isFolder)
        {
            return TryHandleOnDemand(path, fileId, isFolder, false, true);
        }

        private sealed class CachedEntry
        {
            internal RemoteItem Remote;
            internal string FileIdentity;
        }

        [Serializable]
        private sealed partial class DelegateCache
        {
            internal static readonly DelegateCache Instance = new DelegateCache();

            internal bool IsInvalidOrphan(RecoveryEntry entry)
            {
                // An orphan is invalid if it or its remote item is missing, if its key (32) or
                // remote id (32) or etag (64) is badly formed, if either path is null, or if its
                // reason is blank.
                return entry == null || !Utilities.IsWellFormedId(entry.key, 32) || entry.remote == null || !Utilities.IsWellFormedId(entry.remote.id, 32) || !Utilities.IsWellFormedId(entry.remote.etag, 64) || entry.relative == null || entry.originalRelative == null || string.IsNullOrWhiteSpace(entry.reason);
            }

            internal string GetOrphanKey(RecoveryEntry entry)
            {
                return entry.key;
            }

            internal bool HasDuplicateOrphans(IGrouping<string, RecoveryEntry> group)
            {
                // Any group that is not a single entry counts as a duplicate; for groups this is
                // the same test as HasDuplicateNodes.
                return group.Count() != 1;
            }

            internal bool IsLiveRemoteNode(SyncNode node)
            {
                return !node.retired && node.remote != null;
            }

            internal bool HasDuplicateNodes(IGrouping<string, SyncNode> group)
            {
                return group.Count() > 1;
            }

            internal bool HasMessage(CacheEntry entry)
            {
                return entry.Message != null;
            }

            internal string GetDuplicateKey(CacheEntry entry)
            {
                return entry.Message + EncodedStringTable.aI() + entry.Relative;
            }

            internal CacheEntry CreateConflictEntry(string line, int index)
            {
                // The line is split at the first occurrence of the separator, and two characters
                // are skipped from where it starts. If there is no separator, the whole line goes
                // into one field and a fixed value from the table fills the other. The index is
                // appended to make a distinct id.
                int separator = line.IndexOf(EncodedStringTable.fR(), StringComparison.Ordinal);
                return new CacheEntry(EncodedStringTable.it() + index.ToString(), separator < 0 ? EncodedStringTable.T() : line.Substring(separator + 2), EncodedStringTable.T(), EncodedStringTable.cO(), separator < 0 ? line : line.Substring(0, separator), 0, default(DateTime), 0L, 0L, default(DateTime));
            }

            internal bool IsLiveRemoteFile(SyncNode node)
            {
                return !node.retired && node.remote != null && !node.folder && !node.remote.trashed;
            }

            internal string GetNodeRemoteId(SyncNode node)
            {
                return node.remote.id;
            }

            internal RemoteItem GetEffectiveRemote(SyncNode node)
            {
                // Prefers the materialized remote over the current one and returns a clone, so
                // callers can change the result without touching the node.
                return Utilities.CloneItem(node.materializedRemote ?? node.remote);
            }

            internal bool IsNotNull(string value)
            {
                return value != null;
            }

            internal bool NeedsReconcile(SyncNode node)
            {
                // A node needs reconciling while any of its four pending states is set.
                return node.pendingCanonical || node.restorePending || SyncEngine.HasRecoveryPending(node) || SyncEngine.HasCreationPending(node);
            }

            internal bool IsActiveFolder(SyncNode node)
            {
                return !node.retired && node.folder;
            }

            internal bool HasOperationError(PendingOperation operation)
            {
                return operation.error != null;
            }

            internal bool IsActiveNode(SyncNode node)
            {
                return !node.retired;
            }

            internal string GetRelative(SyncNode node)
            {
                return node.relative;
            }

            internal string GetGroupKey(IGrouping<string, SyncNode> group)
            {
                return group.Key;
            }

            internal SyncNode GetFirstNode(IGrouping<string, SyncNode> group)
            {
                return group.First();
            }

            internal bool HasFileId(SyncNode node)
            {
                return !node.retired && node.fileId != null;
            }

            internal string GetFileId(SyncNode node)
            {
                return node.fileId;
            }

            /// <summary>
            /// Counting backslashes gives the path depth. Example: "A\B\c.txt" has 2, so sorting by
            /// this count puts parents before children.
            /// </summary>
            internal int CountSeparators(FileEntry entry)
            {
                return entry.Relative.Count(IsBackslash);
            }

            internal bool IsBackslash(char value)
            {
                return value == '\\';
            }

            internal string GetRemoteItemId(RemoteItem item)
            {
                return item.id;
            }

            internal bool IsLiveCreationPending(SyncNode node)
            {
                return !node.retired && SyncEngine.HasCreationPending(node);
            }

            internal int CountTargetSeparators(SyncNode node)
            {
                // Uses the pending creation target when there is one, so the depth reflects where
                // the node is being created.
                return (node.creationPendingTargetRelative ?? node.relative).Count(IsBackslash);
            }

            internal bool HasOwnTrashAcknowledgement(SyncNode node)
            {
                return node.ownTrashAcknowledgedEtag != null || node.ownTrashOperationId != null;
            }
        }
    }
}

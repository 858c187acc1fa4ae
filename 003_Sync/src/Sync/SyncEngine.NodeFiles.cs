/*
 * Handles the local side of file bodies for the sync engine: hashing locked files, copying their
 * bytes into the blob store and queuing uploads, setting conflicting local copies aside,
 * committing staged canonical files and turning files into provider placeholders. Most work runs
 * inside a LockedSession or FileLease from OpenFileHandle or SafeFileOps, which is revalidated
 * between steps so a file changed underneath aborts the step. Setting a file aside is split in
 * two: MarkRecoveryPending persists the intended move on the node first, then RecoverPendingChange
 * does the move and can run again after an interruption. All methods share syncState.nodes and
 * syncState.operations and write them back through SaveState or PersistState.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CloudSync;
using EncodedStringTables;

namespace Sync
{
    internal sealed partial class SyncEngine : IDisposable
    {
        /// <summary>
        /// Applies a file id change only when another entry in the same batch holds the same
        /// remote id under a different file id. Folders, dehydrated entries and providers without
        /// IFileNotifier are recorded as conflicts and return false.
        /// </summary>
        private bool TryApplyChange(FileEntry entry, List<FileEntry> entries)
        {
            // Folders and dehydrated entries have no local body to rebind, so they are refused
            // before any provider call.
            if (entry.IsFolder || entry.IsDehydrated)
            {
                this.RecordConflict(EncodedStringTable.fW(), entry.Relative);
                return false;
            }
            // The detach step below needs IFileNotifier, so a provider without it cannot apply the
            // change.
            if (!(provider is IFileNotifier notifier)) { this.RecordConflict(EncodedStringTable.fW(), entry.Relative); return false; }
            string path = SafeFileOps.CombineUnderRoot(syncState.root, entry.Relative);
            // Remote metadata for this entry's path; null means the provider has no item there,
            // and the lookups below then yield null and end in a conflict.
            RemoteItem remote = provider.GetMetadata(path);
            // Looks for a node bound to this remote id whose file id differs from this entry's.
            // That node's file id points to the entry the change is taken from.
            SyncNode node = remote == null ? null : syncState.nodes.FirstOrDefault(candidate => candidate.remote != null && candidate.remote.id == remote.id && candidate.fileId != entry.FileId);
            // The other entry must be in the same batch; a node whose file id matches no batch
            // entry gives null here.
            FileEntry other = node == null ? null : entries.FirstOrDefault(candidate => candidate.FileId == node.fileId);
            // If remote is null, node and other are null and the check stops at the first
            // condition, so remote.id is never read on null. The other entry's path must still
            // resolve to the same remote id.
            if (other == null || provider.GetMetadata(SafeFileOps.CombineUnderRoot(syncState.root, other.Relative))?.id != remote.id) { this.RecordConflict(EncodedStringTable.fW(), entry.Relative); return false; }
            try
            {
                // The marker holds this entry's path while its identity is rebound; disposing it
                // releases that hold even when a step throws.
                using (SafeFileOps.IdentityMarker marker = SafeFileOps.IdentityMarker.Create(syncState, entry.Relative, provider.IsPinned, provider.IsPlaceholder))
                {
                    // Binds the entry's file id, and the predicate lets the path pass only while
                    // its metadata still has this remote's id and etag.
                    marker.Bind(entry.FileId, false, this.CreateIdentityPredicate(remote));
                    // The marker is closed before the detach so the provider can act on the file,
                    // and Revalidate afterwards checks nothing else changed it meanwhile.
                    marker.Close();
                    notifier.DetachRecoveryFile(path, remote, entry.FileId, null);
                    marker.Revalidate();
                }
                // True only after bind, detach and revalidate all succeed; service and IO failures
                // become conflicts and false.
                return true;
            }
            catch (ServiceException error) { this.RecordConflict(error.description, entry.Relative); return false; }
            catch (IOException) { this.RecordConflict(EncodedStringTable.co(), entry.Relative); return false; }
        }

        /// <summary>
        /// Adds a pending operation unless one with the same node key, action, name and parent key
        /// is already queued, so calling twice with equal arguments queues it once.
        /// </summary>
        private void QueueOperation(SyncNode node, string action, string name, string parentKey)
        {
            if (syncState.operations.Any(operation => operation.nodeKey == node.key &&
                operation.action == action && operation.name == name && operation.parentKey == parentKey))
            {
                return;
            }
            // Each queued operation gets a new opId; the remaining fields are copied from the
            // arguments.
            syncState.operations.Add(new PendingOperation
            {
                opId = Utilities.NewGuidString(),
                nodeKey = node.key,
                action = action,
                name = name,
                parentKey = parentKey
            });
        }

        /// <summary>
        /// Hashes the whole stream from position 0, with a revalidation before and after so a hash
        /// taken while the file was swapped or changed is not returned.
        /// </summary>
        private string ComputeStreamHash(SafeFileOps.LockedSession session)
        {
            session.Revalidate();
            session.ReadStream.Position = 0;
            string hash = Utilities.ComputeStreamSha256Hex(session.ReadStream);
            session.Revalidate();
            return hash;
        }

        /// <summary>
        /// Copies the session's bytes into the blob store and returns the stored body file name
        /// along with the hash the store computed for it.
        /// </summary>
        private string ReadVerifiedBody(SafeFileOps.LockedSession session, out string storedHash)
        {
            string hash = this.ComputeStreamHash(session);
            string bodyFile = this.blobStore.StoreStream(session.ReadStream, session.FileName, out storedHash);
            // Three hashes must agree: the one before storing, the store's own and a fresh one
            // afterwards. A mismatch means the file changed during the copy, and the stored body
            // is not used.
            if (storedHash != hash || this.ComputeStreamHash(session) != hash)
            {
                throw new ServiceException(EncodedStringTable.fw(), 0, 0);
            }
            return bodyFile;
        }

        /// <summary>
        /// Queues an upload of the locked file's body unless an identical one is already queued for
        /// this node. The name must pass HasAllowedSuffix first.
        /// </summary>
        private void QueueUpload(SyncNode node, SafeFileOps.LockedSession session, string hash)
        {
            // Names that fail the suffix check are refused before any hashing or storing.
            if (!HasAllowedSuffix(session.FileName))
            {
                throw new ServiceException(EncodedStringTable.Da(), 0, 0);
            }
            // An earlier upload for this node with the same content hash can be reused instead of
            // storing the body again.
            PendingOperation existing = syncState.operations.FirstOrDefault(operation => operation.nodeKey == node.key &&
                operation.action == EncodedStringTable.Eq() && operation.sha256 == hash);
            PendingOperation created = null;
            if (existing != null)
            {
                // A reused operation is trusted only if its stored body file still exists and
                // still hashes to the same value.
                if (!File.Exists(this.blobStore.GetStoredPath(existing.bodyFile)) ||
                    Utilities.ComputeFileSha256Hex(this.blobStore.GetStoredPath(existing.bodyFile)) != hash)
                {
                    throw new ServiceException(EncodedStringTable.cw(), 0, 0);
                }
            }
            else
            {
                // No matching operation, so the body is stored now. The stored hash must equal the
                // caller's hash, which was computed before this call; a file changed since then
                // fails here.
                string bodyFile = this.ReadVerifiedBody(session, out string storedHash);
                if (storedHash != hash)
                {
                    throw new ServiceException(EncodedStringTable.fw(), 0, 0);
                }
                // The upload takes its name and parent from the node's current place, not from the
                // session.
                created = new PendingOperation
                {
                    opId = Utilities.NewGuidString(),
                    nodeKey = node.key,
                    action = EncodedStringTable.Eq(),
                    name = Path.GetFileName(node.relative),
                    parentKey = node.parentKey,
                    bodyFile = bodyFile,
                    sha256 = hash
                };
                existing = created;
            }
            // The file is checked once more before the new operation joins the queue, so a change
            // made while the body was stored leaves nothing queued.
            session.Revalidate();
            if (created != null)
            {
                this.syncState.operations.Add(created);
            }
            // When the remote item is read-only, an operation not yet started is marked with that
            // error and a conflict is recorded; the upload stays queued either way.
            if (node.remote != null && !node.remote.canWrite)
            {
                if (!existing.started)
                {
                    existing.error = EncodedStringTable.cs();
                }
                this.RecordConflict(EncodedStringTable.cs(), node.relative);
            }
            else if (!existing.started && existing.error == EncodedStringTable.cs())
            {
                existing.error = null;
            }
            this.SaveState();
        }

        /// <summary>
        /// Throws unless the path still has the given file id, is a placeholder and reports
        /// metadata with the same remote id and etag as the expected item.
        /// </summary>
        private void VerifyRemoteState(SyncNode node, RemoteItem remote, string path, string fileId)
        {
            RemoteItem metadata = provider.GetMetadata(path);
            if (SafeFileOps.ReadFileIdentity(path) != fileId || !provider.IsPlaceholder(path) || metadata == null || metadata.id != remote.id ||
                metadata.etag != remote.etag)
            {
                throw new ServiceException(EncodedStringTable.fX(), 0, 0);
            }
        }

        /// <summary>
        /// keepCopy chooses the target: true sets the file aside under a fresh conflict name inside
        /// the sync root, false uses a recovery path made by the session for this reason.
        /// </summary>
        private void SetAsideLocalFile(SyncNode node, string reason, bool keepCopy)
        {
            string conflictRelative = this.BuildConflictName(node.relative);
            string storedHash;
            using (SafeFileOps.LockedSession session = this.OpenFileHandle(node, true))
            {
                // Marking it in sync first makes the body read below come from local bytes, not
                // from a placeholder fetch.
                this.MarkInSyncIfOnDemand(session);
                // The set-aside bytes are stored and hash-checked first, so the recovery record
                // can refer to a verified body.
                string bodyFile = this.ReadVerifiedBody(session, out storedHash);
                string target = keepCopy ? SafeFileOps.CombineUnderRoot(syncState.root, conflictRelative) :
                    session.CreateRecoveryPath(node.relative, reason);
                // The intended move is persisted before the rename. If the run stops after this,
                // RecoverPendingChange can still find and finish it.
                this.MarkRecoveryPending(node, target, reason, keepCopy ? EncodedStringTable.fY() : EncodedStringTable.fx(), bodyFile, storedHash);
                // Renames to the recovery relative path that MarkRecoveryPending just stored on
                // the node.
                session.Rename(node.recoveryPendingRelative);
                session.Revalidate();
                this.DetachIfOnDemand(session);
            }
            // No remotes are passed, which RecoverPendingChange accepts only for kinds other than
            // GF; the kinds chosen above are fY and fx.
            this.RecoverPendingChange(node, null);
        }

        /// <summary>
        /// Checks run in order: read-only remote, then allowed suffix. Each failure is only recorded
        /// as a conflict, and nothing is queued.
        /// </summary>
        private void QueueNewFileUpload(SyncNode node)
        {
            if (node.remote != null && !node.remote.canWrite)
            {
                this.RecordConflict(EncodedStringTable.cs(), node.relative);
                return;
            }
            if (!HasAllowedSuffix(node.relative))
            {
                this.RecordConflict(EncodedStringTable.Da(), node.relative);
                return;
            }
            try
            {
                using (SafeFileOps.LockedSession session = this.OpenFileHandle(node, false))
                {
                    // The hash comes from the same locked session that QueueUpload stores from, so
                    // the body and the hash describe one state of the file.
                    string hash = this.ComputeStreamHash(session);
                    this.QueueUpload(node, session, hash);
                    // After queuing, an on-demand placeholder is unpinned; other files are left as
                    // they are.
                    if (provider.FilesOnDemand && provider.IsPlaceholder(session.Path))
                    {
                        provider.SetPinned(session.Path, false);
                    }
                    session.Revalidate();
                }
            }
            catch (ServiceException error)
            {
                this.RecordConflict(error.description, node.relative);
            }
            catch (IOException)
            {
                this.RecordConflict(EncodedStringTable.co(), node.relative);
            }
        }

        /// <summary>
        /// Writes at most one journal record per operation id. An existing file is kept, so the
        /// first record for an opId wins and a later call with a different actualRelative changes
        /// nothing.
        /// </summary>
        private void WriteOperationJournal(PendingOperation operation, string actualRelative)
        {
            string directory = Path.Combine(this.blobStore.RootDirectory, EncodedStringTable.fy());
            Directory.CreateDirectory(directory);
            string file = Path.Combine(directory, operation.opId + EncodedStringTable.FS());
            if (!File.Exists(file))
            {
                // The record holds a schema version, the whole operation, the given relative value
                // and the UTC time it was written.
                SecureStore.WriteFile(file, System.Text.Encoding.UTF8.GetBytes(Utilities.SerializeJson(new
                {
                    schemaVersion = 1,
                    operation = operation,
                    actualRelative = actualRelative,
                    blockedAt = DateTime.UtcNow
                })));
            }
        }

        /// <summary>
        /// True only for a started body operation of either body action that has no remote id, a
        /// 422 status and the fZ error; all five must hold.
        /// </summary>
        private static bool IsRejectedCreation(PendingOperation operation)
        {
            return operation.started && operation.id == null && (operation.action == EncodedStringTable.Eq() ||
                operation.action == EncodedStringTable.fV()) && operation.rejectionStatus == 422 &&
                operation.error == EncodedStringTable.fZ();
        }

        /// <summary>
        /// Only unpublished nodes count. The queued operation still names the parent or file name
        /// the node had when it was queued, so any difference means the node moved since.
        /// </summary>
        private bool HasPendingRename(SyncNode node, PendingOperation operation)
        {
            return node.remote == null &&
                (node.parentKey != operation.parentKey ||
                    Path.GetFileName(node.relative) != operation.name);
        }

        /// <summary>
        /// The old operation is journaled, then replaced at the same index, which keeps its place
        /// in the queue. It gets a new opId and the node's current name and parent, and keeps the
        /// stored body and hash. The operation must be in the list, because an index of -1 would
        /// throw.
        /// </summary>
        private void RebaseOperation(SyncNode node, PendingOperation operation)
        {
            this.WriteOperationJournal(operation, EncodedStringTable.fz());
            int index = syncState.operations.IndexOf(operation);
            syncState.operations[index] = new PendingOperation
            {
                opId = Utilities.NewGuidString(),
                nodeKey = node.key,
                action = operation.action,
                name = Path.GetFileName(node.relative),
                parentKey = node.parentKey,
                bodyFile = operation.bodyFile,
                sha256 = operation.sha256
            };
            this.SaveState();
        }

        /// <summary>
        /// Journals the operation, then either drops it or re-queues it under a conflict name.
        /// </summary>
        private void RequeueUnderConflictName(SyncNode node, PendingOperation operation)
        {
            this.WriteOperationJournal(operation, EncodedStringTable.GA());
            int index = syncState.operations.IndexOf(operation);
            // A node that already has a remote item gets no re-queue; the operation is removed and
            // the state saved.
            if (node.remote != null)
            {
                syncState.operations.Remove(operation);
                this.SaveState();
                return;
            }
            string current = node.relative;
            // A new conflict name is made only when the node still has the name the operation
            // used. If the node was renamed since, its current name is kept as is.
            string target = Path.GetFileName(current) == operation.name ? this.BuildConflictName(current) : current;
            if (current != target)
            {
                this.RenameNode(node, target);
            }
            // The replacement keeps the index, body and hash, and takes a new opId and the target
            // name.
            syncState.operations[index] = new PendingOperation
            {
                opId = Utilities.NewGuidString(),
                nodeKey = node.key,
                action = operation.action,
                name = Path.GetFileName(target),
                parentKey = node.parentKey,
                bodyFile = operation.bodyFile,
                sha256 = operation.sha256
            };
            // Every body operation of this node is renamed as well, so later uploads for the node
            // use the same name.
            foreach (PendingOperation pending in syncState.operations.Where(candidate => candidate.nodeKey == node.key &&
                    (candidate.action == EncodedStringTable.Eq() || candidate.action == EncodedStringTable.fV())))
            {
                pending.name = Path.GetFileName(target);
            }
            this.RecordConflict(EncodedStringTable.cv(), target);
            this.SaveState();
        }

        /// <summary>
        /// A scheduled nextAttempt that has passed always makes the operation due.
        /// </summary>
        private static bool IsRetryDue(PendingOperation operation, bool serverRetry, DateTime now)
        {
            if (operation.nextAttempt <= now)
            {
                return true;
            }
            // default marks a server retry time that was never set. Once a set time has passed,
            // the operation is due only for the cm error or a status of 500 or more, except with
            // the cS error. For example status 503 with another error is due, status 422 is not.
            if (serverRetry && operation.serverRetryAt != default && operation.serverRetryAt <= now)
            {
                return operation.error == EncodedStringTable.cm() ||
                    (operation.rejectionStatus >= 500 && operation.error != EncodedStringTable.cS());
            }
            return false;
        }

        /// <summary>
        /// Builds the filter used when opening placeholders. A path matches when its current
        /// metadata has the id and etag of the expected item, of the materialized or recorded
        /// remote, or the recorded id with the retired etag while a restore is pending.
        /// </summary>
        private Func<string, bool> CreateMatchPredicate(SyncNode node, RemoteItem expected = null)
        {
            // The items are put through a serialize/deserialize round trip once, when the
            // predicate is built, and the lambda compares against those results on every call.
            RemoteItem current = Utilities.DeserializeJson<RemoteItem>(Utilities.SerializeJson(
                node.materializedRemote ?? node.remote));
            RemoteItem recorded = Utilities.DeserializeJson<RemoteItem>(Utilities.SerializeJson(node.remote));
            RemoteItem second = expected == null ? null : Utilities.DeserializeJson<RemoteItem>(Utilities.SerializeJson(expected));
            string retiredEtag = node.restorePending ? node.retiredIdentityEtag : null;
            // A path with no metadata never matches.
            return path =>
            {
                RemoteItem metadata = this.provider.GetMetadata(path);
                if (metadata == null)
                {
                    return false;
                }
                return (second != null && metadata.id == second.id && metadata.etag == second.etag) ||
                    (retiredEtag != null && recorded != null && metadata.id == recorded.id && metadata.etag == retiredEtag) ||
                    (current != null && metadata.id == current.id && metadata.etag == current.etag) ||
                    (recorded != null && metadata.id == recorded.id && metadata.etag == recorded.etag);
            };
        }

        /// <summary>
        /// All three must hold: the provider has files on demand, the path carries the expected
        /// reparse tag and the provider reports it as a placeholder.
        /// </summary>
        private bool IsOnDemandFile(string path)
        {
            return provider.FilesOnDemand && SafeFileOps.HasExpectedReparseTag(path) && provider.IsPlaceholder(path);
        }

        /// <summary>
        /// Picks one of four SafeFileOps openers, by whether the node has been published (has a
        /// remote) and whether the file is an on-demand placeholder. Only the placeholder openers
        /// get a match predicate, built from the node and the optional expected item.
        /// </summary>
        private SafeFileOps.LockedSession OpenFileHandle(SyncNode node, bool forWrite, RemoteItem expected = null)
        {
            string path = SafeFileOps.CombineUnderRoot(syncState.root, node.relative);
            bool onDemand = IsOnDemandFile(path);
            if (node.remote == null)
            {
                if (!onDemand)
                {
                    return SafeFileOps.OpenUnpublishedFile(syncState, node, provider.IsPinned, provider.IsPlaceholder, forWrite);
                }
                return SafeFileOps.OpenUnpublishedPlaceholder(syncState, node, provider.IsPinned, provider.IsPlaceholder, this.CreateMatchPredicate(node, expected), forWrite);
            }
            if (!onDemand)
            {
                return SafeFileOps.OpenFile(syncState, node, provider.IsPinned, provider.IsPlaceholder, forWrite);
            }
            return SafeFileOps.OpenPlaceholder(syncState, node, provider.IsPinned, provider.IsPlaceholder, this.CreateMatchPredicate(node, expected), forWrite);
        }

        /// <summary>
        /// Marks an on-demand file in sync, then revalidates, because the provider call changes the
        /// file's state under the open session.
        /// </summary>
        private void MarkInSyncIfOnDemand(SafeFileOps.LockedSession session)
        {
            if (IsOnDemandFile(session.Path))
            {
                provider.SetInSync(session.Path, true);
                session.Revalidate();
            }
        }

        /// <summary>
        /// With files on demand, a file that is no longer a placeholder is left alone.
        /// </summary>
        private void HydrateFile(SyncNode node, RemoteItem remote, string hash)
        {
            string path = SafeFileOps.CombineUnderRoot(syncState.root, node.relative);
            if (provider.FilesOnDemand && !provider.IsPlaceholder(path))
            {
                return;
            }
            using (SafeFileOps.LockedSession session = this.OpenFileHandle(node, false, remote))
            {
                // If the local bytes do not hash to the expected value, nothing is committed and
                // the node is not marked hydrated.
                if (this.ComputeStreamHash(session) != hash)
                {
                    return;
                }
                // Only with files on demand is the file committed to the provider as the uploaded
                // version and then checked against the remote item. Without it the node is only
                // marked.
                if (provider.FilesOnDemand)
                {
                    session.Finish();
                    session.ValidateChain();
                    provider.CommitUploaded(syncState.root, node.relative, remote, hash, node.fileId);
                    session.ValidateChain();
                    this.VerifyRemoteState(node, remote, path, node.fileId);
                }
                // Clearing materializedRemote makes later identity checks use node.remote alone.
                node.hydrated = true;
                node.materializedRemote = null;
            }
        }

        /// <summary>
        /// Detaches an on-demand file from the provider, keeping its bytes as a plain local file;
        /// other files return at once.
        /// </summary>
        private void DetachIfOnDemand(SafeFileOps.LockedSession session)
        {
            if (!IsOnDemandFile(session.Path))
            {
                return;
            }
            // A placeholder cannot be detached without IFileNotifier, and missing metadata is also
            // an error, so both throw rather than leaving the file half handled.
            if (!(provider is IFileNotifier notifier))
            {
                throw new ServiceException(EncodedStringTable.Ga(), 0, 0);
            }
            RemoteItem metadata = provider.GetMetadata(session.Path);
            if (metadata == null)
            {
                throw new ServiceException(EncodedStringTable.GB(), 0, 0);
            }
            // Finish and ValidateChain bracket the detach so the session checks its path before
            // and after the provider acts on it.
            session.Revalidate();
            session.Finish();
            session.ValidateChain();
            notifier.DetachRecoveryFile(session.Path, metadata, session.FileId, null);
            session.ValidateChain();
        }

        /// <summary>
        /// Records the staged file's relative path and file id from the tuple, together with the
        /// remote hash and the operation id, and persists them so CommitCanonicalStage can check
        /// them, also in a later run.
        /// </summary>
        private void RecordCanonicalStage(SyncNode node, PendingOperation operation, RemoteItem remote, Tuple<string, string> staged)
        {
            node.canonicalStagedRelative = staged.Item1;
            node.canonicalStagedFileId = staged.Item2;
            node.canonicalStagedSha256 = remote.sha256;
            node.canonicalStagedOperationId = operation.opId;
            this.PersistState();
        }

        /// <summary>
        /// Opens a handle as if the node were at another path with another file id. The node's own
        /// values are put back in finally, even when the open throws, but the returned session was
        /// opened with the swapped ones.
        /// </summary>
        private SafeFileOps.LockedSession OpenWithRelative(SyncNode node, string relative, string fileId, RemoteItem expected)
        {
            string originalRelative = node.relative;
            string originalFileId = node.fileId;
            try
            {
                node.relative = relative;
                node.fileId = fileId;
                return this.OpenFileHandle(node, true, expected);
            }
            finally
            {
                node.relative = originalRelative;
                node.fileId = originalFileId;
            }
        }

        private void CommitCanonicalStage(SyncNode node, PendingOperation operation, RemoteItem remote)
        {
            // Every staged field must be well-formed and belong to this operation and remote hash,
            // and a backup name must be set. Otherwise nothing on disk is touched.
            if (!Utilities.IsWellFormedId(node.canonicalStagedFileId, 24) ||
                !Utilities.IsWellFormedId(node.canonicalStagedSha256, 64) ||
                node.canonicalStagedSha256 != remote.sha256 ||
                !Utilities.IsWellFormedId(node.canonicalStagedOperationId, 32) ||
                node.canonicalStagedOperationId != operation.opId ||
                node.canonicalStagedRelative == null ||
                !System.Text.RegularExpressions.Regex.IsMatch(
                node.canonicalStagedRelative, EncodedStringTable.Gb()) ||
                string.IsNullOrEmpty(node.canonicalBackup))
            {
                throw new ServiceException(EncodedStringTable.GC(), 0, 0);
            }
            string relative = node.relative;
            string path = SafeFileOps.CombineUnderRoot(syncState.root, relative);
            string stagedRelative = node.canonicalStagedRelative;
            string stagedPath = SafeFileOps.CombineUnderRoot(syncState.root, stagedRelative);
            string stagedFileId = node.canonicalStagedFileId;
            string stagedHash = node.canonicalStagedSha256;
            // If the staged file is gone, an earlier run already renamed it into place, so the
            // canonical path is opened with the staged file id instead.
            bool stagedExists = File.Exists(stagedPath);
            using (SafeFileOps.LockedSession staged = this.OpenWithRelative(
                node, stagedExists ? stagedRelative : relative, stagedFileId, remote))
            {
                // The file about to become canonical must have the remote's length and the staged
                // hash.
                if (staged.Length != remote.bytes || this.ComputeStreamHash(staged) != stagedHash)
                {
                    throw new ServiceException(EncodedStringTable.Gc(), 0, 0);
                }
                // The current canonical file is moved to the backup name first. If its content
                // differs from what the operation uploaded, a conflict is recorded, but the move
                // still goes ahead.
                if (stagedExists && File.Exists(path))
                {
                    using (SafeFileOps.LockedSession current = this.OpenFileHandle(node, true))
                    {
                        this.MarkInSyncIfOnDemand(current);
                        if (this.ComputeStreamHash(current) != operation.sha256)
                        {
                            this.RecordConflict(EncodedStringTable.cV(), relative);
                        }
                        current.Rename(node.canonicalBackup);
                        current.Revalidate();
                        this.DetachIfOnDemand(current);
                    }
                }
                // The backup is opened and detached from the provider, then the staged file takes
                // the canonical name.
                using (SafeFileOps.LockedSession target = SafeFileOps.OpenCanonicalBackup(
                    syncState, node, provider.IsPinned, provider.IsPlaceholder, this.CreateMatchPredicate(node), false))
                {
                    this.DetachIfOnDemand(target);
                    if (stagedExists)
                    {
                        staged.Rename(relative);
                    }
                    staged.Revalidate();
                    target.ValidateChain();
                    // Only after the rename does the node take the staged file id and hash;
                    // clearing the staging fields and persisting ends the stage, so a repeat call
                    // fails the first check.
                    node.fileId = stagedFileId;
                    node.localHash = stagedHash;
                    node.pendingCanonical = false;
                    node.canonicalBackup = null;
                    node.canonicalStagedRelative = null;
                    node.canonicalStagedFileId = null;
                    node.canonicalStagedSha256 = null;
                    node.canonicalStagedOperationId = null;
                    this.PersistState();
                }
            }
        }

        /// <summary>
        /// Adds a suffix with the UTC time and the first six characters of a new GUID string to the
        /// file name, so two calls for the same file in the same moment still differ.
        /// </summary>
        private string BuildConflictName(string relative)
        {
            // A null directory falls back to the T() value, and the directory is joined back with
            // the separator only when it differs from that value.
            string directory = Path.GetDirectoryName(relative) ?? EncodedStringTable.T();
            string name = SafeFileOps.AppendNameSuffix(Path.GetFileName(relative), EncodedStringTable.GD() +
                DateTime.UtcNow.ToString(EncodedStringTable.Gd()) +
                EncodedStringTable.GE() + Utilities.NewGuidString().Substring(0, 6));
            return directory == EncodedStringTable.T() ? name : directory + EncodedStringTable.av() + name;
        }

        /// <summary>
        /// Folders and hydrated on-demand files only record the conflict. An existing local file
        /// goes through SetAsideLocalFile. Otherwise the last queued body for the node is restored.
        /// </summary>
        private void SetAsideLocalCopy(SyncNode node, string reason, bool keepCopy)
        {
            if (node.folder)
            {
                this.RecordConflict(reason, node.relative);
                return;
            }
            string path = SafeFileOps.CombineUnderRoot(syncState.root, node.relative);
            string conflictRelative = this.BuildConflictName(node.relative);
            // An on-demand placeholder that is already hydrated only records the conflict. Any
            // other existing file is set aside with its own bytes.
            if (File.Exists(path))
            {
                if (provider.FilesOnDemand && provider.IsPlaceholder(path) && provider.IsHydrated(path))
                {
                    this.RecordConflict(reason, node.relative);
                    return;
                }
                this.SetAsideLocalFile(node, reason, keepCopy);
                return;
            }
            // With no local file, the body of the last queued upload for the node is used instead,
            // so the newest queued content is the one restored.
            PendingOperation bodyOperation = syncState.operations.LastOrDefault(
                operation => operation.nodeKey == node.key &&
                    (operation.action == EncodedStringTable.Eq() || operation.action == EncodedStringTable.fV()));
            if (bodyOperation == null)
            {
                this.RecordConflict(reason, node.relative);
                return;
            }
            using (FileStream stream =
                new FileStream(this.blobStore.GetStoredPath(bodyOperation.bodyFile), FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The stored body must still hash to the operation's sha256 before it is written
                // anywhere.
                if (Utilities.ComputeStreamSha256Hex(stream) != bodyOperation.sha256)
                {
                    throw new ServiceException(EncodedStringTable.cw(), 0, 0);
                }
                // The hash check read the stream to its end, so it is rewound before the write.
                stream.Position = 0;
                if (keepCopy)
                {
                    // The copy becomes a new hydrated node with its own upload, which shares the
                    // stored body file and hash with the original operation.
                    Tuple<string, string> written =
                        SafeFileOps.WriteFileToDirectory(syncState, conflictRelative, stream, stream.Length, bodyOperation.sha256, provider.IsPinned, provider.IsPlaceholder);
                    SyncNode copy = new SyncNode
                    {
                        key = Utilities.NewGuidString(),
                        relative = conflictRelative,
                        parentKey = node.parentKey,
                        folder = false,
                        hydrated = true,
                        fileId = written.Item2
                    };
                    syncState.nodes.Add(copy);
                    syncState.operations.Add(new PendingOperation
                    {
                        opId = Utilities.NewGuidString(),
                        nodeKey = copy.key,
                        action = EncodedStringTable.Eq(),
                        name = Path.GetFileName(conflictRelative),
                        parentKey = copy.parentKey,
                        bodyFile = bodyOperation.bodyFile,
                        sha256 = bodyOperation.sha256
                    });
                }
                else
                {
                    // Without keepCopy the body is written as a recovery file under the conflict
                    // name, and no node or operation is added.
                    SafeFileOps.WriteRecoveryFile(
                        this.syncState, conflictRelative, reason, stream, stream.Length, bodyOperation.sha256, provider.IsPinned,
                        provider.IsPlaceholder);
                }
            }
            // The node keeps its remote binding but loses its local state, so it is treated as
            // having no local body.
            node.hydrated = false;
            node.localHash = null;
            node.materializedRemote = null;
            this.RecordConflict(reason, conflictRelative);
            this.SaveState();
        }

        /// <summary>
        /// Records on the node where its file will be moved and why, before the move happens. The
        /// node must be a file with a 24-character file id and a reason, and no recovery or
        /// canonical staging in progress.
        /// </summary>
        private void MarkRecoveryPending(SyncNode node, string targetPath, string reason, string kind,
            string bodyFile = null, string bodySha256 = null)
        {
            if (node.folder || HasRecoveryPending(node) ||
                !Utilities.IsWellFormedId(node.fileId, 24) || HasCanonicalStaging(node) ||
                string.IsNullOrEmpty(reason))
            {
                throw new ServiceException(EncodedStringTable.Ge(), 0, 0);
            }
            // Strips the root and one separator. For root "C:\Sync\" the trimmed length is 7, so
            // "C:\Sync\a\b.txt" gives "a\b.txt".
            string recoveryRelative = targetPath.Substring(syncState.root.TrimEnd('\\').Length + 1);
            // The return value is discarded, so the call is made only for the checks it makes on
            // the relative path.
            SafeFileOps.CombineUnderRoot(syncState.root, recoveryRelative);
            // Only four kinds are accepted.
            if (kind != EncodedStringTable.GF() && kind != EncodedStringTable.Gf() &&
                kind != EncodedStringTable.fY() && kind != EncodedStringTable.fx())
            {
                throw new ServiceException(EncodedStringTable.Ge(), 0, 0);
            }
            // Kinds starting with GG must come with a stored body whose file hashes to bodySha256.
            // The other kinds must come with neither.
            if (kind.StartsWith(EncodedStringTable.GG(), StringComparison.Ordinal))
            {
                string storedPath = blobStore.GetStoredPath(bodyFile);
                if (!Utilities.IsWellFormedId(bodySha256, 64) || Utilities.ComputeFileSha256Hex(storedPath) != bodySha256)
                {
                    throw new ServiceException(EncodedStringTable.cw(), 0, 0);
                }
            }
            else if (bodyFile != null || bodySha256 != null)
            {
                throw new ServiceException(EncodedStringTable.Ge(), 0, 0);
            }
            node.recoveryPendingRelative = recoveryRelative;
            node.recoveryPendingOriginalRelative = node.relative;
            node.recoveryPendingFileId = node.fileId;
            node.recoveryPendingReason = reason;
            node.recoveryPendingKind = kind;
            node.recoveryPendingBodyFile = bodyFile;
            node.recoveryPendingBodySha256 = bodySha256;
            // For kind fY the key and operation id of the copy are chosen now and persisted, so a
            // resumed recovery creates the copy under the same ids.
            if (kind == EncodedStringTable.fY())
            {
                node.recoveryPendingCopyKey = Utilities.NewGuidString();
                node.recoveryPendingCopyOperationId = Utilities.NewGuidString();
            }
            this.PersistState();
        }

        /// <summary>
        /// Checks that the node's recovery record is complete and still fits the node: same file id
        /// and relative path as when marked, one of the four kinds, a body only for GG-prefixed
        /// kinds, copy ids only for fY.
        /// </summary>
        private void ValidateRecoveryState(SyncNode node)
        {
            if (node.folder || !HasRecoveryPending(node) ||
                !Utilities.IsWellFormedId(node.recoveryPendingFileId, 24) ||
                node.recoveryPendingFileId != node.fileId ||
                node.recoveryPendingOriginalRelative != node.relative ||
                string.IsNullOrEmpty(node.recoveryPendingReason) ||
                string.IsNullOrEmpty(node.recoveryPendingRelative))
            {
                throw new ServiceException(EncodedStringTable.Ge(), 0, 0);
            }
            string kind = node.recoveryPendingKind;
            if (kind != EncodedStringTable.GF() && kind != EncodedStringTable.Gf() &&
                kind != EncodedStringTable.fY() && kind != EncodedStringTable.fx())
            {
                throw new ServiceException(EncodedStringTable.Ge(), 0, 0);
            }
            SafeFileOps.CombineUnderRoot(syncState.root, node.recoveryPendingRelative);
            if (kind.StartsWith(EncodedStringTable.GG(), StringComparison.Ordinal))
            {
                string storedPath = blobStore.GetStoredPath(node.recoveryPendingBodyFile);
                if (!Utilities.IsWellFormedId(node.recoveryPendingBodySha256, 64) ||
                    Utilities.ComputeFileSha256Hex(storedPath) != node.recoveryPendingBodySha256)
                {
                    throw new ServiceException(EncodedStringTable.cw(), 0, 0);
                }
            }
            else if (node.recoveryPendingBodyFile != null ||
                node.recoveryPendingBodySha256 != null)
            {
                throw new ServiceException(EncodedStringTable.Ge(), 0, 0);
            }
            // Kind fY keeps the copy inside the normal tree, so its path must not start with the
            // Gg prefix, and every other kind's path must.
            if (kind == EncodedStringTable.fY())
            {
                if (!Utilities.IsWellFormedId(node.recoveryPendingCopyKey, 32) ||
                    !Utilities.IsWellFormedId(node.recoveryPendingCopyOperationId, 32) ||
                    node.recoveryPendingRelative.StartsWith(
                        EncodedStringTable.Gg(), StringComparison.OrdinalIgnoreCase))
                {
                    throw new ServiceException(EncodedStringTable.Ge(), 0, 0);
                }
            }
            else if (node.recoveryPendingCopyKey != null ||
                node.recoveryPendingCopyOperationId != null ||
                !node.recoveryPendingRelative.StartsWith(
                    EncodedStringTable.Gg(), StringComparison.OrdinalIgnoreCase))
            {
                throw new ServiceException(EncodedStringTable.Ge(), 0, 0);
            }
        }

        /// <summary>
        /// Validates the record first. Every kind except fY opens the file through the recovery
        /// session; fY opens it at the recovery path through a temporary swap of node.relative,
        /// restored in finally.
        /// </summary>
        private SafeFileOps.LockedSession OpenRecoveryFile(SyncNode node)
        {
            this.ValidateRecoveryState(node);
            if (node.recoveryPendingKind != EncodedStringTable.fY())
            {
                return SafeFileOps.OpenRecoverySession(
                    syncState, node, this.provider.IsPinned, this.provider.IsPlaceholder, this.CreateMatchPredicate(node), false);
            }
            string relative = node.relative;
            try
            {
                node.relative = node.recoveryPendingRelative;
                return this.OpenFileHandle(node, false);
            }
            finally
            {
                node.relative = relative;
            }
        }

        /// <summary>
        /// Can run again after an interruption. If the recovery file already exists, the rename
        /// happened earlier and only the detach is repeated; otherwise the current file is renamed
        /// now.
        /// </summary>
        private string RecoverPendingChange(
            SyncNode node, Dictionary<string, RemoteItem> remotes)
        {
            this.ValidateRecoveryState(node);
            string recoveryPath = SafeFileOps.CombineUnderRoot(syncState.root, node.recoveryPendingRelative);
            if (File.Exists(recoveryPath))
            {
                using (SafeFileOps.LockedSession existing = this.OpenRecoveryFile(node))
                {
                    this.DetachIfOnDemand(existing);
                }
            }
            else
            {
                using (SafeFileOps.LockedSession current = this.OpenFileHandle(node, true))
                {
                    this.MarkInSyncIfOnDemand(current);
                    current.Rename(node.recoveryPendingRelative);
                    current.Revalidate();
                    this.DetachIfOnDemand(current);
                }
            }
            using (SafeFileOps.LockedSession recovered = this.OpenRecoveryFile(node))
            {
                // The recovered file must be a plain local file; one that still carries the
                // placeholder reparse tag throws.
                if (SafeFileOps.HasExpectedReparseTag(recovered.Path))
                {
                    throw new ServiceException(EncodedStringTable.GH(), 0, 0);
                }
                string kind = node.recoveryPendingKind;
                string reason = node.recoveryPendingReason;
                string recoveryRelative = node.recoveryPendingRelative;
                // Kind GF replays the node's operations against the given remotes and leaves the
                // recovery record in place. A null remotes throws.
                if (kind == EncodedStringTable.GF())
                {
                    if (remotes == null)
                    {
                        throw new ServiceException(EncodedStringTable.Ge(), 0, 0);
                    }
                    this.ReplayOperations(node, remotes);
                }
                else
                {
                    if (kind.StartsWith(EncodedStringTable.GG(), StringComparison.Ordinal))
                    {
                        // For GG-prefixed kinds each queued body operation of the node is
                        // journaled with the reason and removed. ToArray takes a snapshot first,
                        // since removing from the list while enumerating it would throw.
                        foreach (PendingOperation operation in syncState.operations.Where(candidate =>
                            candidate.nodeKey == node.key && (candidate.action == EncodedStringTable.Eq() ||
                            candidate.action == EncodedStringTable.fV())).ToArray())
                        {
                            this.WriteOperationJournal(operation, EncodedStringTable.Gh() + reason);
                            this.syncState.operations.Remove(operation);
                        }
                        if (kind == EncodedStringTable.fY())
                        {
                            // The reserved copy ids must not exist yet, so running this step again
                            // cannot add a second copy.
                            if (this.syncState.nodes.Any(candidate => candidate.key == node.recoveryPendingCopyKey) ||
                                this.syncState.operations.Any(candidate => candidate.opId == node.recoveryPendingCopyOperationId))
                            {
                                throw new ServiceException(EncodedStringTable.Ge(), 0, 0);
                            }
                            // The copy takes the recovered file's file id and the verified body
                            // hash, and is queued for upload under its own name.
                            SyncNode copy = new SyncNode
                            {
                                key = node.recoveryPendingCopyKey,
                                relative = recoveryRelative,
                                parentKey = node.parentKey,
                                folder = false,
                                hydrated = true,
                                fileId = recovered.FileId,
                                localHash = node.recoveryPendingBodySha256
                            };
                            this.syncState.nodes.Add(copy);
                            this.syncState.operations.Add(new PendingOperation
                            {
                                opId = node.recoveryPendingCopyOperationId,
                                nodeKey = copy.key,
                                action = EncodedStringTable.Eq(),
                                name = Path.GetFileName(recoveryRelative),
                                parentKey = copy.parentKey,
                                bodyFile = node.recoveryPendingBodyFile,
                                sha256 = node.recoveryPendingBodySha256
                            });
                        }
                        this.RecordConflict(reason, recoveryRelative);
                    }
                    // The original node is detached from the local file, which now belongs to the
                    // recovery path or the copy, and the pending record is cleared and persisted.
                    node.fileId = null;
                    node.hydrated = false;
                    node.localHash = null;
                    node.materializedRemote = null;
                    ClearRecoveryPending(node);
                    this.PersistState();
                }
                recovered.Revalidate();
                return recoveryPath;
            }
        }

        /// <summary>
        /// Matches the id and etag of the materialized or recorded remote, or the recorded id with
        /// the retired etag while a restore is pending. The retired etag counts only when it is 64
        /// characters.
        /// </summary>
        private bool IsSameRemoteIdentity(SyncNode node, RemoteItem remote)
        {
            if (remote == null)
            {
                return false;
            }
            RemoteItem current = node.materializedRemote ?? node.remote;
            return (current != null && remote.id == current.id && remote.etag == current.etag) ||
                (node.remote != null && remote.id == node.remote.id &&
                    (remote.etag == node.remote.etag ||
                    (node.restorePending && Utilities.IsWellFormedId(node.retiredIdentityEtag, 64) &&
                        remote.etag == node.retiredIdentityEtag)));
        }

        /// <summary>
        /// Narrower than CreateMatchPredicate: a path matches only when its metadata has exactly
        /// this item's id and etag.
        /// </summary>
        private Func<string, bool> CreateIdentityPredicate(RemoteItem remote)
        {
            RemoteItem expected = Utilities.DeserializeJson<RemoteItem>(Utilities.SerializeJson(remote));
            return path =>
            {
                RemoteItem metadata = this.provider.GetMetadata(path);
                return metadata != null && expected != null && metadata.id == expected.id && metadata.etag == expected.etag;
            };
        }

        /// <summary>
        /// Does nothing without files on demand. The lease only accepts the file while
        /// IsSameRemoteIdentity holds for its current metadata.
        /// </summary>
        private void ConvertToPlaceholder(SyncNode node, RemoteItem remote)
        {
            if (!provider.FilesOnDemand)
            {
                return;
            }
            using (SafeFileOps.FileLease lease = SafeFileOps.FileLease.ForNode(syncState, node, provider.IsPinned, provider.IsPlaceholder,
                path => this.IsSameRemoteIdentity(node, this.provider.GetMetadata(path)), false))
            {
                this.ApplyProviderPlaceholder(node, remote, lease);
                this.PersistState();
                // State is persisted before the final check of the lease.
                lease.VerifyState();
            }
        }

        private void ApplyProviderPlaceholder(SyncNode node, RemoteItem remote, SafeFileOps.FileLease lease)
        {
            if (!(provider is IFileOperations operations))
            {
                throw new ServiceException(EncodedStringTable.GI(), 0, 0);
            }
            // Existing metadata is passed only when the file already carries the expected reparse
            // tag; otherwise null.
            RemoteItem existing = SafeFileOps.HasExpectedReparseTag(lease.Path) ? provider.GetMetadata(lease.Path) : null;
            // The lease is closed so the provider can convert the file, and revalidated to check
            // nothing replaced it in between.
            lease.Close();
            lease.Revalidate();
            operations.ConvertToAcceptedPlaceholder(syncState.root, node.relative, remote, lease.fileId, existing);
            // After conversion the lease accepts only the given remote's id and etag.
            lease.SetFilter(this.CreateIdentityPredicate(remote));
        }

        /// <summary>
        /// Throws unless the node is a live entry in syncState with a creation record that fits it:
        /// the pending remote has the node's id, well-formed id and etag and a matching folder
        /// kind, and both relative paths are set and distinct.
        /// </summary>
        private void ValidateCreationPending(SyncNode node)
        {
            RemoteItem pending = node.creationPendingRemote;
            if (!syncState.nodes.Contains(node) || node.retired || pending == null || node.remote == null ||
                pending.id != node.remote.id || !Utilities.IsWellFormedId(pending.id, 32) ||
                !Utilities.IsWellFormedId(pending.etag, 64) || node.folder != (pending.kind == EncodedStringTable.bh()) ||
                node.creationPendingTargetRelative == null || node.creationPendingRelative == null ||
                !System.Text.RegularExpressions.Regex.IsMatch(node.creationPendingRelative, EncodedStringTable.Gb()))
            {
                throw new ServiceException(EncodedStringTable.Gi(), 0, 0);
            }
            SafeFileOps.CombineUnderRoot(syncState.root, node.creationPendingTargetRelative);
            // The node must sit at one of the two recorded paths.
            if (node.creationPendingTargetRelative.Equals(node.creationPendingRelative, StringComparison.OrdinalIgnoreCase) ||
                (node.relative != node.creationPendingTargetRelative && node.relative != node.creationPendingRelative))
            {
                throw new ServiceException(EncodedStringTable.Gi(), 0, 0);
            }
            // With no pending file id, CompleteCreation has not run yet: the node must still have
            // no file id and sit at the target path. After it has run, the node's file id must
            // equal the recorded one.
            if (node.creationPendingFileId == null)
            {
                if (node.fileId != null || node.relative != node.creationPendingTargetRelative)
                {
                    throw new ServiceException(EncodedStringTable.Gi(), 0, 0);
                }
            }
            else if (!Utilities.IsWellFormedId(node.creationPendingFileId, 24) || node.fileId != node.creationPendingFileId)
            {
                throw new ServiceException(EncodedStringTable.Gi(), 0, 0);
            }
        }

        /// <summary>
        /// Records the file id and moves the node to creationPendingRelative, which is the second
        /// state ValidateCreationPending accepts.
        /// </summary>
        private void CompleteCreation(SyncNode node, string fileId)
        {
            if (!Utilities.IsWellFormedId(fileId, 24))
            {
                throw new ServiceException(EncodedStringTable.Gi(), 0, 0);
            }
            node.creationPendingFileId = fileId;
            node.fileId = fileId;
            node.relative = node.creationPendingRelative;
            this.PersistState();
        }

        /// <summary>
        /// A hydrated file is handed to ConvertToAcceptedPlaceholder. If that fails but the file is
        /// no longer hydrated, it falls through to hashing.
        /// </summary>
        private void ConvertCreatedFileToPlaceholder(SyncNode node, RemoteItem remote, SafeFileOps.FileLease lease)
        {
            // Without a well-formed remote hash there is nothing to compare the local body with,
            // so only a conflict is recorded.
            if (!Utilities.IsWellFormedId(remote.sha256, 64))
            {
                this.RecordConflict(EncodedStringTable.GJ(), node.relative);
                return;
            }
            // Tracks whether the lease was already closed, so the fall-through below does not
            // close it a second time.
            bool closed = false;
            string path = lease.Path;
            try
            {
                if (provider.IsHydrated(path))
                {
                    if (!(provider is IFileOperations operations))
                    {
                        throw new ServiceException(EncodedStringTable.GI(), 0, 0);
                    }
                    RemoteItem existing = provider.GetMetadata(path);
                    lease.Close();
                    closed = true;
                    lease.Revalidate();
                    try
                    {
                        operations.ConvertToAcceptedPlaceholder(syncState.root, node.relative, remote, lease.fileId, existing);
                        lease.SetFilter(this.CreateIdentityPredicate(remote));
                        return;
                    }
                    catch (ServiceException error)
                    {
                        // A failed conversion that left the file hydrated is a conflict. If the
                        // file is no longer hydrated, the error is dropped and the file is hashed
                        // below.
                        if (provider.IsHydrated(path))
                        {
                            this.RecordConflict(error.description, node.relative);
                            return;
                        }
                    }
                }
                if (!closed)
                {
                    lease.Close();
                }
                lease.Revalidate();
                using (SafeFileOps.LockedSession session = this.OpenFileHandle(node, false, remote))
                {
                    string hash = this.ComputeStreamHash(session);
                    // Local bytes that differ from the remote are queued as a new upload and
                    // recorded as a conflict instead of being committed.
                    if (hash != remote.sha256)
                    {
                        this.QueueUpload(node, session, hash);
                        this.RecordConflict(EncodedStringTable.cV(), node.relative);
                        return;
                    }
                    // Equal bytes are committed as the uploaded version, then checked against the
                    // remote item with the session's file id.
                    session.Finish();
                    session.ValidateChain();
                    provider.CommitUploaded(syncState.root, node.relative, remote, hash, session.FileId);
                    session.ValidateChain();
                    this.VerifyRemoteState(node, remote, path, session.FileId);
                }
            }
            catch (ServiceException error)
            {
                this.RecordConflict(error.description, node.relative);
            }
            catch (IOException)
            {
                this.RecordConflict(EncodedStringTable.co(), node.relative);
            }
        }
    }
}

using System;
using System.Collections.Generic;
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
        /// Lets any pass still in flight finish, then saves the state with its backup, so the
        /// engine can be disposed and its document reloaded with nothing left running.
        /// </summary>
        public async Task PersistStateAsync()
        {
            await runLock.WaitAsync();
            try { PersistState(); }
            finally { runLock.Release(); }
        }

        /// <summary>
        /// Fetches one remote version into the download cache and returns the cached file. One
        /// download per item runs at a time; a second caller waits and then finds the cache entry.
        /// The transfer shows as a status row keyed by the item id.
        /// </summary>
        private async Task<string> DownloadAsync(RemoteItem remote, CancellationToken token, bool signed, string name)
        {
            SemaphoreSlim gate = pathLocks.GetOrAdd(remote.id, DelegateCache.Instance.CreateLock);
            await gate.WaitAsync(token);
            bool ok = false;
            ServiceException failure = null;
            try
            {
                TransferProgressReporter reporter = new TransferProgressReporter { Engine = this, Name = name, Remote = remote, Path = remote.id };
                string blob = await remoteClient.DownloadFileAsync(remote, token, signed, reporter.ReportProgress);
                ok = true;
                return blob;
            }
            catch (ServiceException ex)
            {
                failure = ex;
                throw;
            }
            finally
            {
                gate.Release();
                statusReporter.EndTransfer(remote.id, ok, failure?.description, failure?.statusCode ?? 0);
            }
        }

        /// <summary>
        /// Brings the listed remote state down: creations left half done are finished, items gone
        /// from the service or trashed there are retired (a local copy is kept in the recovery
        /// folder), then every live item is applied parents first: a restore completes, renames
        /// and moves follow the service, changed content replaces the local copy (the old one is
        /// kept in the recovery folder), and new items are created locally.
        /// </summary>
        private async Task ApplyRemoteItemsAsync(ItemPage page, Dictionary<string, string> pathsById, CancellationToken token)
        {
            PendingUploadFilter filter = new PendingUploadFilter { Engine = this, PathsById = pathsById };
            filter.RemoteById = page.items.ToDictionary(DelegateCache.Instance.GetRemoteItemId, StringComparer.Ordinal);
            foreach (SyncNode node in syncState.nodes.Where(DelegateCache.Instance.IsLiveCreationPending).OrderBy(DelegateCache.Instance.CountTargetSeparators).ToArray())
            {
                token.ThrowIfCancellationRequested();
                await ApplyStepAsync(node.creationPendingTargetRelative ?? node.relative, () => ProcessCreationAsync(node, token));
            }
            // Shortest path first, so a folder is handled before what lies in it.
            foreach (SyncNode node in syncState.nodes.Where(DelegateCache.Instance.IsActiveSyncable).OrderBy(DelegateCache.Instance.RelativePathLength).ToArray())
            {
                token.ThrowIfCancellationRequested();
                if (!node.retired && !HasCreationPending(node))
                    await ApplyStepAsync(node.relative, () => RetireRemovedAsync(node, filter, pathsById));
            }
            // Trashed items are never brought down; parents come before their children.
            foreach (RemoteItem remote in page.items.Where(filter.IsNotInTrash).OrderBy(filter.CountPathSeparators).ToArray())
            {
                token.ThrowIfCancellationRequested();
                ChildContext context = new ChildContext { RelativeName = pathsById[remote.id], Group = new ChildSession { Remote = remote, Group = filter } };
                context.Item = syncState.nodes.FirstOrDefault(context.Group.HasRemoteId);
                await ApplyStepAsync(context.RelativeName, () => context.Item == null ? CreateRemoteItemAsync(context, token) : UpdateRemoteItemAsync(context, token));
            }
            PersistState();
        }

        /// <summary>
        /// Errors of one item are recorded as conflicts and the pass goes on with the next; the
        /// ones that end a queue pass (sign-in, rate limit, service and transport failures) end
        /// this one too.
        /// </summary>
        private async Task ApplyStepAsync(string relative, Func<Task> step)
        {
            try
            {
                await step();
            }
            catch (ServiceException ex) when (!EndsPass(ex))
            {
                RecordConflict(ex.description, relative);
            }
            catch (UnauthorizedAccessException)
            {
                RecordConflict(EncodedStringTable.Gj(), relative);
            }
            catch (IOException)
            {
                RecordConflict(EncodedStringTable.co(), relative);
            }
        }

        /// <summary>
        /// Sign-in, rate limit, service and transport failures end a whole pass.
        /// </summary>
        private static bool EndsPass(ServiceException ex)
        {
            return ex.statusCode == 401 || ex.statusCode == 429 || ex.statusCode >= 500 || ex.description == EncodedStringTable.cm();
        }

        private Task RetireRemovedAsync(SyncNode node, PendingUploadFilter filter, Dictionary<string, string> pathsById)
        {
            // A recovery an earlier pass left half done is finished first.
            if (HasRecoveryPending(node))
            {
                if (node.folder || node.recoveryPendingKind == EncodedStringTable.GF())
                    RecoverMove(node, SafeFileOps.CombineUnderRoot(syncState.root, node.recoveryPendingRelative), filter.RemoteById);
                else
                    RecoverPendingChange(node, filter.RemoteById);
                return Task.CompletedTask;
            }
            RemoteItem latest;
            filter.RemoteById.TryGetValue(node.remote.id, out latest);
            // Items still listed outside the trash are applied later; a restore this client
            // queued, or a conflict already recorded for the trash location, waits.
            if (latest != null && !IsInTrash(latest, filter.RemoteById) || node.restorePending || HasOwnTrashLocation(node))
                return Task.CompletedTask;
            SyncNode folder = FindRestoreTarget(node, latest, filter.RemoteById, pathsById);
            if (folder != null)
            {
                // Trashed with a folder this client trashed. The location is kept, so moving the
                // folder back restores the item; an item gone locally with its folder is retired.
                node.ownTrashLocationAncestorId = folder.remote.id;
                node.ownTrashLocationAncestorEtag = folder.ownTrashAcknowledgedEtag;
                node.ownTrashLocationItemEtag = latest.etag;
                if (IsSubtreeUnchanged(node, folder, pathsById))
                {
                    node.retiredIdentityEtag = node.remote.etag;
                    node.remote = latest;
                    node.retired = true;
                }
                PersistState();
                return Task.CompletedTask;
            }
            // Local work on the item reaches the service first and meets the removal there.
            if (syncState.operations.Any(new NodeContext { Item = node, Engine = this }.HasItemKey))
                return Task.CompletedTask;
            string path = SafeFileOps.CombineUnderRoot(syncState.root, node.relative);
            if (node.folder ? Directory.Exists(path) : File.Exists(path))
            {
                // The local copy is moved into the recovery folder. A folder takes the queued
                // bodies of its subtree along and retires the subtree.
                string recovered = FinishRecovery(path, node.relative, EncodedStringTable.fv(), node);
                if (node.folder)
                {
                    RecoverMove(node, recovered, filter.RemoteById);
                    return Task.CompletedTask;
                }
            }
            node.retiredIdentityEtag = node.remote.etag;
            node.remote = latest ?? node.remote;
            node.retired = true;
            PersistState();
            return Task.CompletedTask;
        }

        private async Task UpdateRemoteItemAsync(ChildContext context, CancellationToken token)
        {
            SyncNode node = context.Item;
            RemoteItem remote = context.Group.Remote;
            // Items in the middle of another step, with local work queued, or below a folder with
            // a local rename or move queued, wait: the queue settles them first. A restore this
            // client queued is the exception, as its operation stays queued until it is seen here.
            if (HasCreationPending(node) || HasRecoveryPending(node) || HasCanonicalStaging(node) || node.pendingCanonical
                || !node.restorePending && (syncState.operations.Any(new NodeContext { Item = node, Engine = this }.HasItemKey) || syncState.nodes.Any(context.HasPendingSubtreeOperation)))
                return;
            string path = SafeFileOps.CombineUnderRoot(syncState.root, node.relative);
            bool present = node.folder ? Directory.Exists(path) : File.Exists(path);
            RemoteItem previous = node.materializedRemote ?? node.remote;
            bool contentChanged = !node.folder && remote.etag != previous.etag && remote.sha256 != (node.localHash ?? previous.sha256);
            if (DelegateCache.Instance.HasTrashLocation(node))
            {
                node.ownTrashLocationAncestorId = null;
                node.ownTrashLocationAncestorEtag = null;
                node.ownTrashLocationItemEtag = null;
            }
            if (DelegateCache.Instance.HasOwnTrashAcknowledgement(node))
            {
                node.ownTrashOperationId = null;
                node.ownTrashAcknowledgedEtag = null;
            }
            // Gone locally without a queued delete (moved aside by a recovery): fetched again.
            // Changed content: the version held locally is kept in the recovery folder and the
            // new one fetched in its place; a move comes along with the new version.
            if (!present || contentChanged && !(provider.FilesOnDemand && provider.IsPlaceholder(path) && provider.IsHydrated(path)))
            {
                if (present) FinishRecovery(path, node.relative, EncodedStringTable.cR(), node);
                node.restorePending = false;
                syncState.operations.RemoveAll(context.IsRestoreOperation);
                node.relative = context.RelativeName;
                node.parentKey = remote.parentId == null ? null : syncState.nodes.FirstOrDefault(context.Group.HasRemoteParentId)?.key;
                node.remote = remote;
                node.materializedRemote = null;
                await HydrateAsync(node, remote, token);
                return;
            }
            if (provider.FilesOnDemand)
            {
                // Placeholders take the new name, place and identity through the provider.
                if (node.restorePending || context.RelativeName != node.relative || remote.etag != previous.etag)
                {
                    if (await TryApplyRemoteUpdateAsync(node, remote, context.RelativeName, token) && node.folder)
                        await RefreshPlaceholdersAsync(node, token);
                }
                return;
            }
            if (node.restorePending)
            {
                node.restorePending = false;
                syncState.operations.RemoveAll(context.IsRestoreOperation);
            }
            if (context.RelativeName != node.relative)
                RenameNode(node, context.RelativeName);
            node.parentKey = remote.parentId == null ? null : syncState.nodes.FirstOrDefault(context.Group.HasRemoteParentId)?.key;
            node.remote = remote;
            node.materializedRemote = null;
            SaveState();
        }

        private async Task CreateRemoteItemAsync(ChildContext context, CancellationToken token)
        {
            RemoteItem remote = context.Group.Remote;
            PendingUploadFilter filter = context.Group.Group;
            // An item that may be what an upload in doubt created is left for that upload's retry,
            // which binds it by its operation id.
            if (syncState.operations.Any(operation => filter.IsPermanentlyFailedUpload(operation) && operation.name == remote.name && operation.parentId == remote.parentId))
                return;
            SyncNode parent = remote.parentId == null ? null : syncState.nodes.FirstOrDefault(context.Group.HasRemoteParentId);
            string path = SafeFileOps.CombineUnderRoot(syncState.root, context.RelativeName);
            // Without its folder, or with the place taken locally, it waits: a local item of the
            // same name gets its own upload refused and moved aside by the queue first.
            if (remote.parentId != null && parent == null || File.Exists(path) || Directory.Exists(path) || syncState.nodes.Any(context.IsActiveRelativeMatch))
                return;
            SyncNode node = new SyncNode
            {
                key = Utilities.NewGuidString(),
                relative = context.RelativeName,
                parentKey = parent?.key,
                folder = remote.kind == EncodedStringTable.bh(),
                remote = Utilities.CloneItem(remote)
            };
            syncState.nodes.Add(node);
            await HydrateAsync(node, remote, token);
        }
    }
}

/*
 * Shuts the sync engine down and applies a remote change to a node that is already tracked. An
 * update downloads when it has to, moves the local item to its new relative path if that changed,
 * then records the new remote metadata and converts the file to an accepted placeholder. Pinned or
 * restore-pending nodes are then also marked in sync and may be hydrated. State is persisted
 * between the steps, and materializedRemote holds the metadata being applied until the update has
 * finished.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CloudSync;

namespace Sync
{
    internal sealed partial class SyncEngine : IDisposable
    {
        /// <summary>
        /// Timer and watcher are stopped before awaiting the run task so no new run starts; taking
        /// runLock then ensures no run is active while state is saved and the provider is disposed.
        /// </summary>
        public async Task DisposeAsync()
        {
            stopSource.Cancel();
            pollTimer?.Dispose();
            rootWatcher?.Dispose();
            try { if (runTask != null) await runTask; }
            catch (OperationCanceledException) { }
            await runLock.WaitAsync();
            try { SaveState(); provider.Dispose(); }
            finally { runLock.Release(); }
        }

        /// <summary>
        /// Returns false only when the destination is occupied by another item; the lease is
        /// disposed on every path.
        /// </summary>
        private async Task<bool> TryApplyRemoteUpdateAsync(SyncNode node, RemoteItem remote, string relative, CancellationToken token)
        {
            if (!remote.canDeferDownload) await DownloadAsync(remote, token, false, null);

            // This check comes after the optional download, so a provider without IFileOperations
            // may still have downloaded.
            var operations = provider as IFileOperations ?? throw new ServiceException("onedrive-required", 0, 0);
            var matcher = new ParentFolderMatcher { Engine = this, Item = node, Remote = remote };
            var lease = SafeFileOps.FileLease.ForNode(syncState, node, provider.IsPinned, provider.IsPlaceholder, matcher.IsRecoverableLocalPath, true);

            try
            {
                var currentRelative = node.relative;
                var targetPath = SafeFileOps.CombineUnderRoot(syncState.root, relative);

                if (currentRelative != relative)
                {
                    if (File.Exists(targetPath) || Directory.Exists(targetPath))
                    {
                        // An existing destination is accepted only when it is the node's own
                        // current path, equal ignoring case, with the lease's file id; a case-only
                        // rename is the example.
                        if (!(string.Equals(SafeFileOps.CombineUnderRoot(syncState.root, currentRelative), targetPath, StringComparison.OrdinalIgnoreCase) && SafeFileOps.ReadFileIdentity(targetPath) == lease.fileId))
                        {
                            RecordConflict("restore-conflict", relative);
                            return false;
                        }
                    }

                    lease.MoveTo(relative);
                    lease.VerifyState();
                    node.relative = relative;
                }

                // A JSON round trip gives a deep copy of the prior metadata, taken only if a
                // previous attempt has not already stored one.
                if (node.materializedRemote == null) node.materializedRemote = Utilities.DeserializeJson<RemoteItem>(Utilities.SerializeJson(node.remote));
                node.remote = remote;
                // First throws if no live node has the parent's remote id, so the parent must
                // already be tracked before its children are written.
                node.parentKey = remote.parentId == null ? null : syncState.nodes.First(matcher.HasRemoteParentId).key;

                PersistState();
                var source = provider.GetMetadata(lease.Path);
                // The handle is closed before the placeholder conversion, then
                // revalidated, so the item is still checked to be the same file.
                lease.Close();
                lease.Revalidate();
                operations.ConvertToAcceptedPlaceholder(syncState.root, node.relative, remote, lease.fileId, source);
                lease.SetFilter(CreateIdentityPredicate(remote));

                node.materializedRemote = Utilities.DeserializeJson<RemoteItem>(Utilities.SerializeJson(remote));
                PersistState();

                if (node.pinned || node.restorePending)
                {
                    lease.Close();
                    lease.Revalidate();
                    provider.SetInSync(targetPath, node.pinned);
                    // Hydration runs on the thread pool with the cancellation token; the lease is
                    // revalidated afterwards because the file may have changed meanwhile.
                    if (node.pinned) await Task.Run(new LocalPathContext { Path = targetPath, Context = matcher }.HydratePath, token);

                    lease.Revalidate();
                    VerifyRemoteState(node, remote, targetPath, lease.fileId);
                }

                node.materializedRemote = null;
                if (node.restorePending)
                {
                    node.restorePending = false;
                    // The node's restore operation, kept queued after it succeeded, is done now.
                    syncState.operations.RemoveAll(matcher.IsRestoreOperation);
                }

                PersistState();
                // A last revalidation makes sure the leased file is still the same item before
                // success is reported.
                lease.Revalidate();
                return true;
            }
            finally { lease.Dispose(); }
        }
    }
}

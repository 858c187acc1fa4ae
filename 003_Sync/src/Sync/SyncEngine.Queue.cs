/*
 * Works through the queue of pending remote operations for one pass and applies each one's result
 * to its sync node. It walks a snapshot of syncState.operations, so entries can be removed during
 * the loop. Each entry passes a series of gates: pause, retry time, node state, related work,
 * trash and write access. It is then marked started and saved, and sent either as a verified body
 * upload or as a dictionary request. The returned item replaces node.remote, and follow-up
 * operations are queued when the local name or parent drifted. A ServiceException either drops the
 * operation, hands it off to another path, or schedules a backoff retry.
 */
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
    sealed partial class SyncEngine : IDisposable
    {
      /// <summary>
      /// Passes fullRun only to IsRetryDue. Returns early on an EncodedStringTable.cS() failure and
      /// rethrows when EndsPass approves, so the caller sees those as the end of the pass.
      /// </summary>
      private async Task ProcessQueueAsync(CancellationToken cancelToken, bool fullRun)
      {
        // ToArray takes a copy, so the Remove calls below do not break the enumeration; this is
        // why removed entries must be checked for with Contains.
        foreach (PendingOperation operation in this.syncState.operations.ToArray())
        {
          OperationContext operationContext = new OperationContext();
          operationContext.Engine = this;
          operationContext.Operation = operation;
          // The item context shares the operation context; its Item and Key are filled in later
          // and read by IsKindMatch and the progress reporter.
          ItemContext context = new ItemContext();
          context.Context = operationContext;
          // The pause check runs before each entry, so pausing stops the pass and leaves the
          // remaining operations queued.
          if (this.paused)
            break;
          // Skips entries already removed by an earlier iteration and entries whose retry time has
          // not come; on a full run a server retry time that has come also counts.
          if (!this.syncState.operations.Contains(operation) || !IsRetryDue(operation, fullRun, DateTime.UtcNow))
            continue;
          SyncNode node = this.FindNodeByKey(operation.nodeKey);
          context.Item = node;
          // Operations whose node is gone or retired are dropped. The removal is saved by whatever
          // SaveState runs next, not here.
          if (node == null || node.retired)
          {
            this.syncState.operations.Remove(operation);
            continue;
          }
          // Nodes with related recovery or active work wait, except an upload that is the node's
          // canonical staged operation, which must proceed to finish that staging.
          if (this.HasRelatedRecoveryPending(node) || this.HasActiveWork(node) && (!HasCanonicalStaging(node) || !(operation.action == EncodedStringTable.Eq()) || !(operation.opId == node.canonicalStagedOperationId)))
            continue;
          // These actions on a node that has its own trash location record a conflict and stay
          // queued, so the conflict is recorded again on every pass.
          if ((operation.action == EncodedStringTable.fS() || operation.action == EncodedStringTable.fu() || operation.action == EncodedStringTable.fv()) && this.HasOwnTrashLocation(node))
          {
            this.RecordConflict(EncodedStringTable.cY(), node.relative);
            continue;
          }
          if (operation.action == EncodedStringTable.Eq() && !operation.started && node.remote != null && (node.remote.trashed || !node.remote.canWrite || this.HasOwnTrashLocation(node)))
          {
            // A trashed or own-trash target that is still writable just waits. A read-only one
            // gets an error and a conflict, but the operation also stays queued.
            if (node.remote.canWrite)
              continue;
            operation.error = EncodedStringTable.cs();
            this.RecordConflict(EncodedStringTable.cs(), node.relative);
            continue;
          }
          // Checks that skip an entry before this point bypass the finally block, so no transfer
          // is ended for them; from here on every path reaches it.
          context.Key = operation.opId;
          bool finished = false;
          try
          {
            // Preparation runs once. Setting started and saving it means later passes reuse the
            // captured id, etag and parent id instead of resolving them again.
            if (!operation.started)
            {
              // A node not yet on the remote waits while an earlier matching entry, taken while
              // IsOtherOperation holds, is still queued. Continue here still runs the finally
              // block.
              if (node.remote == null && this.syncState.operations.TakeWhile(operationContext.IsOtherOperation).Any(context.IsKindMatch))
                continue;
              SyncNode parent = operation.parentKey != null ? this.FindNodeByKey(operation.parentKey) : null;
              // A parent that exists locally but has no remote item yet makes the child wait until
              // the parent's own operation lands.
              if (parent != null && parent.remote == null)
                continue;
              operation.id = node.remote?.id;
              operation.expectedEtag = node.remote?.etag;
              operation.parentId = parent?.remote?.id;
              // For the ft action on a node with its own trash location, the etag of the trash
              // location item is expected instead of the node's remote etag.
              if (operation.action == EncodedStringTable.ft() && this.HasOwnTrashLocation(node))
                operation.expectedEtag = node.ownTrashLocationItemEtag;
              operation.kind = node.remote?.kind ?? (node.relative.EndsWith(EncodedStringTable.by(), StringComparison.OrdinalIgnoreCase) ? EncodedStringTable.bI() : EncodedStringTable.bi());
              // Only fV and Eq may go ahead without a remote id; every other action waits until an
              // id is known.
              if (operation.action != EncodedStringTable.fV() && operation.action != EncodedStringTable.Eq() && operation.id == null)
                continue;
              operation.started = true;
              this.SaveState();
            }
            this.SetStatus(EncodedStringTable.cM());
            RemoteItem remote;
            if (operation.action == EncodedStringTable.Eq())
            {
              KindProgressReporter reporter = new KindProgressReporter();
              reporter.Context = context;
              string bodyPath = this.blobStore.GetStoredPath(operation.bodyFile);
              // A missing or changed body throws with subCode 0, which falls through the catch
              // block to a backoff retry unless cw matches an earlier branch.
              if (!File.Exists(bodyPath) || Utilities.ComputeFileSha256Hex(bodyPath) != operation.sha256)
                throw new ServiceException(EncodedStringTable.cw(), 0, 0);
              reporter.Key = node.relative;
              remote = await this.remoteClient.UploadFileAsync(new UploadRequest<string, string, string, string, string, string>(operation.opId, operation.id, operation.parentId, operation.name, operation.kind, operation.expectedEtag), bodyPath, operation.sha256, cancelToken, reporter.ReportKindProgress);
            }
            else
            {
              // Non-upload actions report a zero-byte transfer so the status shows them in
              // progress.
              this.statusReporter.ReportTransfer(context.Key, node.relative, operation.action, 0L, 0L);
              Dictionary<string, object> request = new Dictionary<string, object>()
              {
                {
                  EncodedStringTable.iY(),
                  operation.action
                },
                {
                  EncodedStringTable.iy(),
                  operation.opId
                }
              };
              // fV sends a parent id and a name. Other actions send the target id and the expected
              // etag, plus a name for fS or a parent id for fu.
              if (operation.action == EncodedStringTable.fV())
              {
                request[EncodedStringTable.iZ()] = operation.parentId;
                request[EncodedStringTable.iz()] = operation.name;
              }
              else
              {
                request[EncodedStringTable.hr()] = operation.id;
                request[EncodedStringTable.JA()] = operation.expectedEtag;
                if (operation.action == EncodedStringTable.fS())
                  request[EncodedStringTable.iz()] = operation.name;
                if (operation.action == EncodedStringTable.fu())
                  request[EncodedStringTable.iZ()] = operation.parentId;
              }
              remote = await this.remoteClient.PostForItemAsync(request, cancelToken);
            }
            // Indexes a copy of the returned item with parentId cleared.
            SafeFileOps.IndexRemoteItems(new RemoteItem[1]
            {
              new RemoteItem()
              {
                id = remote.id,
                parentId = null,
                name = remote.name,
                kind = remote.kind,
                bytes = remote.bytes,
                etag = remote.etag,
                sha256 = remote.sha256
              }
            });
            // The server must answer for the same item the operation targeted; a different id is
            // treated as a service failure and retried.
            if (operation.id != null && operation.id != remote.id)
              throw new ServiceException(EncodedStringTable.Ja(), 0, 0);
            // Must run before node.remote is replaced below, because it keeps the pre-operation
            // etag.
            if (operation.action == EncodedStringTable.fv())
              node.retiredIdentityEtag = node.remote.etag;
            // && binds tighter than ||, so fS and fu always qualify, but Eq qualifies only with
            // FilesOnDemand. Only the first remote is kept as materializedRemote.
            if (operation.action == EncodedStringTable.fS() || operation.action == EncodedStringTable.fu() || operation.action == EncodedStringTable.Eq() && this.provider.FilesOnDemand)
            {
              if (node.materializedRemote == null)
                node.materializedRemote = node.remote;
            }
            node.remote = remote;
            // Covers fS, fu, and Eq or fV operations that created a new item. If the user renamed
            // or moved the node while the request was in flight, a follow-up operation is queued.
            if (operation.id == null && (operation.action == EncodedStringTable.Eq() || operation.action == EncodedStringTable.fV()) || operation.action == EncodedStringTable.fS() || operation.action == EncodedStringTable.fu())
            {
              // A rename is queued only when the local name differs from both the sent name and
              // the returned name.
              if (operation.name != null && Path.GetFileName(node.relative) != operation.name && Path.GetFileName(node.relative) != remote.name)
                this.QueueOperation(node, EncodedStringTable.fS(), Path.GetFileName(node.relative), node.parentKey);
              SyncNode parentNode = node.parentKey != null ? this.FindNodeByKey(node.parentKey) : null;
              if (node.parentKey != operation.parentKey && parentNode?.remote?.id != remote.parentId)
                this.QueueOperation(node, EncodedStringTable.fu(), null, node.parentKey);
            }
            if (operation.action == EncodedStringTable.fV() && Directory.Exists(SafeFileOps.CombineUnderRoot(this.syncState.root, node.relative)))
              this.ConvertToPlaceholder(node, remote);
            if (operation.action == EncodedStringTable.Eq())
            {
              node.localHash = operation.sha256;
              // When the server returns a different hash for a bI item, pendingCanonical and
              // applyingRemote are saved before staging starts, so an interruption leaves that
              // state recorded.
              if (remote.kind == EncodedStringTable.bI() && remote.sha256 != null && remote.sha256 != operation.sha256)
              {
                node.pendingCanonical = true;
                this.syncState.applyingRemote = true;
                this.SaveState();
                await this.StageCanonicalAsync(node, operation, remote, cancelToken);
              }
              else
                node.pendingCanonical = false;
              string localPath = SafeFileOps.CombineUnderRoot(this.syncState.root, node.relative);
              string hash = node.pendingCanonical ? operation.sha256 : node.localHash;
              // Hydration failures become conflicts and do not fail the upload, which is already
              // complete on the remote.
              if (!node.pendingCanonical && File.Exists(localPath))
              {
                try
                {
                  this.HydrateFile(node, remote, hash);
                }
                catch (ServiceException ex)
                {
                  this.RecordConflict(ex.description, node.relative);
                }
              }
            }
            if (operation.action == EncodedStringTable.fv())
            {
              node.retired = true;
              // Records own-trash ownership only for a folder whose returned item is a trashed,
              // writable bh item with the GN role.
              if (node.folder && remote.kind == EncodedStringTable.bh() && remote.trashed && remote.role == EncodedStringTable.GN() && remote.canWrite)
              {
                node.ownTrashOperationId = operation.opId;
                node.ownTrashAcknowledgedEtag = remote.etag;
              }
            }
            if (operation.action == EncodedStringTable.ft())
              node.restorePending = true;
            // ft is the only action that is not completed here; it stays queued with
            // restorePending set.
            bool completed = operation.action != EncodedStringTable.ft();
            if (completed)
              this.syncState.operations.Remove(operation);
            // The removal is saved with PersistState before the body blob is deleted. A stop
            // between the two steps therefore leaves an unused blob, never a queued upload whose
            // body is gone.
            if (completed && operation.bodyFile != null)
              this.PersistState();
            else
              this.SaveState();
            if (completed && operation.bodyFile != null)
            {
              string blobPath = this.blobStore.GetStoredPath(operation.bodyFile);
              if (File.Exists(blobPath))
                File.Delete(blobPath);
            }
            finished = completed;
          }
          catch (ServiceException ex)
          {
            // Every failure counts an attempt and keeps the description and status, which the
            // branches below test in order.
            operation.attempts++;
            operation.error = ex.description;
            operation.rejectionStatus = ex.statusCode;
            // A 403 with ct where the remote already shows the intended result is journaled as fs
            // and dropped. For fS, the local name equals the sanitized remote name; for fu, the
            // local parent's remote id equals the remote parent id.
            if (ex.statusCode == 403 && ex.description == EncodedStringTable.ct() && node.remote != null && (operation.action == EncodedStringTable.fS() && Path.GetFileName(node.relative) == SafeFileOps.SanitizeFileName(node.remote.name, node.remote.id) || operation.action == EncodedStringTable.fu() && (node.parentKey != null ? this.FindNodeByKey(node.parentKey)?.remote?.id : null) == node.remote.parentId))
            {
              this.WriteOperationJournal(operation, EncodedStringTable.fs());
              this.syncState.operations.Remove(operation);
              this.SaveState();
              continue;
            }
            if (IsRejectedCreation(operation) && this.HasPendingRename(node, operation))
            {
              this.RebaseOperation(node, operation);
              continue;
            }
            // A rejected creation with no remote id is handed to RequeueUnderConflictName and not
            // retried here.
            if (ex.description == EncodedStringTable.GA() && operation.id == null && (operation.action == EncodedStringTable.Eq() || operation.action == EncodedStringTable.fV()))
            {
              this.RequeueUnderConflictName(node, operation);
              continue;
            }
            // Must come before the general cR branch below, so a rejected ft is dropped without
            // setting aside the local copy.
            if (operation.action == EncodedStringTable.ft() && ex.description == EncodedStringTable.cR())
            {
              this.syncState.operations.Remove(operation);
              this.SaveState();
              continue;
            }
            // For these rejections the local copy is set aside and the operation journaled and
            // dropped; the last argument is false only for the second description.
            if (ex.description == EncodedStringTable.cR() || ex.description == EncodedStringTable.JB())
            {
              this.SetAsideLocalCopy(node, ex.description, ex.description != EncodedStringTable.JB());
              this.WriteOperationJournal(operation, ex.description);
              this.syncState.operations.Remove(operation);
              this.SaveState();
              continue;
            }
            DateTime now = DateTime.UtcNow;
            // The backoff is 5·2^attempts seconds, with the exponent capped at 6 and the result
            // capped at 300, but never less than the server's subCode. For example, 3 attempts
            // with subCode 0 wait 40s, 6 attempts wait 300s rather than 320s, and subCode 600
            // waits 600s.
            operation.serverRetryAt = now.AddSeconds(ex.subCode);
            operation.nextAttempt = now.AddSeconds(Math.Max(ex.subCode, Math.Min(300.0, 5.0 * Math.Pow(2.0, Math.Min(6, operation.attempts)))));
            this.RecordConflict(ex.description, node.relative);
            this.SaveState();
            // cS ends the whole pass after the retry state is saved; the finally block still runs
            // for this entry.
            if (ex.description == EncodedStringTable.cS())
              return;
            // Any other failure lets the loop move on to the next operation.
            if (EndsPass(ex))
              throw;
          }
          finally
          {
            // Runs for every attempted operation, including continue paths, so the snapshot and
            // status always reflect the result; finished is true only for a completed operation.
            this.PublishSnapshot();
            // Key is the opId set earlier, so the transfer reported for this operation is closed
            // even when it waited or failed.
            this.statusReporter.EndTransfer(context.Key, finished, null, 0);
          }
        }
      }
    }
}

/*
 * Holds small predicate and callback objects that the sync engine builds to filter its nodes,
 * pending operations, recovery entries and local paths. Each class captures values in public
 * fields that the caller sets before passing an instance method to a LINQ call such as Any or to a
 * provider or tree-walk callback. A field left null throws when the method dereferences it.
 * Several classes point to the engine or to another of these objects, so a nested predicate can
 * reach the engine's provider, status reporter and syncState.operations list. Nodes and operations
 * are matched by node.key against op.nodeKey, by relative paths compared without regard to case,
 * or by remote id and etag pairs. Prefix tests append the string from EncodedStringTable.av() to
 * the parent path, so a path counts as inside only if it continues with that whole string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CloudSync;
using EncodedStringTables;

namespace Sync {
    internal sealed partial class SyncEngine : IDisposable {
        private sealed partial class DelegateCache
        {
            /// <summary>
            /// A node has a trash location if any one of the three own-trash-location fields is
            /// non-null. All three null gives false.
            /// </summary>
            internal bool HasTrashLocation(SyncNode node) => node.ownTrashLocationAncestorId != null || node.ownTrashLocationAncestorEtag != null || node.ownTrashLocationItemEtag != null;
            /// <summary>
            /// Picks retired nodes that still carry a remote item.
            /// </summary>
            internal bool IsRetiredRemote(SyncNode node) => node.retired && node.remote != null;
            /// <summary>
            /// A live node qualifies if it has a remote, or if it has no remote but
            /// HasRecoveryPending reports true for it.
            /// </summary>
            internal bool IsActiveSyncable(SyncNode node) => !node.retired && (node.remote != null || SyncEngine.HasRecoveryPending(node));
            /// <summary>
            /// Gives the character count of the relative path, so "abc" gives 3. A null relative
            /// throws.
            /// </summary>
            internal int RelativePathLength(SyncNode node) => node.relative.Length;
            /// <summary>
            /// The key argument is ignored. Each call returns a new semaphore with an initial and
            /// maximum count of 1, so it admits one holder at a time.
            /// </summary>
            internal System.Threading.SemaphoreSlim CreateLock(string key) => new System.Threading.SemaphoreSlim(1, 1);
            internal bool IsActiveFileRemote(SyncNode node) => !node.retired && !node.folder && node.remote != null;
            /// <summary>
            /// Same test as IsActiveFileRemote, plus a rule that the node is not pinned.
            /// </summary>
            internal bool IsActiveUnpinnedFile(SyncNode node) => !node.retired && !node.folder && !node.pinned && node.remote != null;
            /// <summary>
            /// True if the node is in any of the three pending transitions: canonical staging, recovery
            /// pending or creation pending.
            /// </summary>
            internal bool HasPendingTransition(SyncNode node) => SyncEngine.HasCanonicalStaging(node) || SyncEngine.HasRecoveryPending(node) || SyncEngine.HasCreationPending(node);
        }

        /// <summary>
        /// Selects live, non-folder nodes that have a remote and are either Target itself or lie
        /// under a folder Target.
        /// </summary>
        private sealed class ChildItemMatcher
        {
            public SyncNode Target;
            public SyncEngine Engine;
            public Func<SyncNode, bool> Predicate;

            internal bool Matches(SyncNode node)
            {
                // Because && binds tighter than ||, Target.folder guards only the prefix test. A
                // file Target therefore matches by key alone, while a folder Target "a" also
                // matches a file whose path begins with "a" followed by the av() string, but not a
                // file named "ab".
                return !node.retired && !node.folder && node.remote != null
                    && (node.key == Target.key || Target.folder && node.relative.StartsWith(Target.relative + EncodedStringTable.av(), StringComparison.OrdinalIgnoreCase));
            }
        }

        private sealed class FileContext
        {
            public SyncNode Target;
            public ChildItemMatcher Parent;

            /// <summary>
            /// Matches any operation whose node key equals Target's key, regardless of action or
            /// state.
            /// </summary>
            internal bool HasNodeKey(PendingOperation op) => op.nodeKey == Target.key;
        }

        private sealed class FileSyncContext
        {
            public string Path;
            public FileContext Context;

            /// <summary>
            /// Reaches the provider through Context.Parent.Engine, so Context, its Parent and that
            /// Parent's Engine must all be set before this runs.
            /// </summary>
            internal void HydratePath()
            {
                Context.Parent.Engine.provider.Hydrate(Path);
            }
        }

        private sealed class AcknowledgedFolderMatcher
        {
            public RemoteItem Expected;

            /// <summary>
            /// Accepts a folder whose remote id equals Expected.id, whose ownTrashOperationId
            /// passes IsWellFormedId with 32, and whose acknowledged etag equals Expected.etag.
            /// </summary>
            internal bool IsAcknowledgedFolder(SyncNode node)
            {
                if (!node.folder)
                    return false;
                // A node without a remote yields null through ?. and fails against a non-null
                // Expected.id. If Expected.id is null, such a node passes this step.
                if (node.remote?.id != Expected.id || !Utilities.IsWellFormedId(node.ownTrashOperationId, 32))
                    return false;
                return node.ownTrashAcknowledgedEtag == Expected.etag;
            }
        }

        private sealed class RelatedOperationMatcher
        {
            public SyncNode Target;
            public SyncEngine Engine;

            /// <summary>
            /// Two nodes are related when they are the same node, when the node is under Target, or
            /// when Target is under the node. A related node then needs at least one pending
            /// operation with one of two actions.
            /// </summary>
            internal bool OverlapsWithOperation(SyncNode node)
            {
                ItemOperationMatcher matcher = new ItemOperationMatcher();
                matcher.Item = node;
                // Example: with Target "a", a node at "a" plus av() plus "b" is related by the
                // second test. A node whose path plus av() begins Target's path is related by the
                // third test.
                bool related = matcher.Item.key == Target.key
                    || matcher.Item.relative.StartsWith(Target.relative + EncodedStringTable.av(), StringComparison.OrdinalIgnoreCase)
                    || Target.relative.StartsWith(matcher.Item.relative + EncodedStringTable.av(), StringComparison.OrdinalIgnoreCase);
                // The && short-circuits, so the operations list is only scanned for related nodes,
                // and Any stops at the first hit.
                return related && Engine.syncState.operations.Any(matcher.IsItemOperation);
            }
        }

        private sealed class ItemOperationMatcher
        {
            public SyncNode Item;

            internal bool IsItemOperation(PendingOperation op)
            {
                // Requires both the node key and an action equal to either fS() or fu().
                return op.nodeKey == Item.key && (op.action == EncodedStringTable.fS() || op.action == EncodedStringTable.fu());
            }
        }

        private sealed class TrashAncestorMatcher
        {
            public SyncNode Location;

            /// <summary>
            /// Works like AcknowledgedFolderMatcher, but the expected id and etag come from
            /// Location's own-trash-location ancestor fields instead of a remote item.
            /// </summary>
            internal bool IsTrashLocationAncestor(SyncNode node)
            {
                if (!node.folder)
                    return false;
                if (node.remote?.id != Location.ownTrashLocationAncestorId || !Utilities.IsWellFormedId(node.ownTrashOperationId, 32))
                    return false;
                return node.ownTrashAcknowledgedEtag == Location.ownTrashLocationAncestorEtag;
            }
        }

        private sealed class SubtreeCheckContext
        {
            public SyncNode Target;
            public SyncEngine Engine;
            public SyncNode[] Items;

            internal bool IsSubtreeOf(SyncNode node)
            {
                // Target itself counts, as does any node whose path starts with Target's path plus
                // av(). Unlike ChildItemMatcher, this does not check whether Target is a folder.
                return node.key == Target.key || node.relative.StartsWith(Target.relative + EncodedStringTable.av(), StringComparison.OrdinalIgnoreCase);
            }

            internal bool IsRestorableItem(SyncNode node)
            {
                // Passes nodes that are not already marked restorePending and whose relative path
                // the engine's IsSafeLocalPath accepts.
                return !node.restorePending && Engine.IsSafeLocalPath(node.relative);
            }

            internal bool HasOperationInItems(PendingOperation op)
            {
                // True when some node in Items has the operation's node key. An empty Items gives
                // false, and a null Items throws. Each call scans Items from the start.
                NodeKeyMatcher matcher = new NodeKeyMatcher();
                matcher.Operation = op;
                return Items.Any(matcher.MatchesOperationNode);
            }
        }

        private sealed class NodeKeyMatcher
        {
            public PendingOperation Operation;

            /// <summary>
            /// Plain key equality between the node and the captured operation.
            /// </summary>
            internal bool MatchesOperationNode(SyncNode node) => node.key == Operation.nodeKey;
        }

        private sealed class PendingUploadFilter
        {
            public SyncEngine Engine;
            public Dictionary<string, RemoteItem> RemoteById;
            public Dictionary<string, string> PathsById;
            public Func<RemoteItem, bool> Predicate;
            public Func<RemoteItem, int> Count;

            /// <summary>
            /// An operation counts only if it is started, has no id, uses action Eq() or fV(), and
            /// its node has no remote. A key with no node found also counts, because ?. yields
            /// null. The status and error rules then decide.
            /// </summary>
            internal bool IsPermanentlyFailedUpload(PendingOperation op)
            {
                if (!op.started || op.id != null)
                    return false;
                if (op.action != EncodedStringTable.Eq() && op.action != EncodedStringTable.fV())
                    return false;
                if (Engine.FindNodeByKey(op.nodeKey)?.remote != null)
                    return false;
                // Statuses 0, 401 and 429 count as permanent failures whatever the error is.
                if (op.rejectionStatus == 0 || op.rejectionStatus == 401 || op.rejectionStatus == 429)
                    return true;
                // Any status of 500 or more counts, so 503 gives true. Status 507 is let through
                // only when the error equals cS(). A 507 with any other error still gives true.
                if (op.rejectionStatus >= 500 && !(op.rejectionStatus == 507 && op.error == EncodedStringTable.cS()))
                    return true;
                // For every other status, such as 404, the result depends only on the error
                // matching iU() or cu().
                return op.error == EncodedStringTable.iU() || op.error == EncodedStringTable.cu();
            }

            /// <summary>
            /// Hands RemoteById to the engine's IsInTrash, so that map must hold the items the
            /// trash check needs to look up.
            /// </summary>
            internal bool IsNotInTrash(RemoteItem remote) => !SyncEngine.IsInTrash(remote, RemoteById);

            internal int CountPathSeparators(RemoteItem remote)
            {
                // Counts backslashes in the mapped path as a depth measure, so "a\b\c" gives 2.
                // Throws KeyNotFoundException if the id has no entry in PathsById.
                return PathsById[remote.id].Count(c => c == '\\');
            }
        }

        private sealed class ItemCursor
        {
            public SyncNode Child;

            internal bool IsRestorePendingAncestor(SyncNode node)
            {
                // Finds a live, restore-pending folder whose path plus av() begins Child's path,
                // that is, a pending folder above Child.
                return !node.retired && node.restorePending && node.folder && Child.relative.StartsWith(node.relative + EncodedStringTable.av(), StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class ChildSession
        {
            public RemoteItem Remote;
            public PendingUploadFilter Group;

            /// <summary>
            /// A node without a remote gives null through ?., which equals Remote.id only if that
            /// id is null.
            /// </summary>
            internal bool HasRemoteId(SyncNode node) => !node.retired && node.remote?.id == Remote.id;

            /// <summary>
            /// Same as HasRemoteId, but compares against the parent id of Remote, so it finds the
            /// live node for Remote's parent folder.
            /// </summary>
            internal bool HasRemoteParentId(SyncNode node) => !node.retired && node.remote?.id == Remote.parentId;
        }

        private sealed class ChildContext
        {
            public string RelativeName;
            public SyncNode Item;
            public string Path;
            public ChildSession Group;

            internal bool IsActiveRelativeMatch(SyncNode node)
            {
                // Whole-path equality ignoring case, so "A" and "a" match, but a longer path under
                // RelativeName does not.
                return !node.retired && node.relative.Equals(RelativeName, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// The direction is reversed from ChildItemMatcher. Here the candidate node must be
            /// Item itself or an ancestor of Item. It qualifies only if it is live and has a
            /// pending fS() or fu() operation.
            /// </summary>
            internal bool HasPendingSubtreeOperation(SyncNode node)
            {
                NodeActionMatcher matcher = new NodeActionMatcher();
                matcher.Item = node;
                if (matcher.Item.retired)
                    return false;
                if (matcher.Item.key != Item.key && !Item.relative.StartsWith(matcher.Item.relative + EncodedStringTable.av(), StringComparison.OrdinalIgnoreCase))
                    return false;
                // Group is a ChildSession, whose Group is a PendingUploadFilter holding the
                // engine. Both links must be set.
                return Group.Group.Engine.syncState.operations.Any(matcher.IsPendingItemAction);
            }

            internal void HydratePath()
            {
                Group.Group.Engine.provider.Hydrate(Path);
            }

            internal bool IsRestoreOperation(PendingOperation op)
            {
                // Finds an operation for Item whose action is ft().
                return op.nodeKey == Item.key && op.action == EncodedStringTable.ft();
            }

            internal bool IsLocalPathMatch(string path)
            {
                SyncEngine engine = Group.Group.Engine;
                // Reads the provider's metadata for the path, and the engine decides whether it
                // identifies the same remote as Item.
                return engine.IsSameRemoteIdentity(Item, engine.provider.GetMetadata(path));
            }
        }

        private sealed class AncestorWalk
        {
            public RemoteItem Remote;

            /// <summary>
            /// Same live-node and remote-id test as ChildSession.HasRemoteId, with the id taken
            /// from this walk's Remote.
            /// </summary>
            internal bool HasRemoteIdMatch(SyncNode node) => !node.retired && node.remote?.id == Remote.id;
        }

        private sealed class AncestorCheck
        {
            public SyncNode Item;

            internal bool IsTrashOperation(PendingOperation op)
            {
                // Finds an operation for Item whose action is fv().
                return op.nodeKey == Item.key && op.action == EncodedStringTable.fv();
            }
        }

        private sealed class RenameState
        {
            public SyncNode Item;
            public Func<PendingOperation, bool> Predicate;

            /// <summary>
            /// Counts only operations of Item that are already started. IsItemOperationAny drops
            /// that condition.
            /// </summary>
            internal bool IsStartedItemOperation(PendingOperation op) => op.nodeKey == Item.key && op.started;

            internal bool IsItemOperationAny(PendingOperation op) => op.nodeKey == Item.key;
        }

        private sealed class NodeActionMatcher
        {
            public SyncNode Item;

            internal bool IsPendingItemAction(PendingOperation op)
            {
                // Same rule as ItemOperationMatcher: Item's key, with action fS() or fu().
                return op.nodeKey == Item.key && (op.action == EncodedStringTable.fS() || op.action == EncodedStringTable.fu());
            }
        }

        private sealed class TransferProgressReporter
        {
            public SyncEngine Engine;
            public string Name;
            public RemoteItem Remote;
            public string Path;

            internal void ReportProgress(long transferred, long total)
            {
                // A null Name falls back to Remote.name, so Remote must be set whenever Name is
                // left null. The transfer is labelled with ER() and passes the transferred and
                // total counts unchanged.
                Engine.statusReporter.ReportTransfer(Path, Name ?? Remote.name, EncodedStringTable.ER(), transferred, total);
            }
        }

        private sealed class HydratePathContext
        {
            public string Path;
            public SyncEngine Engine;

            internal void HydratePath()
            {
                // Provider hydration of one fixed path, in a form that can be passed as a
                // parameterless callback.
                Engine.provider.Hydrate(Path);
            }
        }

        private sealed class NodeContext
        {
            public SyncNode Item;
            public SyncEngine Engine;

            /// <summary>
            /// Any operation of Item, whatever its action or state.
            /// </summary>
            internal bool HasItemKey(PendingOperation op) => op.nodeKey == Item.key;

            internal bool IsLocalPathPresent(string path)
            {
                // Compares the provider's metadata for the path with Item through the engine's
                // identity check.
                return Engine.IsSameRemoteIdentity(Item, Engine.provider.GetMetadata(path));
            }
        }

        private sealed class HydrateContext
        {
            public SyncNode Item;

            internal bool HasSameRemoteVersion(RecoveryEntry entry)
            {
                // Both id and etag must match, so a newer etag for the same id is rejected.
                // Item.remote must be non-null, or this throws.
                return entry.remote.id == Item.remote.id && entry.remote.etag == Item.remote.etag;
            }
        }

        private sealed class OperationRecordBuilder
        {
            public Dictionary<string, SyncNode> Items;
            public HashSet<string> Keys;

            /// <summary>
            /// Builds a display record for one operation. The lookup substitutes T() for a null
            /// nodeKey because a Dictionary lookup throws on a null key.
            /// </summary>
            internal CacheEntry BuildRecord(PendingOperation op)
            {
                SyncNode node;
                Items.TryGetValue(op.nodeKey ?? EncodedStringTable.T(), out node);
                // The path falls back from the node's relative path to the operation's name, then
                // to T().
                string relative = node?.relative ?? op.name ?? EncodedStringTable.T();
                // An operation with no error gets status aZ(), and one with an error gets cO().
                string status = op.error == null ? EncodedStringTable.aZ() : EncodedStringTable.cO();
                // The last four values are fixed as two zero counts and a default DateTime.
                return new CacheEntry(op.opId, relative, op.action, status, op.error, op.rejectionStatus, op.nextAttempt, 0L, 0L, default(DateTime));
            }

            internal bool IsNotDuplicate(CacheEntry entry)
            {
                // The duplicate key is Message and Relative joined by a separator; it has to be
                // built the same way wherever Keys is filled.
                return !Keys.Contains(entry.Message + EncodedStringTable.aI() + entry.Relative);
            }
        }

        private sealed class AllowedSuffixFilter
        {
            public string Name;

            /// <summary>
            /// This checks whether Name ends with value, not whether value ends with Name.
            /// </summary>
            internal bool EndsWithSuffix(string value) => Name.EndsWith(value, StringComparison.OrdinalIgnoreCase);
        }

        private sealed class ConflictKey
        {
            public string Reason;
            public string Relative;

            /// <summary>
            /// Compares with ordinal, case-sensitive equality, unlike the path predicates in this
            /// file, which ignore case.
            /// </summary>
            internal bool MatchesKeys(CacheEntry entry) => entry.Message == Reason && entry.Relative == Relative;
        }

        private sealed class FolderPathMatcher
        {
            public string RelativeFolder;

            internal bool IsFolderAtPath(SyncNode node)
            {
                // Only a live folder at exactly that path matches. A file with the same path is
                // rejected.
                return !node.retired && node.folder && node.relative.Equals(RelativeFolder, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class KeyFilter
        {
            public string Key;

            /// <summary>
            /// Ordinal key equality, with no check on retired state.
            /// </summary>
            internal bool HasKey(SyncNode node) => node.key == Key;
        }

        private sealed class NodeReferenceFilter
        {
            public SyncNode Item;

            /// <summary>
            /// Only live, recovery-pending nodes are considered. They relate to Item by key, by
            /// being above Item, or by being below a folder Item.
            /// </summary>
            internal bool IsRecoveryRelated(SyncNode node)
            {
                if (node.retired || !SyncEngine.HasRecoveryPending(node))
                    return false;
                if (node.key == Item.key)
                    return true;
                // Uses the path the node had before recovery when it is recorded, and the current
                // path otherwise. This lets a moved node still be matched to its old place.
                string original = node.recoveryPendingOriginalRelative ?? node.relative;
                if (Item.relative.StartsWith(original + EncodedStringTable.av(), StringComparison.OrdinalIgnoreCase))
                    return true;
                return Item.folder && original.StartsWith(Item.relative + EncodedStringTable.av(), StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class CreationTargetMatcher
        {
            public SyncNode Folder;

            internal bool IsWithinFolderTarget(SyncNode node)
            {
                if (node.retired)
                    return false;
                // Example: for folder "a" the prefix is "a" followed by av(). A node at "a" itself
                // never carries that prefix, so only contents are matched.
                string prefix = Folder.relative + EncodedStringTable.av();
                // A node with canonical staging is judged by its current path. If it lies
                // elsewhere, the creation-pending test below still gets a chance.
                if (node.relative.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && SyncEngine.HasCanonicalStaging(node))
                    return true;
                // A node with a pending creation is judged by its target path, falling back to its
                // current path.
                if (SyncEngine.HasCreationPending(node))
                    return (node.creationPendingTargetRelative ?? node.relative).StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
                return false;
            }
        }

        private sealed class FailedOperationFilter
        {
            public SyncNode Item;
            public FileEntry Context;
            public Func<PendingOperation, bool> Predicate;
            public Func<PendingOperation, bool> FailurePredicate;

            internal bool IsFailedRemoval(PendingOperation op)
            {
                // Needs a started operation on Item with action fS() or fu() whose error equals
                // ct(). Any other error gives false.
                if (op.nodeKey != Item.key || !op.started)
                    return false;
                if (op.action != EncodedStringTable.fS() && op.action != EncodedStringTable.fu())
                    return false;
                return op.error == EncodedStringTable.ct();
            }

            internal bool IsRenameFailure(PendingOperation op)
            {
                // Needs a started fS() operation on Item whose name differs from Context.LeafName
                // and whose error is one of Da(), iu() or GA(). Context must be set.
                return op.nodeKey == Item.key && op.started && op.action == EncodedStringTable.fS() && op.name != Context.LeafName
                    && (op.error == EncodedStringTable.Da() || op.error == EncodedStringTable.iu() || op.error == EncodedStringTable.GA());
            }
        }

        private sealed class ScanContext
        {
            public SyncEngine Engine;
            public HashSet<string> Excluded;

            /// <summary>
            /// Keeps live nodes whose key is not in Excluded. A null Excluded throws.
            /// </summary>
            internal bool IsNotExcluded(SyncNode node) => !node.retired && !Excluded.Contains(node.key);
        }

        private sealed class EntryContext
        {
            public FileEntry Context;
            public ScanContext Exclusion;

            internal bool IsTrashedRemoteMatch(SyncNode node)
            {
                // Matches a retired node whose remote is trashed, has role GN() and can be
                // written, and that shares both file id and folder-or-file kind with the entry.
                return node.retired && node.remote != null && node.remote.trashed && node.remote.role == EncodedStringTable.GN()
                    && node.remote.canWrite && node.fileId == Context.FileId && node.folder == Context.IsFolder;
            }
        }

        private sealed class EntryMatch
        {
            public SyncNode Item;
            public EntryContext Context;
            public Func<PendingOperation, bool> Predicate;
            public Func<PendingOperation, bool> SecondPredicate;

            internal bool IsRestorePendingParent(SyncNode node)
            {
                // Same ancestor test as ItemCursor.IsRestorePendingAncestor, with the child taken
                // from Item.
                return !node.retired && node.restorePending && node.folder && Item.relative.StartsWith(node.relative + EncodedStringTable.av(), StringComparison.OrdinalIgnoreCase);
            }

            internal bool MatchesOperation(PendingOperation op)
            {
                // The engine's HasPendingRename only runs for Item's operations that
                // IsRejectedCreation already accepts, because && stops at the first false.
                return op.nodeKey == Item.key && SyncEngine.IsRejectedCreation(op) && Context.Exclusion.Engine.HasPendingRename(Item, op);
            }

            internal bool IsFailedCreate(PendingOperation op)
            {
                // Needs a started operation with no id, error fZ() and status 0, and then the same
                // HasPendingRename check through Context.Exclusion.Engine.
                return op.nodeKey == Item.key && op.started && op.id == null && op.error == EncodedStringTable.fZ()
                    && op.rejectionStatus == 0 && Context.Exclusion.Engine.HasPendingRename(Item, op);
            }
        }

        private sealed class ChildPathMatcher
        {
            public SyncNode Item;
            public Func<SyncNode, bool> Predicate;

            internal bool IsAncestorPath(string path)
            {
                // True when the given path plus av() begins Item's path, so the path is one of
                // Item's ancestors.
                return Item.relative.StartsWith(path + EncodedStringTable.av(), StringComparison.OrdinalIgnoreCase);
            }

            internal bool IsStartedOperation(PendingOperation op) => op.nodeKey == Item.key && op.started;

            /// <summary>
            /// Item itself or anything below it, whether or not Item is a folder, and without a
            /// retired check.
            /// </summary>
            internal bool IsItemOrDescendant(SyncNode node)
            {
                return node.key == Item.key || node.relative.StartsWith(Item.relative + EncodedStringTable.av(), StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class OrphanNodeContext
        {
            public SyncNode Item;

            /// <summary>
            /// Started operations of Item only. IsItemOp accepts every operation of Item.
            /// </summary>
            internal bool IsStartedItemOp(PendingOperation op) => op.nodeKey == Item.key && op.started;

            internal bool IsItemOp(PendingOperation op) => op.nodeKey == Item.key;
        }

        private sealed class FileIdMatcher
        {
            public FileEntry Context;
            public RemoteItem Remote;
            public SyncNode Item;

            internal bool HasDifferentFileId(SyncNode node)
            {
                if (node.retired || node.folder)
                    return false;
                // Finds another live file mapped to the same remote id but holding different local
                // content, judged by the entry's file id.
                return node.remote?.id == Remote.id && node.fileId != Context.FileId;
            }

            /// <summary>
            /// Accepts placeholder entries that are not folders and have Item's file id.
            /// </summary>
            internal bool MatchesFileId(FileEntry entry) => entry.IsPlaceholder && !entry.IsFolder && entry.FileId == Item.fileId;
        }

        private sealed class OperationSignatureMatcher
        {
            public SyncNode Item;
            public string Action;
            public string Name;
            public string ParentKey;

            internal bool MatchesOperationSignature(PendingOperation op)
            {
                // All four fields must be equal. Since == treats two nulls as equal, a null Name
                // or ParentKey matches operations where those are also null.
                return op.nodeKey == Item.key && op.action == Action && op.name == Name && op.parentKey == ParentKey;
            }
        }

        private sealed class HashMatcher
        {
            public SyncNode Item;
            public string Hash;

            internal bool HasMatchingHash(PendingOperation op)
            {
                // Matches an Eq() operation on Item whose sha256 equals Hash, so an operation for
                // the same content can be recognised.
                return op.nodeKey == Item.key && op.action == EncodedStringTable.Eq() && op.sha256 == Hash;
            }
        }

        private sealed class PendingNodeMatcher
        {
            public SyncNode Item;
            public Func<PendingOperation, bool> Predicate;

            internal bool IsPendingCreate(PendingOperation op)
            {
                // Only operations on Item that have not started yet and use Eq() or fV() qualify.
                return op.nodeKey == Item.key && !op.started && (op.action == EncodedStringTable.Eq() || op.action == EncodedStringTable.fV());
            }
        }

        private sealed class OperationContext
        {
            public PendingOperation Operation;
            public SyncEngine Engine;

            /// <summary>
            /// Uses reference identity, so a different object with the same fields still counts as
            /// another operation.
            /// </summary>
            internal bool IsOtherOperation(PendingOperation op) => !ReferenceEquals(op, Operation);
        }

        private sealed class ItemContext
        {
            public SyncNode Item;
            public string Key;
            public OperationContext Context;

            internal bool IsKindMatch(PendingOperation op)
            {
                // Same action rule as PendingNodeMatcher, but started operations count too.
                return op.nodeKey == Item.key && (op.action == EncodedStringTable.Eq() || op.action == EncodedStringTable.fV());
            }
        }

        private sealed class KindProgressReporter
        {
            public string Key;
            public ItemContext Context;

            internal void ReportKindProgress(long transferred, long total)
            {
                // The path argument is Context.Key and the name argument is this object's own Key.
                // The two Key fields are different values. The transfer is labelled with Eq().
                Context.Context.Engine.statusReporter.ReportTransfer(Context.Key, Key, EncodedStringTable.Eq(), transferred, total);
            }
        }

        private sealed class FilesOnDemandResolver
        {
            public SyncEngine Engine;
            public RemoteItem Remote;
            public RemoteItem SecondRemote;
            public RemoteItem Expected;
            public string Etag;

            /// <summary>
            /// Requires files-on-demand mode, a known remote, a path that passes IsPlaceholder, and
            /// a path that fails IsHydrated. It then accepts the current placeholder if it matches the
            /// remote, the second remote, or the expected id with the supplied etag.
            /// </summary>
            internal bool IsFilesOnDemandMatch(string path)
            {
                if (!Engine.provider.FilesOnDemand || Remote == null || !Engine.provider.IsPlaceholder(path) || Engine.provider.IsHydrated(path))
                    return false;
                RemoteItem current = Engine.provider.GetMetadata(path);
                if (current == null)
                    return false;
                // The first route accepts a placeholder whose id and etag both equal Remote's.
                if (current.id == Remote.id && current.etag == Remote.etag)
                    return true;
                // The second route needs SecondRemote to carry Expected's id and an etag that
                // passes IsWellFormedId with 64. The placeholder must then match SecondRemote
                // exactly.
                if (SecondRemote != null && Expected != null && SecondRemote.id == Expected.id && Utilities.IsWellFormedId(SecondRemote.etag, 64)
                    && current.id == SecondRemote.id && current.etag == SecondRemote.etag)
                    return true;
                // The third route compares the placeholder's etag with the Etag field, not with
                // Expected.etag, and needs that field to pass IsWellFormedId with 64.
                return Expected != null && current.id == Expected.id && Utilities.IsWellFormedId(Etag, 64) && current.etag == Etag;
            }
        }

        private sealed class BodyFileMatcher
        {
            public SyncNode Item;

            /// <summary>
            /// Operations of Item that carry a body file.
            /// </summary>
            internal bool HasBodyFile(PendingOperation op) => op.nodeKey == Item.key && op.bodyFile != null;
        }

        private sealed class CopyRecoveryMatcher
        {
            public SyncNode Item;
            public Func<PendingOperation, bool> Predicate;

            internal bool IsPendingCopy(PendingOperation op)
            {
                // Only an Eq() operation on Item that has not started yet counts.
                return op.nodeKey == Item.key && op.action == EncodedStringTable.Eq() && !op.started;
            }

            /// <summary>
            /// Finds the node whose key equals Item's recoveryPendingCopyKey.
            /// HasRecoveryCopyOperation finds the operation by Item's
            /// recoveryPendingCopyOperationId.
            /// </summary>
            internal bool HasRecoveryCopyKey(SyncNode node) => node.key == Item.recoveryPendingCopyKey;

            internal bool HasRecoveryCopyOperation(PendingOperation op) => op.opId == Item.recoveryPendingCopyOperationId;
        }

        private sealed class PlaceholderResolver
        {
            public SyncEngine Engine;
            public RemoteItem Remote;

            internal bool IsRemoteFileMatch(string path)
            {
                // Placeholders are only checked in files-on-demand mode. Unlike
                // IsFilesOnDemandMatch, this does not call IsHydrated.
                if (!Engine.provider.FilesOnDemand || !Engine.provider.IsPlaceholder(path))
                    return false;
                RemoteItem current = Engine.provider.GetMetadata(path);
                // Null metadata gives false. Otherwise both id and etag must equal Remote's.
                return current != null && current.id == Remote.id && current.etag == Remote.etag;
            }
        }

        private sealed class PathSignatureMatcher
        {
            public SyncEngine Engine;
            public SyncNode Item;

            internal bool IsPathRecoverable(string path)
            {
                // Same engine identity check as NodeContext.IsLocalPathPresent, against Item.
                return Engine.IsSameRemoteIdentity(Item, Engine.provider.GetMetadata(path));
            }
        }

        private sealed class ParentFolderMatcher
        {
            public SyncEngine Engine;
            public SyncNode Item;
            public RemoteItem Remote;

            internal bool IsRecoverableLocalPath(string path)
            {
                return Engine.IsSameRemoteIdentity(Item, Engine.provider.GetMetadata(path));
            }

            /// <summary>
            /// Finds the live node whose remote id equals Remote's parent id.
            /// </summary>
            internal bool HasRemoteParentId(SyncNode node) => !node.retired && node.remote?.id == Remote.parentId;

            internal bool IsRestoreOperation(PendingOperation op)
            {
                // Same restore action test as ChildContext.IsRestoreOperation.
                return op.nodeKey == Item.key && op.action == EncodedStringTable.ft();
            }
        }

        private sealed class LocalPathContext
        {
            public string Path;
            public ParentFolderMatcher Context;

            internal void HydratePath()
            {
                // Reaches the provider through the ParentFolderMatcher's engine.
                Context.Engine.provider.Hydrate(Path);
            }
        }

        private sealed class CreationPendingMatcher
        {
            public SyncNode Item;

            internal bool MatchesCreationPending(RecoveryEntry entry)
            {
                // A null creationPendingRelative gives false rather than throwing, but a null
                // entry.relative throws.
                return entry.relative.Equals(Item.creationPendingRelative, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class PathKeyMatcher
        {
            public SyncEngine Engine;
            public SyncNode Item;
            public string RelativeFolder;
            public Func<SyncNode, bool> Predicate;

            internal bool IsLocalPathOfItem(string path)
            {
                // Same identity check as PathSignatureMatcher, against Item.
                return Engine.IsSameRemoteIdentity(Item, Engine.provider.GetMetadata(path));
            }

            internal bool IsOtherItemInFolder(SyncNode node)
            {
                // Live nodes under RelativeFolder other than Item itself.
                return !node.retired && node.key != Item.key && node.relative.StartsWith(RelativeFolder + EncodedStringTable.av(), StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class OrphanContext
        {
            public RecoveryEntry Entry;
            public SafeFileOps.FileLease Lease;
            public SyncEngine Engine;

            internal void HydratePath()
            {
                // Hydrates the path held by the lease, so Lease must be set.
                Engine.provider.Hydrate(Lease.Path);
            }
        }

        private sealed class RecoveryDirectoryDetacher
        {
            public string Name;
            public OrphanContext Context;

            internal bool TryDetach(string path, string fileId, bool matched)
            {
                // The identity predicate is built from the entry's remote and invoked last, so it
                // only runs for paths that already passed the flag, name and file id tests.
                if (!matched || !path.Equals(Name, StringComparison.OrdinalIgnoreCase) || fileId != Context.Lease.fileId
                    || !Context.Engine.CreateIdentityPredicate(Context.Entry.remote).Invoke(path))
                    return false;
                // Throws if the provider cannot send removal notices. The check comes
                // after all the matching tests, so a path that does not match never throws.
                IFileNotifier notifier = Context.Engine.provider as IFileNotifier;
                if (notifier == null)
                    throw new ServiceException(EncodedStringTable.Ga(), 0, 0);
                // Passes the path, the entry's remote and the file id to the notifier.
                notifier.DetachRecoveryDirectory(path, Context.Entry.remote, fileId);
                return true;
            }
        }

        private sealed class OnDemandContext
        {
            public bool IsFolder;
            public string FileId;
            public SyncEngine Engine;
            public RemoteItem Remote;

            internal bool MatchesSameFile(SyncNode node)
            {
                // A live node matches when it has the same kind, the same file id, and an identity
                // that the engine judges equal to Remote.
                return !node.retired && node.folder == IsFolder && node.fileId == FileId && Engine.IsSameRemoteIdentity(node, Remote);
            }
        }

        private sealed class RecoveryMarker
        {
            public SyncNode Item;
            public string OriginalRelative;
            public string Reason;
            public SyncEngine Engine;
            public Func<string, string, bool, bool> Handler;

            internal void SetRecoveryPath(string path)
            {
                // Throws before changing anything if recovery is already pending under a different
                // path. Repeating the same path overwrites the fields with the same values and
                // persists again.
                if (SyncEngine.HasRecoveryPending(Item) && Item.recoveryPendingRelative != path)
                    throw new ServiceException(EncodedStringTable.Ge(), 0, 0);
                Item.recoveryPendingRelative = path;
                Item.recoveryPendingOriginalRelative = OriginalRelative;
                Item.recoveryPendingFileId = Item.fileId;
                Item.recoveryPendingReason = Reason;
                Item.recoveryPendingKind = EncodedStringTable.GL();
                // State is persisted only after all five fields are set, so the saved node holds
                // the full recovery record.
                Engine.PersistState();
            }

            internal bool CanRecoverPath(string path)
            {
                // Both tests must pass. Metadata is fetched only for paths the provider reports as
                // placeholders.
                return Engine.provider.IsPlaceholder(path) && Engine.IsSameRemoteIdentity(Item, Engine.provider.GetMetadata(path));
            }

            internal bool TryRecoverPath(string path)
            {
                // Binds Handler to HandleRecovery on first use and reuses it later. A Handler the
                // caller set beforehand is kept.
                if (Handler == null)
                    Handler = HandleRecovery;
                // Walks the tree from path with the provider's IsPinned and IsPlaceholder as
                // callbacks, calling Handler for entries, and passes Item's file id.
                return SafeFileOps.WalkTree(Engine.syncState, path, Engine.provider.IsPinned, Engine.provider.IsPlaceholder, Handler, Item.fileId);
            }

            internal bool HandleRecovery(string path, string fileId, bool matched)
            {
                // Forwards to the engine's TryHandleOnDemand with both trailing flags set to
                // false.
                return Engine.TryHandleOnDemand(path, fileId, matched, false, false);
            }
        }

        private sealed class ActiveSubtreeMatcher
        {
            public SyncNode Item;

            internal bool IsActiveSubtreeItem(SyncNode node)
            {
                // A folder Item takes in its live subtree. A file Item matches only its own live
                // node.
                return !node.retired && (node.key == Item.key || Item.folder && node.relative.StartsWith(Item.relative + EncodedStringTable.av(), StringComparison.OrdinalIgnoreCase));
            }
        }

        private sealed class BodyNodeMatcher
        {
            public SyncNode Item;
            public Func<PendingOperation, bool> Predicate;

            /// <summary>
            /// Same test as BodyFileMatcher.HasBodyFile.
            /// </summary>
            internal bool HasBodyFileOperation(PendingOperation op) => op.nodeKey == Item.key && op.bodyFile != null;
        }

        private sealed class NodeMatcher
        {
            public SyncNode Item;
            public Func<PendingOperation, bool> Predicate;

            /// <summary>
            /// Any operation of Item, whatever its action or state.
            /// </summary>
            internal bool HasItemNodeKey(PendingOperation op) => op.nodeKey == Item.key;
        }

        private sealed class KeyNodeMatcher
        {
            public SyncNode Item;

            /// <summary>
            /// Plain node-key equality, with no action or state condition.
            /// </summary>
            internal bool HasItemKeyMatch(PendingOperation op) => op.nodeKey == Item.key;
        }
    }
}

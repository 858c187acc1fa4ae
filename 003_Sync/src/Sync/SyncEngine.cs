/*
 * Keeps a local folder tree and a remote account in step by holding a persisted SyncState of
 * nodes, pending operations and conflicts. The constructor validates a loaded state, upgrades it
 * to schema 2, saves it with a backup and rebuilds the in-memory indexes before registering
 * ProcessItemAsync as the hydration handler. Start attaches a FileSystemWatcher and a 30-second
 * timer and launches RunSyncLoopAsync, which is woken through SignalWake. ReconcileLocalTree
 * matches each local entry to a node, queues uploads and remote operations, and records conflicts,
 * then handles nodes no entry claimed. Every save rebuilds nodeIndex and creationRecords, and
 * PublishSnapshot pushes operation, issue and conflict lists to statusReporter.
 */
using System;
using System.Collections.Concurrent;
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
		/// Saves the state document, with or without a backup, and maps a remote id and etag to a
		/// stored entry path.
		/// </summary>
		private readonly SecureStore blobStore;

		/// <summary>
		/// When this client has credentials, their account id must equal the state's accountId, or
		/// the constructor throws.
		/// </summary>
		private readonly CloudClient remoteClient;

		private readonly ISyncProvider provider;

		/// <summary>
		/// Starts with one free slot and allows at most one, so only one holder can be inside at a
		/// time.
		/// </summary>
		private readonly SemaphoreSlim runLock = new SemaphoreSlim(1, 1);

		/// <summary>
		/// Starts empty and holds at most one release, so many SignalWake calls made before the
		/// loop waits collapse into a single pending wake.
		/// </summary>
		private readonly SemaphoreSlim wakeSignal = new SemaphoreSlim(0, 1);

		private readonly CancellationTokenSource stopSource = new CancellationTokenSource();

		/// <summary>
		/// Holds one semaphore per string key, compared with the default case-sensitive comparer.
		/// </summary>
		private readonly ConcurrentDictionary<string, SemaphoreSlim> pathLocks = new ConcurrentDictionary<string, SemaphoreSlim>();

		/// <summary>
		/// RebuildIndexes swaps in a new dictionary instead of editing this one, so a reader
		/// holding the old reference keeps a consistent view.
		/// </summary>
		private ConcurrentDictionary<string, RemoteItem> nodeIndex = new ConcurrentDictionary<string, RemoteItem>(StringComparer.Ordinal);

		/// <summary>
		/// Keys are compared case-insensitively, and each creation orphan appears under both of its
		/// paths; rebuilt by RebuildIndexes.
		/// </summary>
		private ConcurrentDictionary<string, CachedEntry> creationRecords = new ConcurrentDictionary<string, CachedEntry>(StringComparer.OrdinalIgnoreCase);

		private FileSystemWatcher rootWatcher;

		private Timer pollTimer;

		private Task runTask;

		/// <summary>
		/// Volatile because it is read by IsPaused and RequestSync without a lock; it is copied
		/// into syncState.paused only when the state is saved.
		/// </summary>
		private volatile bool paused;

		/// <summary>
		/// Set by RecordConflict whenever any conflict is recorded.
		/// </summary>
		private bool conflictRaised;

		/// <summary>
		/// Written with Interlocked.Exchange so a request raised from another thread is seen.
		/// </summary>
		private int wakeRequested;

		private DateTime lastFullRunTime;

		/// <summary>
		/// Limited to 40 entries by RecordConflict; PublishSnapshot filters it against operation
		/// entries before publishing.
		/// </summary>
		private readonly List<CacheEntry> issues = new List<CacheEntry>();

		internal readonly ChangeJournal statusReporter = new ChangeJournal();

		internal readonly SyncState syncState;

		private string status = EncodedStringTable.cJ();

		/// <summary>
		/// The setter is private; SetStatus changes this value and forwards it to statusReporter.
		/// </summary>
		internal string Status
		{
			get
			{
				return status;
			}
			private set
			{
				status = value;
			}
		}

		internal bool IsPaused => paused;

		/// <summary>
		/// Validation happens before anything is written: a bad schema (only 1 or 2 are accepted),
		/// missing collections, malformed or duplicate orphans, duplicate live remote ids, or a
		/// different account all throw. PersistState runs before the hydration handler is
		/// registered, so nodeIndex has already been rebuilt when the first request arrives.
		/// </summary>
		internal SyncEngine(SecureStore store, CloudClient client, SyncState existing, ISyncProvider provider)
		{
			blobStore = store;
			remoteClient = client;
			this.provider = provider;
			syncState = existing;
			if ((existing.schema != 1 && existing.schema != 2) || existing.accountId == null || existing.root == null || existing.nodes == null || existing.operations == null || existing.creationOrphans == null)
			{
				throw new ServiceException(EncodedStringTable.Fq(), 0, 0);
			}
			// Each creation orphan must be well formed, and no two orphans may share a key.
			if (existing.creationOrphans.Any(DelegateCache.Instance.IsInvalidOrphan) || existing.creationOrphans.GroupBy(DelegateCache.Instance.GetOrphanKey, StringComparer.Ordinal).Any(DelegateCache.Instance.HasDuplicateOrphans))
			{
				throw new ServiceException(EncodedStringTable.bu(), 0, 0);
			}
			// No two live nodes may hold the same remote item, because RebuildIndexes keys the
			// node index on remote ids; retired nodes may repeat one and are ignored here.
			if (existing.nodes.Where(DelegateCache.Instance.IsLiveRemoteNode).GroupBy(DelegateCache.Instance.GetNodeRemoteId, StringComparer.Ordinal).Any(DelegateCache.Instance.HasDuplicateNodes))
			{
				throw new ServiceException(EncodedStringTable.bu(), 0, 0);
			}
			// A client without credentials passes this check; only a known, different account id
			// is rejected.
			if (remoteClient.Credentials != null && remoteClient.Credentials.accountId != existing.accountId)
			{
				throw new ServiceException(EncodedStringTable.Bt(), 0, 0);
			}
			SafeFileOps.PrepareRoot(existing, false, provider.IsPinned);
			// An unregistered state is always treated as paused, whatever its paused flag says.
			paused = existing.paused || existing.unregistered;
			// A schema 1 state is upgraded in place, and PersistState writes the upgraded document
			// together with a backup.
			syncState.schema = 2;
			PersistState();
			// An unregistered state gets no hydration handler, so no request reaches
			// ProcessItemAsync for it.
			if (!existing.unregistered)
			{
				provider.SetHydrationHandler(existing.root, ProcessItemAsync);
			}
			PublishSnapshot();
		}

		/// <summary>
		/// Normalizes root with Path.GetFullPath, prepares the root with the creating flag set to
		/// true, and saves the new state without a backup. The returned state is what the
		/// constructor later validates.
		/// </summary>
		internal static SyncState CreateState(SecureStore store, string accountId, string root, bool localMode)
		{
			SyncState state = new SyncState
			{
				accountId = accountId,
				root = Path.GetFullPath(root),
				mode = (localMode ? EncodedStringTable.bC() : EncodedStringTable.Bf())
			};
			SafeFileOps.PrepareRoot(state, true, null);
			store.SaveDocument(state);
			return state;
		}

		private void SetStatus(string value)
		{
			Status = value;
			statusReporter.SetStatus(value);
		}

		/// <summary>
		/// BuildRecord turns each pending operation into an entry and uses Items to look up its
		/// node, which is why the key map is filled only when there is at least one operation.
		/// Issues whose duplicate key matches an operation entry that has a message are left out.
		/// Only the last 40 conflicts are shown, newest first: with 100 conflicts, Skip(60) keeps
		/// entries 60 to 99 and Reverse lists 99 first.
		/// </summary>
		private void PublishSnapshot()
		{
			OperationRecordBuilder builder = new OperationRecordBuilder();
			builder.Items = new Dictionary<string, SyncNode>(StringComparer.Ordinal);
			if (syncState.operations.Count > 0)
			{
				foreach (SyncNode node in syncState.nodes)
				{
					if (!string.IsNullOrEmpty(node.key))
					{
						builder.Items[node.key] = node;
					}
				}
			}
			CacheEntry[] operationEntries = syncState.operations.Select(builder.BuildRecord).ToArray();
			builder.Keys = new HashSet<string>(operationEntries.Where(DelegateCache.Instance.HasMessage).Select(DelegateCache.Instance.GetDuplicateKey));
			CacheEntry[] issueEntries = issues.Where(builder.IsNotDuplicate).ToArray();
			CacheEntry[] conflictEntries = syncState.conflicts.Skip(Math.Max(0, syncState.conflicts.Count - 40)).Reverse().Select(DelegateCache.Instance.CreateConflictEntry)
				.ToArray();
			statusReporter.SetEntryLists(operationEntries, issueEntries, conflictEntries);
		}

		/// <summary>
		/// Same as PersistState except that no backup is written; both copy the volatile paused
		/// flag into the document first and rebuild the indexes afterwards.
		/// </summary>
		private void SaveState()
		{
			syncState.paused = paused;
			blobStore.SaveDocument(syncState);
			RebuildIndexes();
		}

		/// <summary>
		/// Both indexes are built completely before being assigned, so an exception leaves the
		/// previous ones in place. ToDictionary throws if two live files share a remote id, which
		/// the constructor's duplicate check guards against.
		/// </summary>
		private void RebuildIndexes()
		{
			// nodeIndex maps the remote id of every live, untrashed file to the remote version its
			// local copy holds, which is what a hydration request is checked against.
			nodeIndex = new ConcurrentDictionary<string, RemoteItem>(syncState.nodes.Where(DelegateCache.Instance.IsLiveRemoteFile).ToDictionary(DelegateCache.Instance.GetNodeRemoteId, DelegateCache.Instance.GetEffectiveRemote, StringComparer.Ordinal), StringComparer.Ordinal);
			ConcurrentDictionary<string, CachedEntry> records = new ConcurrentDictionary<string, CachedEntry>(StringComparer.OrdinalIgnoreCase);
			foreach (RecoveryEntry orphan in syncState.creationOrphans)
			{
				CachedEntry record = new CachedEntry
				{
					Remote = Utilities.CloneItem(orphan.remote),
					FileIdentity = orphan.recoveryFileId
				};
				// Empty paths are dropped and case-insensitive duplicates merged, so an orphan
				// whose relative is "A\b.txt" and whose recoveryRelative is "a\B.TXT" takes one
				// key rather than clashing with itself.
				string[] paths = new string[2] { orphan.relative, orphan.recoveryRelative }.Where((string path) => !string.IsNullOrEmpty(path)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
				foreach (string key in paths)
				{
					// TryAdd fails when another orphan already holds the same path, ignoring case,
					// and that stops the rebuild with an exception.
					if (!records.TryAdd(key, record))
					{
						throw new ServiceException(EncodedStringTable.FR(), 0, 0);
					}
				}
			}
			creationRecords = records;
		}

		private void PersistState()
		{
			syncState.paused = paused;
			blobStore.SaveDocumentAndBackup(syncState);
			RebuildIndexes();
		}

		/// <summary>
		/// Runs only once: after runTask is set, later calls do nothing. The watcher is enabled
		/// before the loop starts so changes made meanwhile are still raised; the timer fires at
		/// once and then every 30000 ms.
		/// </summary>
		internal void Start()
		{
			if (runTask == null)
			{
				rootWatcher = new FileSystemWatcher(syncState.root)
				{
					IncludeSubdirectories = true,
					NotifyFilter = (NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Attributes),
					InternalBufferSize = 32768
				};
				rootWatcher.Created += OnWatcherCreated;
				rootWatcher.Changed += OnWatcherChanged;
				rootWatcher.Deleted += OnWatcherDeleted;
				rootWatcher.Renamed += OnWatcherRenamed;
				rootWatcher.Error += OnWatcherError;
				rootWatcher.EnableRaisingEvents = true;
				pollTimer = new Timer(OnTimerElapsed, null, 0, 30000);
				runTask = Task.Run(RunSyncLoopAsync);
			}
		}

		/// <summary>
		/// A second release before the loop consumes the first throws SemaphoreFullException,
		/// meaning a wake is already pending; after disposal the call throws
		/// ObjectDisposedException. Both are ignored.
		/// </summary>
		internal void SignalWake()
		{
			try
			{
				wakeSignal.Release();
			}
			catch (SemaphoreFullException)
			{
			}
			catch (ObjectDisposedException)
			{
			}
		}

		/// <summary>
		/// Does nothing while paused; otherwise sets the request flag before releasing the wake
		/// signal so the woken loop can see it.
		/// </summary>
		internal void RequestSync()
		{
			if (!paused)
			{
				Interlocked.Exchange(ref wakeRequested, 1);
				SignalWake();
			}
		}

		/// <summary>
		/// For an unregistered state only the status text changes and paused stays as it is. The
		/// new flag is not saved here; it reaches the document on the next SaveState or
		/// PersistState.
		/// </summary>
		internal void SetPaused(bool desired)
		{
			if (syncState.unregistered)
			{
				SetStatus(EncodedStringTable.DB());
				return;
			}
			paused = desired;
			SetStatus(desired ? EncodedStringTable.cN() : EncodedStringTable.cj());
			SignalWake();
		}

		/// <summary>
		/// Builds the suffix array on every call and returns true when EndsWithSuffix accepts the
		/// name for any entry in it.
		/// </summary>
		private static bool HasAllowedSuffix(string name)
		{
			AllowedSuffixFilter filter = new AllowedSuffixFilter();
			filter.Name = name;
			return new string[]
			{
				EncodedStringTable.by(), EncodedStringTable.Fr(), EncodedStringTable.FS(), EncodedStringTable.Fs(), EncodedStringTable.FT(), EncodedStringTable.Ft(), EncodedStringTable.Fa(), EncodedStringTable.FU(), EncodedStringTable.Fu(), EncodedStringTable.FV(),
				EncodedStringTable.Fv(), EncodedStringTable.FW(), EncodedStringTable.Fw(), EncodedStringTable.FX(), EncodedStringTable.Fx(), EncodedStringTable.FY(), EncodedStringTable.Fy(), EncodedStringTable.FZ(), EncodedStringTable.Fz(), EncodedStringTable.fA(),
				EncodedStringTable.fa(), EncodedStringTable.fB(), EncodedStringTable.fb(), EncodedStringTable.fC(), EncodedStringTable.fc(), EncodedStringTable.fD(), EncodedStringTable.fd(), EncodedStringTable.fE(), EncodedStringTable.fe(), EncodedStringTable.fF(),
				EncodedStringTable.ff(), EncodedStringTable.fG(), EncodedStringTable.fg(), EncodedStringTable.fH(), EncodedStringTable.fh(), EncodedStringTable.fI(), EncodedStringTable.fi(), EncodedStringTable.fJ(), EncodedStringTable.fj(), EncodedStringTable.fK(),
				EncodedStringTable.fk(), EncodedStringTable.fL(), EncodedStringTable.fl(), EncodedStringTable.fM(), EncodedStringTable.fm(), EncodedStringTable.fN(), EncodedStringTable.fn(), EncodedStringTable.fO(), EncodedStringTable.fo(), EncodedStringTable.fP(),
				EncodedStringTable.eO(), EncodedStringTable.fp(), EncodedStringTable.fQ(), EncodedStringTable.fq()
			}.Any(filter.EndsWithSuffix);
		}

		/// <summary>
		/// The conflict text is the reason, a separator and the path; it is added to
		/// syncState.conflicts only when that exact text is absent. An issue entry is added only
		/// while fewer than 40 exist and none matches through MatchesKeys, but conflictRaised is
		/// set either way.
		/// </summary>
		private void RecordConflict(string reason, string relative)
		{
			ConflictKey conflictKey = new ConflictKey();
			conflictKey.Reason = reason;
			conflictKey.Relative = relative;
			conflictRaised = true;
			string text = conflictKey.Reason + EncodedStringTable.fR() + conflictKey.Relative;
			if (!syncState.conflicts.Contains(text))
			{
				syncState.conflicts.Add(text);
			}
			if (issues.Count < 40 && !issues.Any(conflictKey.MatchesKeys))
			{
				issues.Add(new CacheEntry(EncodedStringTable.fr() + text, conflictKey.Relative, EncodedStringTable.T(), EncodedStringTable.cO(), conflictKey.Reason, 0L, DateTime.MinValue, 0L, 0L, DateTime.MinValue));
			}
		}

		private SyncNode FindNodeByPath(string relativeOrRoot)
		{
			FolderPathMatcher matcher = new FolderPathMatcher();
			matcher.RelativeFolder = relativeOrRoot;
			// A folder equal to the EncodedStringTable.T() value returns null without searching;
			// callers likewise need no parent node when ParentRelative equals that value.
			if (!(matcher.RelativeFolder == EncodedStringTable.T()))
			{
				return syncState.nodes.FirstOrDefault(matcher.IsFolderAtPath);
			}
			return null;
		}

		private SyncNode FindNodeByKey(string key)
		{
			KeyFilter filter = new KeyFilter();
			filter.Key = key;
			// Returns the first node accepted by HasKey, or null when none is.
			return syncState.nodes.FirstOrDefault(filter.HasKey);
		}

		/// <summary>
		/// True when any of the four canonical staging fields is set.
		/// </summary>
		private static bool HasCanonicalStaging(SyncNode candidate)
		{
			if (candidate.canonicalStagedRelative == null && candidate.canonicalStagedFileId == null && candidate.canonicalStagedSha256 == null)
			{
				return candidate.canonicalStagedOperationId != null;
			}
			return true;
		}

		/// <summary>
		/// True when any of the four creation pending fields is set.
		/// </summary>
		private static bool HasCreationPending(SyncNode candidate)
		{
			if (candidate.creationPendingRelative == null && candidate.creationPendingFileId == null && candidate.creationPendingTargetRelative == null)
			{
				return candidate.creationPendingRemote != null;
			}
			return true;
		}

		/// <summary>
		/// True when any of the nine recovery pending fields is set; ClearRecoveryPending resets
		/// the same nine, so a field added to one must be added to the other.
		/// </summary>
		private static bool HasRecoveryPending(SyncNode candidate)
		{
			if (candidate.recoveryPendingRelative == null && candidate.recoveryPendingOriginalRelative == null && candidate.recoveryPendingFileId == null && candidate.recoveryPendingReason == null && candidate.recoveryPendingKind == null && candidate.recoveryPendingBodyFile == null && candidate.recoveryPendingBodySha256 == null && candidate.recoveryPendingCopyKey == null)
			{
				return candidate.recoveryPendingCopyOperationId != null;
			}
			return true;
		}

		private static void ClearRecoveryPending(SyncNode target)
		{
			target.recoveryPendingRelative = null;
			target.recoveryPendingOriginalRelative = null;
			target.recoveryPendingFileId = null;
			target.recoveryPendingReason = null;
			target.recoveryPendingKind = null;
			target.recoveryPendingBodyFile = null;
			target.recoveryPendingBodySha256 = null;
			target.recoveryPendingCopyKey = null;
			target.recoveryPendingCopyOperationId = null;
		}

		private bool HasRelatedRecoveryPending(SyncNode target)
		{
			NodeReferenceFilter filter = new NodeReferenceFilter();
			filter.Item = target;
			return syncState.nodes.Any(filter.IsRecoveryRelated);
		}

		/// <summary>
		/// A node counts as busy when a related node has recovery pending, or the node itself has
		/// staging or a pending creation, or, for a folder, any node satisfies
		/// IsWithinFolderTarget. ReconcileLocalTree leaves busy nodes untouched in both of its
		/// passes.
		/// </summary>
		private bool HasActiveWork(SyncNode target)
		{
			CreationTargetMatcher matcher = new CreationTargetMatcher();
			matcher.Folder = target;
			if (!HasRelatedRecoveryPending(matcher.Folder) && !HasCanonicalStaging(matcher.Folder) && !HasCreationPending(matcher.Folder))
			{
				if (matcher.Folder.folder)
				{
					return syncState.nodes.Any(matcher.IsWithinFolderTarget);
				}
				return false;
			}
			return true;
		}

		/// <summary>
		/// The predicates are cached on the filter and the matches copied with ToArray, so
		/// operations can be removed from syncState.operations while looping.
		/// </summary>
		private void ResolveOperations(SyncNode node, FileEntry metadata)
		{
			FailedOperationFilter filter = new FailedOperationFilter();
			filter.Item = node;
			filter.Context = metadata;
			Func<PendingOperation, bool> predicate;
			if ((predicate = filter.Predicate) == null)
			{
				predicate = (filter.Predicate = filter.IsFailedRemoval);
			}
			PendingOperation[] matching = syncState.operations.Where(predicate).ToArray();
			foreach (PendingOperation operation in matching)
			{
				// An operation of action fS matches when the local leaf name already equals the
				// sanitized remote name; any other action matches when the local parent's remote
				// id equals the remote parentId.
				if ((operation.action == EncodedStringTable.fS()) ? (metadata.LeafName == SafeFileOps.SanitizeFileName(node.remote.name, node.remote.id)) : (FindNodeByPath(metadata.ParentRelative)?.remote?.id == node.remote.parentId))
				{
					// A matched operation rejected with status 403 is journaled and dropped; any
					// other matched one gets nextAttempt set to DateTime.MinValue, the earliest
					// possible time, so it is due at once.
					if (operation.rejectionStatus == 403)
					{
						WriteOperationJournal(operation, EncodedStringTable.fs());
						syncState.operations.Remove(operation);
					}
					else
					{
						operation.nextAttempt = DateTime.MinValue;
					}
				}
			}
			Func<PendingOperation, bool> predicate2;
			if ((predicate2 = filter.FailurePredicate) == null)
			{
				predicate2 = (filter.FailurePredicate = filter.IsRenameFailure);
			}
			// Operations accepted by IsRenameFailure are journaled and removed unconditionally.
			matching = syncState.operations.Where(predicate2).ToArray();
			foreach (PendingOperation operation in matching)
			{
				WriteOperationJournal(operation, EncodedStringTable.fT());
				syncState.operations.Remove(operation);
			}
		}

		private void ReconcileLocalTree()
		{
			ScanContext scan = new ScanContext();
			scan.Engine = this;
			List<FileEntry> entries = SafeFileOps.EnumerateEntries(syncState.root, provider.IsPlaceholder);
			scan.Excluded = new HashSet<string>(StringComparer.Ordinal);
			// Only the first live node for each relative path is indexed, ignoring case; later
			// nodes with the same path are never found this way.
			Dictionary<string, SyncNode> nodesByRelative = syncState.nodes.Where((SyncNode i) => !i.retired).GroupBy((SyncNode i) => i.relative, StringComparer.OrdinalIgnoreCase).ToDictionary((IGrouping<string, SyncNode> i) => i.Key, (IGrouping<string, SyncNode> i) => i.First(), StringComparer.OrdinalIgnoreCase);
			Dictionary<string, SyncNode> nodesByFileId = syncState.nodes.Where((SyncNode i) => !i.retired && i.fileId != null).GroupBy((SyncNode i) => i.fileId, StringComparer.Ordinal).ToDictionary((IGrouping<string, SyncNode> i) => i.Key, (IGrouping<string, SyncNode> i) => i.First(), StringComparer.Ordinal);
			// Entries are handled by the number of backslashes, so "a" comes before "a\b" and a
			// folder node created earlier in this loop is found by FindNodeByPath for its
			// children.
			foreach (FileEntry metadata in entries.OrderBy((FileEntry i) => i.Relative.Count((char c) => c == '\\')))
			{
				EntryContext entry = new EntryContext();
				entry.Exclusion = scan;
				entry.Context = metadata;
				EntryMatch entryMatch = new EntryMatch();
				entryMatch.Context = entry;
				// The path is tried first, then the file id; a file-id hit is refused when that
				// node was already claimed by another entry in this pass. A file renamed locally
				// misses by path and is found by its id.
				bool match = nodesByRelative.TryGetValue(metadata.Relative, out entryMatch.Item) || (nodesByFileId.TryGetValue(metadata.FileId, out entryMatch.Item) && !scan.Excluded.Contains(entryMatch.Item.key));
				// Busy nodes are marked excluded so the missing-node pass below also leaves them
				// alone.
				if (match && HasActiveWork(entryMatch.Item))
				{
					scan.Excluded.Add(entryMatch.Item.key);
					continue;
				}
				// Under files-on-demand, a node with a remote item whose folder flag differs from
				// the entry stops the whole pass with an exception.
				if (match && provider.FilesOnDemand && entryMatch.Item.remote != null && entryMatch.Item.folder != metadata.IsFolder)
				{
					throw new ServiceException(EncodedStringTable.bg(), 0, 0);
				}
				if (!match)
				{
					entryMatch.Item = syncState.nodes.FirstOrDefault(entry.IsTrashedRemoteMatch);
					if (entryMatch.Item != null)
					{
						RemoteItem placeholderItem = (metadata.IsPlaceholder ? provider.GetMetadata(SafeFileOps.CombineUnderRoot(syncState.root, metadata.Relative)) : null);
						// For a placeholder entry, a trashed node is reused only when the provider
						// metadata names the same remote id, has an etag of valid length 64, and
						// matches any etag already recorded.
						if (metadata.IsPlaceholder && (placeholderItem == null || placeholderItem.id != entryMatch.Item.remote.id || !Utilities.IsWellFormedId(placeholderItem.etag, 64) || (entryMatch.Item.retiredIdentityEtag != null && placeholderItem.etag != entryMatch.Item.retiredIdentityEtag)))
						{
							entryMatch.Item = null;
						}
						if (entryMatch.Item != null)
						{
							// The placeholder etag is recorded only the first time, so later
							// matches are compared against it.
							if (entryMatch.Item.retiredIdentityEtag == null && placeholderItem != null)
							{
								entryMatch.Item.retiredIdentityEtag = placeholderItem.etag;
							}
							entryMatch.Item.retired = false;
							entryMatch.Item.restorePending = true;
							entryMatch.Item.relative = metadata.Relative;
							entryMatch.Item.parentKey = FindNodeByPath(metadata.ParentRelative)?.key;
							// A restore operation is queued for the revived node only when no node
							// satisfies IsRestorePendingParent.
							if (!syncState.nodes.Any(entryMatch.IsRestorePendingParent))
							{
								QueueOperation(entryMatch.Item, EncodedStringTable.ft(), null, null);
							}
							match = true;
						}
					}
				}
				// This branch handles a full, non-placeholder file under files-on-demand whose
				// node has a remote item; its file id must match or the pass throws.
				if (match && provider.FilesOnDemand && !metadata.IsFolder && entryMatch.Item.remote != null && !provider.IsPlaceholder(SafeFileOps.CombineUnderRoot(syncState.root, metadata.Relative)))
				{
					if (entryMatch.Item.fileId != metadata.FileId)
					{
						throw new ServiceException(EncodedStringTable.bg(), 0, 0);
					}
					// The old path and parent key are kept so a name or parent change can be
					// detected after the node is updated.
					string relative = entryMatch.Item.relative;
					string parentKey = entryMatch.Item.parentKey;
					SyncNode parentNode = FindNodeByPath(metadata.ParentRelative);
					if (!(metadata.ParentRelative == EncodedStringTable.T()) && parentNode == null)
					{
						RecordConflict(EncodedStringTable.fU(), metadata.Relative);
						scan.Excluded.Add(entryMatch.Item.key);
						continue;
					}
					SafeFileOps.LockedSession session;
					try
					{
						entryMatch.Item.relative = metadata.Relative;
						session = SafeFileOps.OpenFile(syncState, entryMatch.Item, provider.IsPinned, provider.IsPlaceholder, false);
					}
					catch
					{
						entryMatch.Item.relative = relative;
						throw;
					}
					using (session)
					{
						entryMatch.Item.parentKey = parentNode?.key;
						if (HasOwnTrashLocation(entryMatch.Item))
						{
							entryMatch.Item.restorePending = true;
							if (!syncState.nodes.Any(entryMatch.IsRestorePendingParent))
							{
								QueueOperation(entryMatch.Item, EncodedStringTable.ft(), null, null);
							}
							RecordConflict(EncodedStringTable.cY(), entryMatch.Item.relative);
						}
						if (!entryMatch.Item.restorePending && !HasOwnTrashLocation(entryMatch.Item))
						{
							ResolveOperations(entryMatch.Item, metadata);
						}
						// A changed leaf name queues an operation carrying the new name, and a
						// changed parent key queues one carrying the new parent; both may be
						// queued.
						if (relative != metadata.Relative)
						{
							if (Path.GetFileName(relative) != metadata.LeafName)
							{
								QueueOperation(entryMatch.Item, EncodedStringTable.fS(), metadata.LeafName, entryMatch.Item.parentKey);
							}
							if (parentKey != entryMatch.Item.parentKey)
							{
								QueueOperation(entryMatch.Item, EncodedStringTable.fu(), null, entryMatch.Item.parentKey);
							}
						}
						string hash = ComputeStreamHash(session);
						// An upload is queued when no local hash is known yet or when the file's
						// current hash differs from it.
						if (entryMatch.Item.localHash == null || hash != entryMatch.Item.localHash)
						{
							QueueUpload(entryMatch.Item, session, hash);
						}
						// Called while the session is still open, after the hash and any upload
						// have used it.
						session.Revalidate();
					}
					scan.Excluded.Add(entryMatch.Item.key);
				}
				else if (match && entryMatch.Item.restorePending)
				{
					scan.Excluded.Add(entryMatch.Item.key);
				}
				else if (match && HasOwnTrashLocation(entryMatch.Item))
				{
					if (entryMatch.Item.fileId == metadata.FileId && entryMatch.Item.folder == metadata.IsFolder)
					{
						RemoteItem placeholderItem = (metadata.IsPlaceholder ? provider.GetMetadata(SafeFileOps.CombineUnderRoot(syncState.root, metadata.Relative)) : null);
						if (!metadata.IsPlaceholder || (placeholderItem != null && placeholderItem.id == entryMatch.Item.remote.id && placeholderItem.etag == (entryMatch.Item.materializedRemote ?? entryMatch.Item.remote).etag))
						{
							entryMatch.Item.restorePending = true;
							if (!syncState.nodes.Any(entryMatch.IsRestorePendingParent))
							{
								QueueOperation(entryMatch.Item, EncodedStringTable.ft(), null, null);
							}
						}
					}
					scan.Excluded.Add(entryMatch.Item.key);
					RecordConflict(EncodedStringTable.cY(), entryMatch.Item.relative);
				}
				else
				{
					if (match && entryMatch.Item.remote != null)
					{
						ResolveOperations(entryMatch.Item, metadata);
					}
					if (!match)
					{
						// A new file is only taken up when its name passes HasAllowedSuffix; any
						// other new file is recorded as a conflict and skipped.
						if (!metadata.IsFolder && !HasAllowedSuffix(metadata.LeafName))
						{
							RecordConflict(EncodedStringTable.Da(), metadata.Relative);
							continue;
						}
						SyncNode parent = FindNodeByPath(metadata.ParentRelative);
						if (!(metadata.ParentRelative == EncodedStringTable.T()) && parent == null)
						{
							RecordConflict(EncodedStringTable.fU(), metadata.Relative);
							continue;
						}
						// A placeholder entry that TryApplyChange does not accept is skipped without
						// creating a node.
						if (metadata.IsPlaceholder && !TryApplyChange(metadata, entries))
						{
							continue;
						}
						// A new node gets a fresh GUID key; a file starts hydrated and a folder
						// does not. Folders queue an operation with the leaf name and parent key,
						// files a new-file upload.
						syncState.nodes.Add(entryMatch.Item = new SyncNode
						{
							key = Utilities.NewGuidString(),
							relative = metadata.Relative,
							parentKey = parent?.key,
							folder = metadata.IsFolder,
							fileId = metadata.FileId,
							hydrated = !metadata.IsFolder
						});
						if (metadata.IsFolder)
						{
							QueueOperation(entryMatch.Item, EncodedStringTable.fV(), metadata.LeafName, entryMatch.Item.parentKey);
						}
						else
						{
							QueueNewFileUpload(entryMatch.Item);
						}
					}
					else
					{
						string previousRelative = entryMatch.Item.relative;
						string previousParentKey = entryMatch.Item.parentKey;
						SyncNode newParent = FindNodeByPath(metadata.ParentRelative);
						entryMatch.Item.relative = metadata.Relative;
						entryMatch.Item.fileId = metadata.FileId;
						entryMatch.Item.parentKey = newParent?.key;
						// Operations tied to this node are rebased onto its updated path and
						// parent, and failed creations matching it are made due at once.
						PendingOperation[] related = syncState.operations.Where(entryMatch.MatchesOperation).ToArray();
						foreach (PendingOperation operation in related)
						{
							RebaseOperation(entryMatch.Item, operation);
						}
						PendingOperation[] failed = syncState.operations.Where(entryMatch.IsFailedCreate).ToArray();
						for (int j = 0; j < failed.Length; j++)
						{
							failed[j].nextAttempt = DateTime.MinValue;
						}
						// Name and parent changes are queued only for nodes that already have a
						// remote item; a node without one has nothing remote to rename or move.
						if (previousRelative != metadata.Relative && entryMatch.Item.remote != null)
						{
							if (Path.GetFileName(previousRelative) != metadata.LeafName)
							{
								QueueOperation(entryMatch.Item, EncodedStringTable.fS(), metadata.LeafName, entryMatch.Item.parentKey);
							}
							if (previousParentKey != entryMatch.Item.parentKey)
							{
								QueueOperation(entryMatch.Item, EncodedStringTable.fu(), null, entryMatch.Item.parentKey);
							}
						}
						if (!metadata.IsFolder && !metadata.IsDehydrated)
						{
							entryMatch.Item.hydrated = true;
							// When no local hash is known, the hash of the stored copy for the
							// current remote id and etag is used, so a file identical to that copy
							// is not uploaded again.
							if (entryMatch.Item.localHash == null && entryMatch.Item.remote != null)
							{
								string storedPath = blobStore.ResolveEntryPath(entryMatch.Item.remote.id, entryMatch.Item.remote.etag);
								if (File.Exists(storedPath))
								{
									entryMatch.Item.localHash = Utilities.ComputeFileSha256Hex(storedPath);
								}
							}
							try
							{
								using (SafeFileOps.LockedSession fileSession = OpenFileHandle(entryMatch.Item, false, null))
								{
									string currentHash = ComputeStreamHash(fileSession);
									if (entryMatch.Item.localHash == null || currentHash != entryMatch.Item.localHash)
									{
										QueueUpload(entryMatch.Item, fileSession, currentHash);
									}
								}
							}
							catch (IOException)
							{
								RecordConflict(EncodedStringTable.co(), entryMatch.Item.relative);
							}
						}
						// A folder with a remote item that is not yet a placeholder is converted
						// to one under files-on-demand.
						if (metadata.IsFolder && provider.FilesOnDemand && entryMatch.Item.remote != null && !provider.IsPlaceholder(SafeFileOps.CombineUnderRoot(syncState.root, entryMatch.Item.relative)))
						{
							ConvertToPlaceholder(entryMatch.Item, entryMatch.Item.remote);
						}
					}
					scan.Excluded.Add(entryMatch.Item.key);
				}
			}
			// Sorting by path length puts a folder before anything inside it, so once a folder is
			// handled its descendants are skipped through removedFolders.
			SyncNode[] missingNodes = syncState.nodes.Where(scan.IsNotExcluded).OrderBy((SyncNode i) => i.relative.Length).ToArray();
			List<string> removedFolders = new List<string>();
			foreach (SyncNode missing in missingNodes)
			{
				ChildPathMatcher matcher = new ChildPathMatcher();
				matcher.Item = missing;
				if (HasActiveWork(matcher.Item))
				{
					continue;
				}
				if (HasOwnTrashLocation(matcher.Item))
				{
					RecordConflict(EncodedStringTable.cY(), matcher.Item.relative);
					continue;
				}
				if (removedFolders.Any(matcher.IsAncestorPath))
				{
					continue;
				}
				if (matcher.Item.folder)
				{
					removedFolders.Add(matcher.Item.relative);
				}
				// A node that never reached the remote and has no started operation is dropped
				// locally: each descendant in the same state loses its operations and is retired,
				// while a descendant with a remote item or a started operation gets an operation
				// queued instead.
				if (matcher.Item.remote == null && !syncState.operations.Any(matcher.IsStartedOperation))
				{
					SyncNode[] descendants = syncState.nodes.Where(matcher.IsItemOrDescendant).ToArray();
					foreach (SyncNode descendant in descendants)
					{
						OrphanNodeContext orphan = new OrphanNodeContext();
						orphan.Item = descendant;
						if (orphan.Item.remote == null && !syncState.operations.Any(orphan.IsStartedItemOp))
						{
							syncState.operations.RemoveAll(orphan.IsItemOp);
							orphan.Item.retired = true;
						}
						else
						{
							QueueOperation(orphan.Item, EncodedStringTable.fv(), null, null);
						}
					}
				}
				else
				{
					// A node with a remote item, or one with a started operation, gets an fv
					// operation queued rather than being retired.
					QueueOperation(matcher.Item, EncodedStringTable.fv(), null, null);
				}
			}
		}
	}
}

/*
 * Mutable data holders with public get/set properties and no behavior of their own. SyncState is
 * the aggregate: it owns lists of SyncNode, PendingOperation and RecoveryEntry objects and carries
 * account, root and mode settings. SyncNode and RecoveryEntry embed RemoteItem objects directly.
 * PendingOperation holds plain strings such as nodeKey and parentKey rather than object
 * references, so any link from an operation to a node has to be made by matching strings.
 */
using System;
using System.Collections.Generic;
using EncodedStringTables;

namespace CloudSync
{
    /// <summary>
    /// Unset strings stay null, and expiresAt defaults to DateTime.MinValue, which compares earlier
    /// than every other DateTime value. Its Kind is not fixed here.
    /// </summary>
    internal sealed class Credentials
    {
        public string accountId { get; set; }
        public string email { get; set; }
        public string deviceId { get; set; }
        public string accessToken { get; set; }
        public string refreshToken { get; set; }
        public DateTime expiresAt { get; set; }
    }

    /// <summary>
    /// expiresIn and interval are plain ints with no unit set by this type. Both stay 0 unless
    /// assigned.
    /// </summary>
    internal sealed class DeviceAuthorization
    {
        public bool ok { get; set; }
        public string deviceCode { get; set; }
        public string userCode { get; set; }
        public string verificationUri { get; set; }
        public int expiresIn { get; set; }
        public int interval { get; set; }
    }

    /// <summary>
    /// bytes is a long, so sizes above int.MaxValue fit. modifiedAt is kept as an unparsed string,
    /// so comparing or ordering it is left to the caller.
    /// </summary>
    internal sealed class RemoteItem
    {
        public string id { get; set; }
        public string parentId { get; set; }
        public string name { get; set; }
        public string title { get; set; }
        public string kind { get; set; }
        public string role { get; set; }
        public bool canWrite { get; set; }
        public bool trashed { get; set; }
        public string etag { get; set; }
        public long bytes { get; set; }
        public string sha256 { get; set; }
        public string modifiedAt { get; set; }
        public string extension { get; set; }
        public bool canDeferDownload { get; set; }
    }

    /// <summary>
    /// Every string starts null and every bool false, so an unset field reads as absent. remote,
    /// creationPendingRemote and materializedRemote are separate reference slots. Assigning one
    /// RemoteItem to two of them shares a single object, and a change through one slot is seen
    /// through the other.
    /// </summary>
    internal sealed class SyncNode
    {
        public string key { get; set; }
        public RemoteItem remote { get; set; }
        public string relative { get; set; }
        public string parentKey { get; set; }
        public string fileId { get; set; }
        public string localHash { get; set; }
        public bool hydrated { get; set; }
        public bool pinned { get; set; }
        public bool folder { get; set; }
        public bool retired { get; set; }
        public bool pendingCanonical { get; set; }
        public string canonicalBackup { get; set; }
        public string canonicalStagedRelative { get; set; }
        public string canonicalStagedFileId { get; set; }
        public string canonicalStagedSha256 { get; set; }
        public string canonicalStagedOperationId { get; set; }
        public string recoveryPendingRelative { get; set; }
        public string recoveryPendingOriginalRelative { get; set; }
        public string recoveryPendingFileId { get; set; }
        public string recoveryPendingReason { get; set; }
        public string recoveryPendingKind { get; set; }
        public string recoveryPendingBodyFile { get; set; }
        public string recoveryPendingBodySha256 { get; set; }
        public string recoveryPendingCopyKey { get; set; }
        public string recoveryPendingCopyOperationId { get; set; }
        public string creationPendingRelative { get; set; }
        public string creationPendingFileId { get; set; }
        public string creationPendingTargetRelative { get; set; }
        public RemoteItem creationPendingRemote { get; set; }
        public string retiredIdentityEtag { get; set; }
        public bool restorePending { get; set; }
        public string ownTrashOperationId { get; set; }
        public string ownTrashAcknowledgedEtag { get; set; }
        public string ownTrashLocationAncestorId { get; set; }
        public string ownTrashLocationAncestorEtag { get; set; }
        public string ownTrashLocationItemEtag { get; set; }
        public RemoteItem materializedRemote { get; set; }
    }

    /// <summary>
    /// attempts starts at 0. nextAttempt and serverRetryAt default to DateTime.MinValue, so a check
    /// of the form "now is past this time" is already true for a new operation. rejectionStatus is
    /// 0 until set.
    /// </summary>
    internal sealed class PendingOperation
    {
        public string opId { get; set; }
        public string nodeKey { get; set; }
        public string action { get; set; }
        public string name { get; set; }
        public string parentKey { get; set; }
        public string expectedEtag { get; set; }
        public string bodyFile { get; set; }
        public string sha256 { get; set; }
        public bool started { get; set; }
        public string error { get; set; }
        public int attempts { get; set; }
        public DateTime nextAttempt { get; set; }
        public string id { get; set; }
        public string parentId { get; set; }
        public string kind { get; set; }
        public int rejectionStatus { get; set; }
        public DateTime serverRetryAt { get; set; }
    }

    /// <summary>
    /// Holds a RemoteItem reference plus relative paths and an identifier as strings, all null
    /// until assigned.
    /// </summary>
    internal sealed class RecoveryEntry
    {
        public string key { get; set; }
        public string relative { get; set; }
        public string originalRelative { get; set; }
        public string reason { get; set; }
        public RemoteItem remote { get; set; }
        public string recoveryFileId { get; set; }
        public string recoveryRelative { get; set; }
    }

    internal sealed class SyncState
    {
        /// <summary>
        /// Starts at 2 for each new instance; any later assignment replaces it.
        /// </summary>
        public int schema { get; set; } = 2;
        public string accountId { get; set; }
        public string root { get; set; }
        public string rootToken { get; set; }
        public string generation { get; set; }
        /// <summary>
        /// Evaluated once per construction from EncodedStringTable.Bf(); assigning mode afterward
        /// replaces that value.
        /// </summary>
        public string mode { get; set; } = EncodedStringTable.Bf();
        public bool paused { get; set; }
        public bool applyingRemote { get; set; }
        /// <summary>
        /// All four lists start empty rather than null, so a fresh state can be added to at once.
        /// Because the setters are public, a list can still be replaced with null afterward.
        /// </summary>
        public List<SyncNode> nodes { get; set; } = new List<SyncNode>();
        public List<PendingOperation> operations { get; set; } = new List<PendingOperation>();
        public List<string> conflicts { get; set; } = new List<string>();
        public List<RecoveryEntry> creationOrphans { get; set; } = new List<RecoveryEntry>();
        public bool unregistered { get; set; }
    }
}

/*
 * Defines sync states in pairs: each unpinned state has an even value, and its pinned variant is
 * the next odd number.
 */
namespace Sync
{
    internal enum SyncSymbol
    {
        Pending = 0,
        PendingPinned = 1,
        Synced = 2,
        SyncedPinned = 3,
        Offline = 4,
        OfflinePinned = 5,
        Error = 6,
        ErrorPinned = 7,
        Syncing = 8,
        SyncingPinned = 9,
        Conflict = 10,
        ConflictPinned = 11,
    }
}

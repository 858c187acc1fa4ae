using System;
using System.Collections.Generic;
using System.Linq;
using EncodedStringTables;

namespace Sync
{
    /// <summary>
    /// The engine's status reporter: the current status, the rows the engine publishes (queued
    /// operations, issues, conflicts), the transfers in flight and the recently finished ones.
    /// The engine writes from its sync pass and transfer callbacks while the window reads, so
    /// every member takes the same lock.
    /// </summary>
    internal sealed class ChangeJournal
    {
        private readonly object gate = new object();
        private readonly Dictionary<string, CacheEntry> active = new Dictionary<string, CacheEntry>(StringComparer.Ordinal);
        private readonly List<CacheEntry> recent = new List<CacheEntry>();
        private CacheEntry[] operations = new CacheEntry[0], issues = new CacheEntry[0], conflicts = new CacheEntry[0];
        private string status;

        internal void SetStatus(string status)
        {
            lock (gate) this.status = status;
        }

        internal void SetEntryLists(CacheEntry[] operationEntries, CacheEntry[] issueEntries, CacheEntry[] conflictEntries)
        {
            lock (gate)
            {
                operations = operationEntries;
                issues = issueEntries;
                conflicts = conflictEntries;
            }
        }

        /// <summary>
        /// Adds or updates the row of a transfer in flight.
        /// </summary>
        internal void ReportTransfer(string key, string relative, string kind, long done, long total)
        {
            if (key == null) return;
            lock (gate) active[key] = new CacheEntry(key, relative, kind, EncodedStringTable.cM(), null, 0L, DateTime.UtcNow, done, total, DateTime.UtcNow);
        }

        /// <summary>
        /// Ends a transfer. A finished one moves to the recent rows with the done status; a failed
        /// one stays there only when it names its error. At most 40 recent rows are kept, newest
        /// first.
        /// </summary>
        internal void EndTransfer(string key, bool ok, string error, int code)
        {
            if (key == null) return;
            lock (gate)
            {
                CacheEntry row;
                if (!active.TryGetValue(key, out row)) return;
                active.Remove(key);
                if (!ok && error == null) return;
                recent.Insert(0, new CacheEntry(key, row.Relative, row.Kind, ok ? EncodedStringTable.EN() : EncodedStringTable.cO(), error, code, row.ModifiedUtc, row.Offset, row.Size, DateTime.UtcNow));
                if (recent.Count > 40) recent.RemoveRange(40, recent.Count - 40);
            }
        }

        /// <summary>
        /// A snapshot for the window: the queued operations followed by the transfers in flight,
        /// and the recent rows. sinceVersion -1 asks for everything, which is all this keeps.
        /// </summary>
        internal CacheSnapshot GetSnapshot(long sinceVersion)
        {
            lock (gate) return new CacheSnapshot { Entries = operations.Concat(active.Values).ToList(), RecentEntries = recent.ToList() };
        }
    }
}

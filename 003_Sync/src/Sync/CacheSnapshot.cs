using System.Collections.Generic;

namespace Sync
{
    /// <summary>
    /// What the status reporter returns: the current activity entries and the recently finished ones.
    /// </summary>
    internal sealed class CacheSnapshot
    {
        public List<CacheEntry> Entries = new List<CacheEntry>();
        public List<CacheEntry> RecentEntries = new List<CacheEntry>();
    }
}

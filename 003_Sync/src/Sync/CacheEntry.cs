using System;

namespace Sync
{
    /// <summary>
    /// One status row: a queued operation, an issue, a conflict or a transfer. Key identifies the
    /// row (an operation id for operations and transfers), ParentKey is the relative path, Etag
    /// the action or transfer kind, Name the row's status and Message its error or reason.
    /// </summary>
    internal sealed class CacheEntry
    {
        internal CacheEntry(string key, string parentKey, string etag, string name, string message, long code, DateTime modifiedUtc, long offset, long size, DateTime updatedUtc)
        {
            Key = key; ParentKey = parentKey; Etag = etag; Name = name; Message = message; Code = code;
            ModifiedUtc = modifiedUtc; Offset = offset; Size = size; UpdatedUtc = updatedUtc;
        }

        internal string Key { get; }
        internal string ParentKey { get; }
        internal string Etag { get; }
        internal string Name { get; }
        internal string Message { get; }
        /// <summary>
        /// The rejection status of the operation, e.g. 503.
        /// </summary>
        internal long Code { get; }
        /// <summary>
        /// The next attempt of a queued operation.
        /// </summary>
        internal DateTime ModifiedUtc { get; }
        /// <summary>
        /// Bytes transferred so far and the transfer's total.
        /// </summary>
        internal long Offset { get; }
        internal long Size { get; }
        /// <summary>
        /// When a transfer row last changed.
        /// </summary>
        internal DateTime UpdatedUtc { get; }
    }
}

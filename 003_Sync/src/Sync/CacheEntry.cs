using System;

namespace Sync
{
    /// <summary>
    /// One status row: a queued operation, an issue, a conflict or a transfer. Key identifies the
    /// row (an operation id for operations and transfers), Kind is the action or transfer kind
    /// and Message the row's error or reason.
    /// </summary>
    internal sealed class CacheEntry
    {
        internal CacheEntry(string key, string relative, string kind, string status, string message, long code, DateTime modifiedUtc, long offset, long size, DateTime updatedUtc)
        {
            Key = key; Relative = relative; Kind = kind; Status = status; Message = message; Code = code;
            ModifiedUtc = modifiedUtc; Offset = offset; Size = size; UpdatedUtc = updatedUtc;
        }

        internal string Key { get; }
        internal string Relative { get; }
        internal string Kind { get; }
        internal string Status { get; }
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

using System.Threading;

namespace CloudSync
{
    /// <summary>
    /// One hydration request from the provider's fetch callback.
    /// </summary>
    internal sealed class DownloadRequest
    {
        /// <summary>
        /// The callback's fourth argument, which is the offset of the requested range.
        /// </summary>
        public long Offset { get; set; }
        public long Length { get; set; }
        public long TransferKey { get; set; }
        public long RequestKey { get; set; }
        /// <summary>
        /// The placeholder's identity blob: RemoteItem JSON.
        /// </summary>
        public string Identity { get; set; }
        public string RelativePath { get; set; }
        public CancellationToken CancellationToken { get; set; }
    }
}

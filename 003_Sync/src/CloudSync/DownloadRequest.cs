using System.Threading;

namespace CloudSync
{
    /// <summary>
    /// One hydration request from the provider's fetch callback. The provider fills it under its
    /// own names; the engine reads the same values under the lower-case names below.
    /// </summary>
    internal sealed class DownloadRequest
    {
        /// <summary>
        /// The callback's fourth argument, which is the offset of the requested range.
        /// </summary>
        public long FileTime { get; set; }
        public long Length { get; set; }
        public long TransferKey { get; set; }
        public long RequestKey { get; set; }
        /// <summary>
        /// The placeholder's identity blob: RemoteItem JSON.
        /// </summary>
        public string Identity { get; set; }
        public string RelativePath { get; set; }
        public CancellationToken CancellationToken { get; set; }

        internal string remoteJson => Identity;
        internal string relative => RelativePath;
        internal long offset => FileTime;
        internal long length => Length;
        internal CancellationToken cancellation => CancellationToken;
    }
}

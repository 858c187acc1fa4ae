using System;
using System.Threading.Tasks;

namespace CloudSync
{
    /// <summary>
    /// The provider for local full-copy mode: every file is kept whole on disk, so there are no
    /// placeholders, pins or hydration requests, and every provider call is a no-op.
    /// </summary>
    internal sealed class FullSyncMode : ISyncProvider
    {
        public bool FilesOnDemand => false;
        public void SetHydrationHandler(string path, Func<DownloadRequest, Task> handler) { }
        public bool IsPlaceholder(string path) => false;
        /// <summary>
        /// Also the root reparse allowance the engine passes to SafeFileOps, so it must stay false.
        /// </summary>
        public bool IsPinned(string path) => false;
        public RemoteItem GetMetadata(string path) => null;
        public bool IsHydrated(string path) => true;
        public bool TryUpdateMetadata(string path, RemoteItem item) => false;
        public void UpdateMetadata(string path, RemoteItem item) { }
        public void EnsurePlaceholder(string root, string relativePath, RemoteItem item) { }
        public void SetPinned(string path, bool pinned) { }
        public void CommitUploaded(string root, string relativePath, RemoteItem item, string hash, string acceptedId = null) { }
        public void SetInSync(string path, bool inSync) { }
        public bool Exists(string path) => false;
        public void Dehydrate(string path) { }
        public void Hydrate(string path) { }
        public void WriteChunk(DownloadRequest request, long offset, byte[] buffer, int count, int status) { }
        public void Unregister(string rootPath) { }
        public void Dispose() { }
    }
}

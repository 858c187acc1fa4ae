using System;
using System.Threading.Tasks;

namespace CloudSync
{
    /// <summary>
    ///     An abstraction layer over a sync folder
    /// </summary>
    internal interface ISyncProvider : IDisposable
    {
        /// <summary>
        ///     Should files sync on demand?
        /// </summary>
        bool FilesOnDemand { get; }

        void SetHydrationHandler(string path, Func<DownloadRequest, Task> handler);

        bool IsPlaceholder(string path);
        bool IsPinned(string path);
        RemoteItem GetMetadata(string path);
        bool IsHydrated(string path);
        /// <summary>
        /// Reports the outcome as a bool, where UpdateMetadata returns nothing.
        /// </summary>
        bool TryUpdateMetadata(string path, RemoteItem item);
        void UpdateMetadata(string path, RemoteItem item);
        void EnsurePlaceholder(string root, string relativePath, RemoteItem item);
        void SetPinned(string path, bool pinned);
        /// <summary>
        /// AcceptedId is optional and defaults to null.
        /// </summary>
        void CommitUploaded(string root, string relativePath, RemoteItem item, string hash, string acceptedId = null);
        void SetInSync(string path, bool inSync);
        bool Exists(string path);
        void Dehydrate(string path);
        void Hydrate(string path);
        /// <summary>
        /// Copies the first count bytes of buffer to the file at offset and reports status with
        /// them (0 = success). For example, offset 4096 and count 1024 fill file bytes 4096 to 5119.
        /// </summary>
        void WriteChunk(DownloadRequest request, long offset, byte[] buffer, int count, int status);
        void Unregister(string rootPath);
    }
}

namespace CloudSync
{
    internal interface IFileOperations
    {
        string ResolveName(string directory, string name, RemoteItem item);

        /// <summary>
        /// Carries both the local and the remote item, with the revision.
        /// </summary>
        void ReportConflict(string path, string conflictPath, RemoteItem localItem, string revision, RemoteItem remoteItem);
    }
}

namespace CloudSync
{
    internal interface IFileNotifier
    {
        /// <summary>
        /// PreviousPath defaults to null, so a plain change can leave it out.
        /// </summary>
        void NotifyChange(string id, RemoteItem item, string path, string previousPath = null);

        void NotifyRemoval(string id, RemoteItem item, string path);
    }
}

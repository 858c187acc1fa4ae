namespace CloudSync
{
    internal interface IFileOperations
    {
        string CreateAcceptedPlaceholder(string root, string relativePath, RemoteItem item);

        /// <summary>
        /// Updates an existing placeholder from the previous identity, or converts the file at
        /// the path, to the item with the accepted id.
        /// </summary>
        void ConvertToAcceptedPlaceholder(string root, string relativePath, RemoteItem item, string acceptedId, RemoteItem previous);
    }
}

namespace CloudSync
{
    internal interface IFileNotifier
    {
        /// <summary>
        /// ExpectedEtag defaults to null, so an unconditional detach can leave it out.
        /// </summary>
        void DetachRecoveryFile(string path, RemoteItem item, string acceptedId, string expectedEtag = null);

        void DetachRecoveryDirectory(string path, RemoteItem item, string acceptedId);
    }
}

namespace Sync
{
    /// <summary>
    /// Error descriptions the service gives while device sign-in is still going on, so token
    /// polling continues. The service's own codes are not in the code base; each value is its
    /// member's name, as with the hidden strings (see the project README).
    /// </summary>
    internal static class Protocol
    {
        internal const string ConsentMissing = "ConsentMissing";
        internal const string ServerError = "ServerError";
        internal const string UploadInterrupted = "UploadInterrupted";
    }
}

namespace GardaTra.Windows
{
    // The signed metadata document. "payload" is a base64url encoding of the
    // UTF-8 bytes of the serialized offer; "signature" is an RSA signature over
    // those same payload bytes.
    internal sealed class UpdateEnvelope
    {
        /// <summary>
        /// schema must be 1 and keyId must equal the expected key id, or VerifyOffer refuses the
        /// envelope.
        /// </summary>
        public int schema { get; set; }
        public string keyId { get; set; }
        public string payload { get; set; }
        public string signature { get; set; }
    }

    // Publisher evidence for the installer's Authenticode signature.
    internal sealed class UpdatePublisher
    {
        /// <summary>
        /// One status value requires a certificate hash and the RFC 3161 flag. One other value is
        /// also accepted, and any other status is refused.
        /// </summary>
        public string status { get; set; }
        public string certificateSha256 { get; set; }
        public bool rfc3161Sha256 { get; set; }
    }

    internal sealed class UpdateInstaller
    {
        public string url { get; set; }
        /// <summary>
        /// Must be between 1024 and MaxInstallerBytes and equal the staged file's length.
        /// </summary>
        public long bytes { get; set; }
        public string sha256 { get; set; }
        public UpdatePublisher authenticode { get; set; }
    }

    internal sealed class UpdateOffer
    {
        public int schema { get; set; }
        public string product { get; set; }
        public string channel { get; set; }
        public string architecture { get; set; }
        public string version { get; set; }
        /// <summary>
        /// Both dates use one exact format, and the window between them may span at most 31 days.
        /// </summary>
        public string issuedAt { get; set; }
        public string expiresAt { get; set; }
        public UpdateInstaller installer { get; set; }
    }
}

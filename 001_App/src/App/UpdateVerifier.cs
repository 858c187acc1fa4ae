/*
 * Checks update metadata and staged installer files against fixed rules. VerifyOffer decodes the
 * envelope and verifies its RSA signature over the payload bytes with the anchor key. It then
 * checks the offer's fields, dates, installer URL, size, hash form and publisher policy, and
 * returns the offer only if every check passes. VerifyInstalledFile later checks a downloaded file
 * against that offer. Each failure is raised as an UpdateException whose text is the reason shown
 * to the user.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using App.Text;
using GardaTra.Windows;

namespace App
{
    // An update failure carrying its user-facing line.
    sealed class UpdateException : Exception
    {
        /// <summary>
        /// Read by DescribeError to give the user this exact line.
        /// </summary>
        internal readonly string Reason;
        internal UpdateException(string reason) : base(reason) { Reason = reason; }
    }

    static class UpdateVerifier
    {
        internal const string ManifestUrl = "https://updates.example/assets/downloads/addons/windows-updates.json";
        internal const string DownloadUrlPrefix = "https://updates.example/assets/downloads/addons/setup-";
        internal const int MaxJsonBytes = 32768;
        internal const int MaxInstallerBytes = 33554432;

        /// <summary>
        /// Builds a new serializer on each access. Input is capped at 32768 characters and nesting
        /// at 12 levels.
        /// </summary>
        internal static JavaScriptSerializer Json
        {
            get
            {
                return new JavaScriptSerializer { MaxJsonLength = MaxJsonBytes, RecursionLimit = 12 };
            }
        }

        internal static Version ParseVersion(string v)
        {
            Version exact;
            if (!Regex.IsMatch(v ?? ResourceStrings.CachedString34(), ResourceStrings.CachedText498()) || !Version.TryParse(v, out exact))
                throw new UpdateException(ResourceStrings.CachedText499());
            return new Version(exact.Major, exact.Minor, exact.Build, 0);
        }

        // Base64url decoding; the alphabet is checked before decoding and the
        // padding is restored.
        internal static byte[] DecodeBase64Url(string value)
        {
            // A length with remainder 1 modulo 4 can never be valid base64, whatever the padding.
            if (string.IsNullOrEmpty(value) || value.Length > 24000 ||
                !Regex.IsMatch(value, ResourceStrings.CachedText500()) || value.Length % 4 == 1)
                throw new UpdateException(ResourceStrings.CachedText501());
            string standard = value.Replace('-', '+').Replace('_', '/');
            // Example: a 10-character value is padded to (10+3)/4*4 = 12 characters, which adds
            // two '='.
            return Convert.FromBase64String(standard.PadRight((standard.Length + 3) / 4 * 4, '='));
        }

        // The envelope's key and signature first, then the offer's fields,
        // dates and installer policy.
        internal static UpdateOffer VerifyOffer(byte[] raw, string expectedKeyId, string anchor, DateTimeOffset now, DateTimeOffset lastIssued, bool? requireSigned = null)
        {
            if (raw.Length > MaxJsonBytes) throw new UpdateException(ResourceStrings.CachedText499());
            // The throwing UTF-8 decoder refuses invalid byte sequences instead of replacing them.
            UpdateEnvelope envelope = Json.Deserialize<UpdateEnvelope>(new UTF8Encoding(false, true).GetString(raw));
            if (envelope == null || envelope.schema != 1 || envelope.keyId != expectedKeyId) throw new UpdateException(ResourceStrings.CachedText501());
            byte[] payload = DecodeBase64Url(envelope.payload), signature = DecodeBase64Url(envelope.signature);
            using (RSACryptoServiceProvider verifier = new RSACryptoServiceProvider())
            {
                verifier.PersistKeyInCsp = false;
                verifier.FromXmlString(anchor);
                // The signature must be exactly the modulus length, such as 256 bytes for a
                // 2048-bit key, before VerifyData checks it against the payload bytes with the
                // configured hash.
                if (signature.Length != verifier.KeySize / 8 || !verifier.VerifyData(payload, CryptoConfig.MapNameToOID(ResourceStrings.CachedText502()), signature)) throw new UpdateException(ResourceStrings.CachedText501());
            }
            // Offer fields are read only from the verified payload bytes.
            UpdateOffer offer = Json.Deserialize<UpdateOffer>(new UTF8Encoding(false, true).GetString(payload));
            if (offer == null || offer.schema != 1 || offer.product != ResourceStrings.CachedText473() || offer.channel != ResourceStrings.CachedText503() || offer.architecture != ResourceStrings.CachedText504() || offer.installer == null) throw new UpdateException(ResourceStrings.CachedText499());
            // Called only so that a bad version throws.
            ParseVersion(offer.version);
            DateTimeOffset created, expires;
            // Issue time may run up to 5 minutes ahead of now to allow for clock drift. Expiry
            // must come after both now and the issue time and no more than 31 days after issue.
            // Issue time must not be earlier than lastIssued, so an older signed offer cannot be
            // accepted again. Example: issued 10:00 and expiring 31 days and 1 minute later is
            // refused.
            if (!DateTimeOffset.TryParseExact(offer.issuedAt, ResourceStrings.CachedText505(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out created) || !DateTimeOffset.TryParseExact(offer.expiresAt, ResourceStrings.CachedText505(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out expires) || created > now.AddMinutes(5) || expires <= now || expires <= created || expires - created > TimeSpan.FromDays(31) || created < lastIssued)
                throw new UpdateException(ResourceStrings.CachedText494());
            string expectedUrl = ResourceStrings.CachedText506() + offer.version + ResourceStrings.CachedText507();
            // The URL must equal the one built from the version, and the size must lie between
            // 1024 and 33554432 bytes.
            if (offer.installer.url != expectedUrl || offer.installer.bytes < 1024 || offer.installer.bytes > MaxInstallerBytes || !Regex.IsMatch(offer.installer.sha256 ?? ResourceStrings.CachedString34(), ResourceStrings.CachedString257()))
                throw new UpdateException(ResourceStrings.CachedText499());
            UpdatePublisher publisher = offer.installer.authenticode;
            // A null requireSigned behaves like false here.
            if (requireSigned == true && (publisher == null || publisher.status != ResourceStrings.CachedText508())) throw new UpdateException(ResourceStrings.CachedText509());
            // Apart from requireSigned, a publisher block that is present must have one of two
            // status values. The signed status also requires a certificate fingerprint in hash
            // form and rfc3161Sha256 set to true.
            if (publisher != null && (publisher.status != ResourceStrings.CachedText508() && publisher.status != ResourceStrings.CachedText510() || (publisher.status == ResourceStrings.CachedText508() && (!Regex.IsMatch(publisher.certificateSha256 ?? ResourceStrings.CachedString34(), ResourceStrings.CachedString257()) || !publisher.rfc3161Sha256))))
                throw new UpdateException(ResourceStrings.CachedText509());
            return offer;
        }

        // Lowercase hexadecimal SHA-256 of the file, the form the signed
        // offer's installer.sha256 uses.
        internal static string ComputeSha256(string path)
        {
            // Streams the file through SHA-256. The lowercase form matters because
            // VerifyInstalledFile compares it by exact string inequality.
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(stream)).Replace(ResourceStrings.CachedString245(), ResourceStrings.CachedString34()).ToLowerInvariant();
        }

        // Every check that makes a staged file installable: size, hash, MZ
        // magic bytes, file version and, for signed offers, the publisher's
        // certificate.
        internal static void VerifyInstalledFile(string path, UpdateOffer offer, bool cacheOnly = false)
        {
            // The reparse check comes first, so the opens below do not go through a link.
            UpdateDisk.RejectReparsePoints(path);
            // The size is compared first, so the hash is computed only for a file of the right
            // length.
            if (new FileInfo(path).Length != offer.installer.bytes || ComputeSha256(path) != offer.installer.sha256)
                throw new UpdateException(ResourceStrings.CachedText493());
            // A Windows executable begins with these two bytes.
            using (FileStream stream = File.OpenRead(path)) if (stream.ReadByte() != 'M' || stream.ReadByte() != 'Z') throw new UpdateException(ResourceStrings.CachedText493());
            FileVersionInfo executable = FileVersionInfo.GetVersionInfo(path);
            // FileVersion must read exactly as the offer version's Major.Minor.Build.0.
            if (executable.FileVersion != ParseVersion(offer.version).ToString() || executable.OriginalFilename != ResourceStrings.CachedText511()) throw new UpdateException(ResourceStrings.CachedText493());
            // Only offers with the signed status get publisher validation, and a
            // CryptographicException from it becomes the signing failure line.
            if (offer.installer.authenticode != null && offer.installer.authenticode.status == ResourceStrings.CachedText508())
                try { PublisherTrust.Validate(path, offer.installer.authenticode.certificateSha256, null, ResourceStrings.CachedText512(), cacheOnly); }
                catch (CryptographicException) { throw new UpdateException(ResourceStrings.CachedText509()); }
        }
    }
}

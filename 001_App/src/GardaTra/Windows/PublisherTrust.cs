/*
 * Checks that a file carries a trusted Authenticode signature with an error-free
 * counter-signature. It also checks that the signing certificate has an expected SHA-256 hash and
 * an expected organization and country. Validate copies the file description into unmanaged
 * memory, runs WinVerifyTrust while keeping its state, reads the signer and counter-signer from
 * that state, and then compares the certificate through MatchesPublisher. Every failed check
 * throws CryptographicException, and the verification state and memory are released in all cases.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using App.Text;
using GardaTra.Localization;

namespace GardaTra.Windows
{
    /// <summary>
    /// Verifies the Authenticode signature and the publisher certificate of a signed file.
    /// </summary>
    static class PublisherTrust
    {
        internal const bool RequireSignedUpdates = false;
        internal const string PublisherName = "Example Publisher Ltd";

        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)] static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, [In, Out] WinTrustData data);
        [DllImport("wintrust.dll", ExactSpelling = true)] static extern IntPtr WTHelperProvDataFromStateData(IntPtr state);
        [DllImport("wintrust.dll", ExactSpelling = true)] static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr prov, uint index, [MarshalAs(UnmanagedType.Bool)] bool counter, uint counterIndex);
        /// <summary>
        /// Mirrors the native signer record field by field. Only CounterSignerCount and Error are
        /// read, but the field order fixes their offsets.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct ProviderSignerInfo { public uint Size; public System.Runtime.InteropServices.ComTypes.FILETIME SignedTime; public uint CertChainCount; public IntPtr CertChain; public uint SignerType; public IntPtr Signer; public uint Error; public uint CounterSignerCount; public IntPtr CounterSigners; public IntPtr ChainContext; }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WinTrustFileInfo
        {
            public uint Size;
            [MarshalAs(UnmanagedType.LPWStr)] public string FilePath;
            public IntPtr FileHandle;
            public IntPtr KnownSubject;
        }
        /// <summary>
        /// This is a class rather than a struct and is passed [In, Out], so the StateData that
        /// WinVerifyTrust writes is visible afterwards, and the same object can be sent again to
        /// close the state.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        sealed class WinTrustData
        {
            public uint Size = (uint)Marshal.SizeOf(typeof(WinTrustData));
            public IntPtr PolicyCallbackData, SipClientData;
            public uint UiChoice = 2, RevocationChecks = 1, UnionChoice = 1;
            public IntPtr Info;
            public uint StateAction = 1;
            public IntPtr StateData, UrlReference;
            public uint ProvFlags = 0x80, UiContext;
        }

        /// <summary>
        /// NFKC folds compatibility forms, then all whitespace is dropped and letters are lowered,
        /// so "Some  Org" and "someorg" compare equal.
        /// </summary>
        static string Canonical(string s)
        {
            return Regex.Replace(s.Normalize(NormalizationForm.FormKC), @"\s+", "").ToLowerInvariant();
        }

        /// <summary>Requires exactly one organization and one country in the certificate subject and compares both.</summary>
        internal static bool MatchesPublisher(X509Certificate2 certificate, string organization, string country)
        {
            var parts = certificate.SubjectName.Decode(X500DistinguishedNameFlags.UseNewLines).Split(new[]{'\r','\n'}, StringSplitOptions.RemoveEmptyEntries);
            // Ordinal prefix matching keeps OU= entries out of the organization list. A subject
            // with two O= entries, or with no C= entry, fails.
            var organizations = parts.Where(p => p.StartsWith("O=", StringComparison.Ordinal)).ToArray();
            var countries = parts.Where(p => p.StartsWith("C=", StringComparison.Ordinal)).ToArray();
            return organizations.Length == 1 && countries.Length == 1
                && Canonical(organizations[0].Substring(2)) == Canonical(organization)
                && Canonical(countries[0].Substring(2)) == Canonical(country);
        }

        /// <summary>Checks the Authenticode trust of the file, then the hash and subject of its signing certificate.</summary>
        internal static void Validate(string path, string expectedSha256, string organization = null, string country = "SK", bool cacheOnly = false)
        {
            // Only 64 lowercase hex digits pass, matching the lowercase hash string built below;
            // uppercase input is rejected.
            if (!Regex.IsMatch(expectedSha256 ?? "", @"^[0-9a-f]{64}$")) throw new CryptographicException("update identity");
            var file = new WinTrustFileInfo { Size = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo)), FilePath = Path.GetFullPath(path) };
            // The trust data refers to the file record by address, so the record is copied to
            // unmanaged memory and freed in the finally block.
            IntPtr fileMemory = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
            Marshal.StructureToPtr(file, fileMemory, false);
            var data = new WinTrustData { Info = fileMemory };
            if (cacheOnly) data.ProvFlags |= 0x1000; // WTD_CACHE_ONLY_URL_RETRIEVAL
            var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
            try
            {
                if (WinVerifyTrust(new IntPtr(-1), ref action, data) != 0) throw new CryptographicException("signed Authenticode file");
                var state = WTHelperProvDataFromStateData(data.StateData);
                if (state == IntPtr.Zero) throw new CryptographicException("signer state");
                // Signer 0 of the verification state is read, and a counter-signer with no error
                // is required; without one the check throws with the label "trusted root".
                var signerData = WTHelperGetProvSignerFromChain(state, 0, false, 0);
                if (signerData == IntPtr.Zero) throw new CryptographicException("signer chain");
                var signer = (ProviderSignerInfo)Marshal.PtrToStructure(signerData, typeof(ProviderSignerInfo));
                var counterSigner = signer.CounterSignerCount > 0 ? WTHelperGetProvSignerFromChain(state, 0, true, 0) : IntPtr.Zero;
                if (counterSigner == IntPtr.Zero || ((ProviderSignerInfo)Marshal.PtrToStructure(counterSigner, typeof(ProviderSignerInfo))).Error != 0) throw new CryptographicException("trusted root");
                // The certificate is read again from the file. Its SHA-256 over the raw encoding,
                // in lowercase hex without dashes, must equal the expected value. Its subject must
                // match the organization, or a resource default when that is null, and the
                // country.
                using (var certificate = new X509Certificate2(X509Certificate2.CreateFromSignedFile(path)))
                using (var sha = SHA256.Create())
                    if (BitConverter.ToString(sha.ComputeHash(certificate.RawData)).Replace("-", "").ToLowerInvariant() != expectedSha256
                        || !MatchesPublisher(certificate, organization ?? ResourceStrings.CachedText471(), country))
                        throw new CryptographicException("identity");
            }
            finally
            {
                // The verify call keeps state data that only a second call with the close action
                // frees, so this runs even after a throw. DestroyStructure then frees the path
                // string that was marshaled into the record.
                data.StateAction = 2; // WTD_STATEACTION_CLOSE
                WinVerifyTrust(new IntPtr(-1), ref action, data);
                Marshal.DestroyStructure(fileMemory, typeof(WinTrustFileInfo));
                Marshal.FreeHGlobal(fileMemory);
            }
        }
    }

}

/*
 * Unit tests for text buffer consumption, log formatting, web address and endpoint checks, window
 * rectangle fitting, error classification, and the update verifier, client and preference store.
 * Each test builds its input directly and checks the returned value, the thrown reason or the
 * files on disk.
 */
using System;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using App;
using App.Records;
using App.Text;
using GardaTra.Windows;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace App.Tests
{
    public class TextBufferTests
    {
        [Fact]
        public void ErrorKeepsTextAcceptedTakesItOnceAndUnknownIsIgnored()
        {
            var buffer = new TextBuffer("sample");
            // An unknown string is refused and leaves the buffer unchanged.
            Assert.False(buffer.TryConsume("unknown"));
            // The first recognised string is accepted, but the text stays in the buffer.
            Assert.True(buffer.TryConsume(ResourceStrings.CachedString145()));
            Assert.True(buffer.HasText);
            // The second recognised string takes the text and marks the buffer as an import. A
            // repeat then returns false because the text is already gone.
            Assert.True(buffer.TryConsume(ResourceStrings.CachedString143()));
            Assert.False(buffer.HasText);
            Assert.True(buffer.IsImport);
            Assert.False(buffer.TryConsume(ResourceStrings.CachedString143()));
        }
    }

    public class HelperTests
    {
        [Fact]
        public void LogEntryNamesTheExceptionTypeButNotItsMessage()
        {
            // The sentinel message must not reach the entry, but the exception type name must.
            string entry = Logger.FormatEntry("failure", new InvalidOperationException("PRIVATE_SENTINEL"));
            Assert.DoesNotContain("PRIVATE_SENTINEL", entry);
            Assert.Contains(nameof(InvalidOperationException), entry);
        }

        [Fact]
        public void UnsafeWebAddressesAreRefused()
        {
            // null, a file scheme and an address with user info are all refused.
            Assert.False(AppHelpers.IsSafeWebUri(null));
            Assert.False(AppHelpers.IsSafeWebUri(new Uri("file:///tmp/sample.txt")));
            Assert.False(AppHelpers.IsSafeWebUri(new Uri("https://user@outside.example/")));
        }

        [Fact]
        public void FitRectangleKeepsTheMinimumSizeAndClampsIntoTheArea()
        {
            // 600x300 grows to the 740x480 minimum and is then pulled inside the area: 1920 − 740
            // = 1180 and 1040 − 480 = 560.
            Assert.Equal(new Rectangle(1180, 560, 740, 480), AppHelpers.FitRectangle(new Rectangle(1500, 900, 600, 300), new Rectangle(0, 0, 1920, 1040)));
            var small = new Rectangle(-1280, 0, 640, 400);
            // Here the area is smaller than the minimum, and the oversized, off-screen rectangle
            // comes back as exactly the area, at (-1280, 0) with size 640x400.
            Assert.Equal(small, AppHelpers.FitRectangle(new Rectangle(3000, -200, 2640, 1840), small));
        }

        [Fact]
        public void ErrorsAreClassifiedByType()
        {
            // UnauthorizedAccessException and IOException share Step1, and
            // InvalidOperationException maps to Step6.
            Assert.Equal(ProcessStep.Step0, AppHelpers.ClassifyError(new WebView2RuntimeNotFoundException()));
            Assert.Equal(ProcessStep.Step1, AppHelpers.ClassifyError(new UnauthorizedAccessException()));
            Assert.Equal(ProcessStep.Step1, AppHelpers.ClassifyError(new IOException()));
            Assert.Equal(ProcessStep.Step6, AppHelpers.ClassifyError(new InvalidOperationException()));
        }

        [Fact]
        public void SameEndpointNeedsSchemeHostPortPathAndNoUserInfo()
        {
            var page = new Uri("http://127.0.0.1:8080/editor/");
            // A differing query string still counts as the same endpoint.
            Assert.True(TextHelpers.IsSameEndpoint(new Uri("http://127.0.0.1:8080/editor/?x=1"), page));
            foreach (var other in new[] { "https://127.0.0.1:8080/editor/", "http://localhost:8080/editor/", "http://127.0.0.1:8081/editor/", "http://127.0.0.1:8080/other/", "http://user@127.0.0.1:8080/editor/" })
                Assert.False(TextHelpers.IsSameEndpoint(new Uri(other), page));
            Assert.False(TextHelpers.IsSameEndpoint(null, page));
        }
    }

    public class UpdateTests
    {
        /// <summary>
        /// Base64url encoding: padding is dropped and '+' and '/' become '-' and '_'.
        /// </summary>
        static string Base64Url(byte[] bytes) { return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }

        [Fact]
        public void TamperedPayloadIsRefusedAsAnIntegrityFailure()
        {
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                byte[] payload = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new UpdateOffer { schema = 1, version = "2.0.0" }));
                // The signature covers the original bytes, and flipping the low bit of the
                // second-to-last byte afterwards breaks only the match.
                byte[] signature = rsa.SignData(payload, "SHA256");
                payload[payload.Length - 2] ^= 1;
                var envelope = new UpdateEnvelope { schema = 1, keyId = "test-key", payload = Base64Url(payload), signature = Base64Url(signature) };
                // The key id and public key match the signer, so the payload integrity is the
                // check that refuses it.
                var refused = Assert.Throws<UpdateException>(() => UpdateVerifier.VerifyOffer(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(envelope)), "test-key", rsa.ToXmlString(false), DateTimeOffset.UtcNow, DateTimeOffset.MinValue));
                Assert.Equal(ResourceStrings.CachedText501(), refused.Reason);
            }
        }

        [Fact]
        public void ExpiredOfferIsRefusedBeforeTheDiskIsTouched()
        {
            string root = Path.Combine(Path.GetTempPath(), "app-tests-" + Guid.NewGuid());
            // The offer expired one minute ago, in round-trip "o" format.
            var offer = new UpdateOffer { expiresAt = DateTimeOffset.UtcNow.AddMinutes(-1).ToString("o"), installer = new UpdateInstaller() };
            var refused = Assert.Throws<UpdateException>(() => new UpdateClient().DownloadInstallerAsync(offer, new UpdateDisk(root), null, CancellationToken.None).GetAwaiter().GetResult());
            Assert.Equal(ResourceStrings.CachedText494(), refused.Reason);
            // The refusal comes before the UpdateDisk root directory is ever created.
            Assert.False(Directory.Exists(root));
        }

        [Fact]
        public void PreferencesSurviveASaveAndLoad()
        {
            string root = Path.Combine(Path.GetTempPath(), "app-tests-" + Guid.NewGuid());
            try
            {
                var disk = new UpdateDisk(root);
                // Before any save, the loaded preferences report automatic as true.
                Assert.True(disk.LoadPreferences().automatic);
                disk.SavePreferences(new UpdatePreferences { lastIssued = "issued", notifiedVersion = "2.0.0", automatic = false });
                // The second save replaces all fields written by the first.
                disk.SavePreferences(new UpdatePreferences { lastIssued = "issued-2", notifiedVersion = "2.0.1", automatic = false });
                var loaded = disk.LoadPreferences();
                Assert.Equal("issued-2", loaded.lastIssued);
                Assert.Equal("2.0.1", loaded.notifiedVersion);
                Assert.False(loaded.automatic);
            }
            finally { if (Directory.Exists(root)) Directory.Delete(root, true); }
        }
    }
}

/*
 * Shared helpers for the sync client: one locked JSON serializer with raised limits, payload size
 * caps, SHA-256 hex digests of bytes, files and streams, and id formatting, checking and base64url
 * encoding.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Security.Principal;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using EncodedStringTables;

namespace CloudSync
{
    static class Utilities
    {
        /// <summary>
        /// Allows JSON up to 16 MiB and nesting 128 levels deep. The single instance is shared
        /// through the locked wrappers below.
        /// </summary>
        internal static readonly JavaScriptSerializer JsonSerializer = new JavaScriptSerializer { MaxJsonLength = 16777216, RecursionLimit = 128 };
        internal const string BaseUrl = "https://www.cloudservice.example/";
        /// <summary>
        /// These are 40 MiB and 96 MiB.
        /// </summary>
        internal const long MaxPayloadBytes = 41943040, MaxSessionBytes = 100663296;
        /// <summary>
        /// Uses the first three version parts, for example 1.4.2.
        /// </summary>
        internal static string ClientVersion { get { return typeof(Utilities).Assembly.GetName().Version.ToString(3); } }
        internal static string SerializeJson(object value) { lock (JsonSerializer) return JsonSerializer.Serialize(value); }
        internal static T DeserializeJson<T>(string json) { lock (JsonSerializer) return JsonSerializer.Deserialize<T>(json); }
        /// <summary>
        /// Makes a field-by-field copy, so changing the copy's fields does not touch the original.
        /// Null gives null.
        /// </summary>
        internal static RemoteItem CloneItem(RemoteItem item) { if (item == null) return null; return new RemoteItem { id = item.id, parentId = item.parentId, name = item.name, title = item.title, kind = item.kind, role = item.role, canWrite = item.canWrite, trashed = item.trashed, etag = item.etag, bytes = item.bytes, sha256 = item.sha256, modifiedAt = item.modifiedAt, extension = item.extension, canDeferDownload = item.canDeferDownload }; }
        internal static string ComputeSha256Hex(byte[] data) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace(EncodedStringTable.Be(), EncodedStringTable.T()).ToLowerInvariant(); }
        /// <summary>
        /// The file is opened read-only while still letting other readers open it, and is hashed as
        /// a stream without loading it whole.
        /// </summary>
        internal static string ComputeFileSha256Hex(string path) { using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace(EncodedStringTable.Be(), EncodedStringTable.T()).ToLowerInvariant(); }
        internal static string ComputeStreamSha256Hex(System.IO.Stream stream) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace(EncodedStringTable.Be(), EncodedStringTable.T()).ToLowerInvariant(); }
        internal static string NewGuidString() { return Guid.NewGuid().ToString(EncodedStringTable.aE()); }
        /// <summary>
        /// Requires both the exact length and a pattern match, so null or a wrong length fails
        /// before the regex runs.
        /// </summary>
        internal static bool IsWellFormedId(string value, int length) { return value != null && value.Length == length && Regex.IsMatch(value, EncodedStringTable.BF()); }
        /// <summary>
        /// Gives URL-safe base64 without padding, for example bytes FB FF encode to +/8= and become
        /// -_8.
        /// </summary>
        internal static string ToBase64Url(byte[] data) { return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
    }
}

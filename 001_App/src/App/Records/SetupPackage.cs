/*
 * Loads a setup package in one of three ways: from a user-chosen file, from a one-shot
 * installation folder under local app data, or from a bundled resource. It keeps either the
 * strictly decoded UTF-8 JSON text (Source) or the raw bytes as Base64, plus a lowercase SHA-256
 * digest of the bytes read. FromInstallation checks a small manifest, passes the installer path to
 * FromFile, compares digests and then deletes the folder. For cloud packages opened from a file,
 * SaveBack writes edited JSON back only while the file still hashes to the stored digest, and
 * afterwards adopts the new digest for the next save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using GardaTra.Windows;
using App.Text;

namespace App.Records {
    internal sealed class SetupPackage {
        /// <summary>
        /// Limit for files that are neither PTDF nor cloud packages (40 MiB); the two 96 MiB limits
        /// below cover packages and their JSON text.
        /// </summary>
        internal const int MaxFileBytes = 41943040;
        internal const int MaxJsonBytes = 100663296;
        internal const int MaxPackageBytes = 100663296;
        /// <summary>
        /// Set only by FromInstallation, from the manifest's engine field.
        /// </summary>
        internal bool IsPerUser;
        private string _sourcePath;
        /// <summary>
        /// Digest of the bytes last read or last saved; SaveBack compares the file on disk against
        /// it to detect outside changes.
        /// </summary>
        private string _sha256;
        /// <summary>
        /// Non-null only for cloud packages from FromFile, and cleared by FromInstallation, Clear
        /// and SetSaveBackAllowed(false).
        /// </summary>
        private string _writablePath;
        private bool _saveBackAllowed;
        internal string Source { get; private set; }
        internal string Base64 { get; private set; }
        internal string Name { get; private set; }
        internal bool IsPtdf { get; private set; }
        internal bool IsCloudPackage { get; private set; }
        internal bool CanSaveBack => _saveBackAllowed && IsCloudPackage && _writablePath != null;
        /// <summary>
        /// Stays true until SetSaveBackAllowed or Clear drops the content.
        /// </summary>
        internal bool Pending => Source != null || Base64 != null;
        private SetupPackage() { }
        /// <summary>
        /// Hands off the loaded content: Pending becomes false and the recent-documents path is
        /// dropped. The writable path is kept only when saving back stays allowed, so CanSaveBack
        /// can still hold afterwards.
        /// </summary>
        internal void SetSaveBackAllowed(bool allowed) {
            Source = null; Base64 = null; _sourcePath = null; _saveBackAllowed = allowed;
            if (!allowed) _writablePath = null;
        }
        /// <summary>
        /// The bundled package is marked PTDF but has no source path or writable path, so it is
        /// never added to recent documents and can never be saved back.
        /// </summary>
        internal static SetupPackage CreateBundled() {
            return new SetupPackage {
                Source = ResourceStrings.CachedString228() + Program.GetText(ResourceStrings.CachedString229(), ResourceStrings.CachedString230(), null) + ResourceStrings.CachedString231(),
                Name = ResourceStrings.CachedString232(), IsPtdf = true
            };
        }
        /// <summary>
        /// Rejects a path before touching the disk if it is blank, fails the pattern, has a colon
        /// after the drive position, contains a quote or NUL, or lacks an allowed suffix. Network
        /// and other non-fixed, non-removable drives are refused after the path is made absolute.
        /// </summary>
        internal static SetupPackage FromFile(string path) {
            if (string.IsNullOrWhiteSpace(path) || !Regex.IsMatch(path, ResourceStrings.CachedString233()) ||
                path.IndexOf(':', 2) >= 0 || path.IndexOfAny(new[] { '"', '\0' }) >= 0 ||
                !Array.Exists(AllowedSuffixes, delegate (string extension) { return path.EndsWith(extension, StringComparison.OrdinalIgnoreCase); })) {
                throw new ArgumentException(ResourceStrings.CachedString234());
            }
            string fullPath = Path.GetFullPath(path);
            DriveInfo drive = new DriveInfo(Path.GetPathRoot(fullPath));
            if (drive.DriveType != DriveType.Fixed && drive.DriveType != DriveType.Removable) throw new ArgumentException(ResourceStrings.CachedString235());
            bool ptdfPackage = fullPath.EndsWith(ResourceStrings.CachedString236(), StringComparison.OrdinalIgnoreCase) ||
                fullPath.EndsWith(ResourceStrings.CachedString237(), StringComparison.OrdinalIgnoreCase);
            bool cloudPackage = fullPath.EndsWith(ResourceStrings.CachedString238(), StringComparison.OrdinalIgnoreCase);
            byte[] bytes;
            using (PathGuard.Open(fullPath, true)) using (FileStream stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                // A file that is empty or over its type's limit is refused before any buffer is
                // allocated; the limits fit in an int, so the cast below cannot overflow.
                if (stream.Length <= 0 || stream.Length > (ptdfPackage ? MaxPackageBytes : cloudPackage ? MaxPackageBytes : MaxFileBytes)) throw new ArgumentException(ResourceStrings.CachedString239());
                bytes = new byte[(int)stream.Length];
                // Read loops until the buffer is full, because a single Read may return fewer
                // bytes; a zero return before then means the file shrank, so it throws.
                int offset = 0; while (offset < bytes.Length) { int read = stream.Read(bytes, offset, bytes.Length - offset); if (read == 0) throw new IOException(ResourceStrings.CachedString240()); offset += read; }
            }
            string source = null;
            if (ptdfPackage) {
                // The decoder throws on invalid UTF-8 rather than substituting characters; a
                // leading BOM is trimmed before parsing.
                source = new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
                Dictionary<string, object> root = new JavaScriptSerializer { MaxJsonLength = MaxJsonBytes, RecursionLimit = 128 }
                    .DeserializeObject(source) as Dictionary<string, object>; object type;
                // The JSON root must be an object whose type entry is one of two accepted strings;
                // arrays, scalars or other types are rejected.
                if (root == null || !root.TryGetValue(ResourceStrings.CachedString241(), out type) || type as string != ResourceStrings.CachedString242() && type as string != ResourceStrings.CachedString243())
                    throw new ArgumentException(ResourceStrings.CachedString244());
            }
            string digest;
            // Uses the same digest format as Hash, so FromInstallation and SaveBack can compare
            // the strings directly.
            using (SHA256 sha = SHA256.Create()) digest = BitConverter.ToString(sha.ComputeHash(bytes)).Replace(ResourceStrings.CachedString245(), ResourceStrings.CachedString34()).ToLowerInvariant();
            return new SetupPackage { Source = source, Base64 = ptdfPackage ? null : Convert.ToBase64String(bytes),
                Name = Path.GetFileName(fullPath), IsPtdf = ptdfPackage, IsCloudPackage = cloudPackage,
                _sourcePath = fullPath, _writablePath = cloudPackage ? fullPath : null, _sha256 = digest };
        }
        internal static SetupPackage FromInstallation(string id) {
            // The id must parse in one exact GUID format and format back to the identical string,
            // so case or brace variants are refused before the id becomes a directory name.
            Guid guid; if (!Guid.TryParseExact(id, ResourceStrings.CachedString246(), out guid) || guid.ToString(ResourceStrings.CachedString246()) != id) throw new ArgumentException(ResourceStrings.CachedString247());
            string local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ResourceStrings.CachedString51(), ResourceStrings.CachedString130(), ResourceStrings.CachedString248(), id);
            string manifestPath = Path.Combine(local, ResourceStrings.CachedString249());
            // Walks from the installation folder up to the root and refuses any level that is a
            // reparse point. File.GetAttributes throws if a level is missing.
            for (string walk = local; !string.IsNullOrEmpty(walk); walk = Path.GetDirectoryName(walk))
                if ((File.GetAttributes(walk) & FileAttributes.ReparsePoint) != 0) throw new ArgumentException(ResourceStrings.CachedString250());
            FileInfo file = new FileInfo(manifestPath);
            // The manifest must exist, be 2 to 4096 bytes, and not be a reparse point itself.
            if (!file.Exists || file.Length < 2 || file.Length > 4096 || (file.Attributes & FileAttributes.ReparsePoint) != 0) throw new ArgumentException(ResourceStrings.CachedString251());
            Dictionary<string, object> root = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(manifestPath, new UTF8Encoding(false, true)));
            string installer = TextHelpers.GetStringValue(root, ResourceStrings.CachedString252()), digest = TextHelpers.GetStringValue(root, ResourceStrings.CachedString253()), engine = TextHelpers.GetStringValue(root, ResourceStrings.CachedString254());
            string mode = TextHelpers.GetStringValue(root, ResourceStrings.CachedString255());
            // The installer entry must be a bare file name with no separators, colon, quote or
            // NUL, so Path.Combine keeps it inside the installation folder. The engine must be one
            // of three accepted values.
            if (mode != ResourceStrings.CachedString256() || string.IsNullOrEmpty(installer) || installer != Path.GetFileName(installer) || installer.IndexOfAny(new[] { '\\', '/', ':', '"', '\0' }) >= 0 || !Regex.IsMatch(digest, ResourceStrings.CachedString257()) || (engine != ResourceStrings.CachedString34() && engine != ResourceStrings.CachedString181() && engine != ResourceStrings.CachedString182())) throw new ArgumentException(ResourceStrings.CachedString251());
            string path = Path.Combine(local, installer); using (PathGuard.Open(path, false)) {}
            // FromFile repeats its own checks and hashes the bytes it actually read; on a mismatch
            // the loaded content is cleared before throwing.
            SetupPackage package = FromFile(path); if (package._sha256 != digest) { package.Clear(); throw new ArgumentException(ResourceStrings.CachedString258()); }
            package.IsPerUser = engine == ResourceStrings.CachedString182(); package._sourcePath = null; package._writablePath = null;
            // The folder is consumed once; Directory.Delete is not recursive and fails if other
            // files remain. Cleanup failures are only logged, so the package is still returned.
            try { File.Delete(path); File.Delete(manifestPath); Directory.Delete(local); } catch (Exception exception) { Logger.AppendLog(ResourceStrings.CachedString259(), exception); }
            return package;
        }
        internal void AddToRecentDocuments() {
            if (_sourcePath != null) TaskbarIntegration.AddToRecentDocs(_sourcePath);
        }
        /// <summary>
        /// FileShare.Delete lets other processes delete or rename the file while it is hashed; the
        /// result matches the digest format used in FromFile.
        /// </summary>
        private static string Hash(string path) {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace(ResourceStrings.CachedString245(), ResourceStrings.CachedString34()).ToLowerInvariant();
        }
        internal static byte[] EncodeUtf8Checked(string json) {
            // The character-count check is a cheap early reject. UTF-8 never uses fewer bytes than
            // UTF-16 code units, so a string over the limit in chars is also over it in bytes.
            if (json == null || json.Length > MaxJsonBytes) throw new ArgumentException(ResourceStrings.CachedString260());
            // The strict encoder throws on unpaired surrogates instead of writing replacement
            // bytes.
            byte[] bytes = new UTF8Encoding(false, true).GetBytes(json);
            if (bytes.Length > MaxJsonBytes) throw new ArgumentException(ResourceStrings.CachedString260());
            Dictionary<string, object> root = new JavaScriptSerializer { MaxJsonLength=MaxJsonBytes, RecursionLimit=128 }.DeserializeObject(json) as Dictionary<string, object>;
            object type, schema, raw, scripts;
            // Structural check: the root needs a matching type, a schema that is exactly the
            // integer 1 (a parsed 1.0 is not an int and fails), an object entry, and a scripts
            // array with at most 64 items.
            if(root==null||!root.TryGetValue(ResourceStrings.CachedString261(),out type)||Convert.ToString(type)!=ResourceStrings.CachedString262()||!root.TryGetValue(ResourceStrings.CachedString263(),out schema)||!(schema is int)||(int)schema!=1||!root.TryGetValue(ResourceStrings.CachedString197(),out raw)||!(raw is Dictionary<string, object>)||!root.TryGetValue(ResourceStrings.CachedString264(),out scripts)||!(scripts is object[])||((object[])scripts).Length>64) throw new ArgumentException(ResourceStrings.CachedString265());
            Dictionary<string, object> doc=(Dictionary<string,object>)raw; object field,body; if(!doc.TryGetValue(ResourceStrings.CachedString266(),out field)||Convert.ToString(field)!=ResourceStrings.CachedString51()||!doc.TryGetValue(ResourceStrings.CachedString267(),out body)||!(body is string)) throw new ArgumentException(ResourceStrings.CachedString268());
            return bytes;
        }
        /// <summary>
        /// Expected conditions return status strings: save-back not allowed, file read-only, or a
        /// conflict. Invalid JSON from EncodeUtf8Checked, and I/O failures, surface as exceptions.
        /// </summary>
        internal string SaveBack(string json) {
            if (!CanSaveBack) return ResourceStrings.CachedString269();
            byte[] bytes = EncodeUtf8Checked(json);
            string temp = null, backup = null;
            using (PathGuard.Open(_writablePath, true)) {
                if ((File.GetAttributes(_writablePath) & FileAttributes.ReadOnly) != 0) return ResourceStrings.CachedString270();
                // Optimistic concurrency: the file must still hold the content that was loaded or
                // last saved.
                if (Hash(_writablePath) != _sha256) return ResourceStrings.CachedString271();
                string dir = Path.GetDirectoryName(_writablePath), unique = Guid.NewGuid().ToString(ResourceStrings.CachedString56());
                temp = Path.Combine(dir, ResourceStrings.CachedString272() + unique + ResourceStrings.CachedString57());
                backup = Path.Combine(dir, ResourceStrings.CachedString272() + unique + ResourceStrings.CachedString273());
                try {
                    // CreateNew with a fresh GUID name never overwrites an existing file;
                    // write-through plus Flush(true) puts the bytes on disk before the swap.
                    using (var s = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.WriteThrough)) { s.Write(bytes, 0, bytes.Length); s.Flush(true); }
                    using (PathGuard.Open(_writablePath, true)) {
                        // Checked again immediately before File.Replace to narrow the gap in which
                        // another writer could slip in. The finally block removes the temp file on
                        // this return.
                        if (Hash(_writablePath) != _sha256) return ResourceStrings.CachedString271();
                        // File.Replace moves the temp file into place and keeps the previous
                        // content as the backup. Clearing temp stops the finally block from
                        // deleting anything.
                        File.Replace(temp, _writablePath, backup); temp = null;
                    }
                    // If the replaced content was not the expected one, another writer changed the
                    // file inside the gap. Their content is restored from the backup only if the
                    // file still holds exactly what was just written; otherwise the backup is left
                    // on disk.
                    if (Hash(backup) != _sha256) {
                        using (var sha = SHA256.Create()) {
                            string written = BitConverter.ToString(sha.ComputeHash(bytes)).Replace(ResourceStrings.CachedString245(), ResourceStrings.CachedString34()).ToLowerInvariant();
                            if (Hash(_writablePath) == written) { File.Replace(backup, _writablePath, null); backup = null; }
                        }
                        return ResourceStrings.CachedString271();
                    }
                    // The new digest becomes the baseline, so the next SaveBack compares against
                    // what this call wrote.
                    using (SHA256 sha = SHA256.Create()) _sha256 = BitConverter.ToString(sha.ComputeHash(bytes)).Replace(ResourceStrings.CachedString245(), ResourceStrings.CachedString34()).ToLowerInvariant();
                    File.Delete(backup); backup = null;
                    return ResourceStrings.CachedString274();
                } finally { if (temp != null && File.Exists(temp)) File.Delete(temp); }
            }
        }
        /// <summary>
        /// Drops content and paths and disallows save-back; Name, IsPtdf and IsCloudPackage keep
        /// their values.
        /// </summary>
        internal void Clear() { Source = null; Base64 = null; _sourcePath = null; _writablePath = null; _saveBackAllowed = false; }
        /// <summary>
        /// FromFile accepts a path only if it ends with one of these suffixes, compared
        /// case-insensitively.
        /// </summary>
        internal static readonly string[] AllowedSuffixes = {
            ResourceStrings.CachedString236(), ResourceStrings.CachedString238(), ResourceStrings.CachedString275(), ResourceStrings.CachedString276(), ResourceStrings.CachedString277(), ResourceStrings.CachedString278(),
            ResourceStrings.CachedString279(), ResourceStrings.CachedString280(), ResourceStrings.CachedString281(), ResourceStrings.CachedString282(), ResourceStrings.CachedString283(), ResourceStrings.CachedString284(),
            ResourceStrings.CachedString285(), ResourceStrings.CachedString286(), ResourceStrings.CachedString287(), ResourceStrings.CachedString288(), ResourceStrings.CachedString289(), ResourceStrings.CachedString290(),
            ResourceStrings.CachedString291(), ResourceStrings.CachedString292(), ResourceStrings.CachedString293(), ResourceStrings.CachedString294(), ResourceStrings.CachedString295(), ResourceStrings.CachedString296(),
            ResourceStrings.CachedString297(), ResourceStrings.CachedString298(), ResourceStrings.CachedString299(), ResourceStrings.CachedString300(), ResourceStrings.CachedString301(), ResourceStrings.CachedString302(),
            ResourceStrings.CachedString303(), ResourceStrings.CachedString304(), ResourceStrings.CachedString305(), ResourceStrings.CachedString306(), ResourceStrings.CachedString307(), ResourceStrings.CachedString308(),
            ResourceStrings.CachedString309(), ResourceStrings.CachedString310(), ResourceStrings.CachedString311(), ResourceStrings.CachedString312(), ResourceStrings.CachedString313(), ResourceStrings.CachedString314(),
            ResourceStrings.CachedString315(), ResourceStrings.CachedString316(), ResourceStrings.CachedString317(), ResourceStrings.CachedString318(), ResourceStrings.CachedString319(), ResourceStrings.CachedString320(),
            ResourceStrings.CachedString321(), ResourceStrings.CachedString322(), ResourceStrings.CachedString323(), ResourceStrings.CachedString324(), ResourceStrings.CachedString325(), ResourceStrings.CachedString326()
        };
    }
}

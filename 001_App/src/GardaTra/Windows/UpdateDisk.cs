/*
 * Manages the update folder under local application data. It loads and saves preferences as JSON
 * and deletes only files it recognizes as its own. Paths are checked for reparse points before
 * being read, written or deleted, and the folder check is repeated after the folder is created. A
 * preference write goes to a side file first and then replaces the real one.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using App;
using App.Records;
using App.Text;

namespace GardaTra.Windows
{
    // Update preferences and downloaded installers live in one local folder;
    // every path that passes through a reparse point is refused.
    internal sealed class UpdatePreferences
    {
        /// <summary>
        /// Time of the last metadata request, read by the once-a-day check throttle.
        /// </summary>
        public string lastAttempt { get; set; }
        /// <summary>
        /// issuedAt of the last accepted offer, passed to VerifyOffer as lastIssued.
        /// </summary>
        public string lastIssued { get; set; }
        /// <summary>
        /// Version already announced to subscribers.
        /// </summary>
        public string notifiedVersion { get; set; }
        /// <summary>
        /// True when the file is missing, unreadable or lacks this key.
        /// </summary>
        public bool automatic { get; set; } = true;
    }

    internal sealed class UpdateDisk
    {
        internal readonly string Folder;
        internal UpdateDisk(string root = null)
        {
            Folder = root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ResourceStrings.CachedString51(), ResourceStrings.CachedString130(), ResourceStrings.CachedText513());
        }

        internal static void RejectReparsePoints(string path)
        {
            // Walks from the full path up through each parent until GetDirectoryName returns null
            // at the root. Parts that do not exist yet are skipped, so a file that has not been
            // created can still be checked.
            for (string current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
                if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new UpdateException(ResourceStrings.CachedText497());
        }

        internal void EnsureFolder()
        {
            // Checked before creation and again after, so a folder that appears or changes in
            // between is still caught.
            RejectReparsePoints(Folder);
            Directory.CreateDirectory(Folder);
            RejectReparsePoints(Folder);
        }

        internal UpdatePreferences LoadPreferences()
        {
            try
            {
                string file = Path.Combine(Folder, ResourceStrings.CachedText514());
                RejectReparsePoints(file);
                // Files of 16384 bytes or more are ignored. A null result from the serializer, or
                // any exception, falls back to defaults.
                if (File.Exists(file) && new FileInfo(file).Length < 16384)
                    return UpdateVerifier.Json.Deserialize<UpdatePreferences>(File.ReadAllText(file)) ?? new UpdatePreferences();
            }
            catch (Exception exception) { Logger.AppendLog(ResourceStrings.CachedText515(), exception); }
            return new UpdatePreferences();
        }

        internal void SavePreferences(UpdatePreferences preferences)
        {
            this.EnsureFolder();
            string file = Path.Combine(Folder, ResourceStrings.CachedText514());
            string pending = file + ResourceStrings.CachedText516();
            RejectReparsePoints(file);
            RejectReparsePoints(pending);
            byte[] bytes = Encoding.UTF8.GetBytes(UpdateVerifier.Json.Serialize(preferences));
            // Writes to the pending file and flushes it to disk before swapping it in, so an
            // interrupted write leaves the old preferences intact.
            using (FileStream stream = new FileStream(pending, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            // File.Replace needs an existing destination, so the first save uses Move instead.
            if (File.Exists(file)) File.Replace(pending, file, null);
            else File.Move(pending, file);
        }

        internal bool IsOwnedFile(string path)
        {
            // A file is owned only if it sits directly in Folder, compared case-insensitively
            // after full-path normalization, and its name matches the owned pattern. Files in
            // subfolders never count.
            return string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)), Path.GetFullPath(Folder), StringComparison.OrdinalIgnoreCase) && Regex.IsMatch(Path.GetFileName(path), ResourceStrings.CachedText517());
        }

        internal void DeleteOwnedFile(string path)
        {
            if (path == null || !IsOwnedFile(path)) return;
            // Failures are logged, not thrown, so cleanup cannot replace the caller's own
            // exception.
            try { RejectReparsePoints(path); File.Delete(path); }
            catch (Exception exception) { Logger.AppendLog(ResourceStrings.CachedText518(), exception); }
        }

        // Owned files older than seven days are removed; anything else in the
        // folder is left alone.
        internal void DeleteStaleFiles()
        {
            if (!Directory.Exists(Folder)) return;
            RejectReparsePoints(Folder);
            foreach (string path in Directory.GetFiles(Folder, ResourceStrings.CachedText519()))
            {
                // For example, an owned file last written 8 days ago is deleted, while one written
                // 6 days ago stays.
                if (IsOwnedFile(path) && File.GetLastWriteTimeUtc(path) < DateTime.UtcNow.AddDays(-7))
                    DeleteOwnedFile(path);
            }
        }
    }
}

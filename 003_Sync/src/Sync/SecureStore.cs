/*
 * Keeps one per-user storage root and the files inside it. The constructor locks the root down to
 * the current user and creates the data and entry folders, so every instance method depends on it
 * having run. Each write goes to a uniquely named temporary file that is flushed to disk and then
 * swapped into place, keeping the old copy as a backup. The sync state is JSON with a backup
 * fallback on load, and the credentials are encrypted with DPAPI for the current user. Content
 * files are staged under GUID keys, and a SHA-256 hash is computed for each one.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using CloudSync;
using EncodedStringTables;

namespace Sync
{
    internal sealed class SecureStore
    {
        /// <summary>
        /// All three are set once in the constructor; the other two lie directly under
        /// RootDirectory.
        /// </summary>
        internal readonly string RootDirectory, DataDirectory, EntryDirectory;

        internal SecureStore(string root)
        {
            RootDirectory = Path.GetFullPath(root);
            Directory.CreateDirectory(RootDirectory);
            // The root is created first and then refused if it is a reparse point, such as a
            // junction or symbolic link.
            if ((File.GetAttributes(RootDirectory) & FileAttributes.ReparsePoint) != 0)
                throw new ServiceException(EncodedStringTable.BD(), 0, 0);
            try {
            var acl = new DirectorySecurity();
            // Inherited rules are removed and not copied, so the single rule added below is the
            // only access.
            acl.SetAccessRuleProtection(true, false);
            acl.SetOwner(WindowsIdentity.GetCurrent().User);
            acl.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User,
                FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            Directory.SetAccessControl(RootDirectory, acl);
            // Mono has no Windows identities or ACLs; owner-only mode 700 gives the same access.
            } catch (NotImplementedException) { if (chmod(RootDirectory, 448) != 0) throw; }
            DataDirectory = Path.Combine(RootDirectory, EncodedStringTable.br());
            EntryDirectory = Path.Combine(RootDirectory, EncodedStringTable.bS());
            // The subfolders are created after the ACL is set, so they inherit the owner-only
            // rule.
            Directory.CreateDirectory(DataDirectory);
            Directory.CreateDirectory(EntryDirectory);
        }

        [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
        private static extern int chmod(string path, int mode);

        internal static void WriteFile(string path, byte[] bytes)
        {
            WriteFile(path, bytes, path + EncodedStringTable.bs());
        }

        private static void WriteFile(string path, byte[] bytes, string backup)
        {
            // The GUID suffix together with CreateNew means the temporary file never reuses an
            // existing file.
            var temp = path + EncodedStringTable.bT() + Utilities.NewGuidString();
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 8192,
                FileOptions.WriteThrough))
            {
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) pushes the data to disk before the swap, so the destination never
                // holds a partial write.
                stream.Flush(true);
            }
            // File.Replace needs an existing destination, so a first write uses Move. A null
            // backup keeps no old copy.
            if (File.Exists(path)) File.Replace(temp, path, backup, true);
            else File.Move(temp, path);
        }

        internal void SaveDocument(SyncState s)
        {
            WriteFile(Path.Combine(RootDirectory, EncodedStringTable.bt()), Encoding.UTF8.GetBytes(Utilities.SerializeJson(s)));
        }

        /// <summary>
        /// The first write moves the old primary into the backup. The second write then overwrites
        /// the backup with the new bytes, so both files end up equal.
        /// </summary>
        internal void SaveDocumentAndBackup(SyncState s)
        {
            var bytes = Encoding.UTF8.GetBytes(Utilities.SerializeJson(s));
            var primary = Path.Combine(RootDirectory, EncodedStringTable.bt());
            WriteFile(primary, bytes, primary + EncodedStringTable.bs());
            WriteFile(primary + EncodedStringTable.bs(), bytes, null);
        }

        internal SyncState LoadDocument()
        {
            var primary = Path.Combine(RootDirectory, EncodedStringTable.bt());
            // A missing primary returns null even if a backup exists.
            if (!File.Exists(primary)) return null;
            foreach (var file in new[] { primary, primary + EncodedStringTable.bs() })
            {
                string json;
                System.Collections.Generic.Dictionary<string, object> envelope;
                try
                {
                    json = File.ReadAllText(file, Encoding.UTF8);
                    envelope = Utilities.DeserializeJson<System.Collections.Generic.Dictionary<string, object>>(json);
                }
                catch { continue; }
                // The schema may deserialize as int or long. A schema above 2 throws at once
                // rather than falling back to the backup.
                if (envelope != null && envelope.TryGetValue(EncodedStringTable.bA(), out var schema) &&
                    ((schema is int i && i > 2) || schema is long k && k > 2))
                    throw new ServiceException(EncodedStringTable.bU(), 0, 0);
                SyncState s;
                try { s = Utilities.DeserializeJson<SyncState>(json); }
                catch { continue; }
                // A valid document has schema 1 or 2 and non-null nodes and operations. A document
                // loaded from the backup is flagged applyingRemote.
                if (s != null && (s.schema == 1 || s.schema == 2) && s.nodes != null && s.operations != null)
                {
                    if (file != primary) s.applyingRemote = true;
                    return s;
                }
            }
            // Reached when neither file reads, parses and validates.
            throw new ServiceException(EncodedStringTable.bu(), 0, 0);
        }

        internal void SaveSecrets(Credentials s)
        {
            var bytes = Encoding.UTF8.GetBytes(Utilities.SerializeJson(s));
            try {
                // Protected with CurrentUser scope and bv() as entropy, so LoadSecrets must pass
                // the same entropy. The plaintext bytes are zeroed even if the write fails.
                WriteFile(Path.Combine(RootDirectory, EncodedStringTable.bV()), System.Security.Cryptography.ProtectedData
                    .Protect(bytes, Encoding.UTF8.GetBytes(EncodedStringTable.bv()),
                        System.Security.Cryptography.DataProtectionScope.CurrentUser));
            } finally { Array.Clear(bytes, 0, bytes.Length); }
        }

        internal Credentials LoadSecrets()
        {
            var p = Path.Combine(RootDirectory, EncodedStringTable.bV());
            if (!File.Exists(p)) return null;
            byte[] plain = null;
            try { plain = System.Security.Cryptography.ProtectedData
                    .Unprotect(File.ReadAllBytes(p), Encoding.UTF8.GetBytes(EncodedStringTable.bv()),
                        System.Security.Cryptography.DataProtectionScope.CurrentUser);
                // A missing file returns null. Any decryption or parse failure becomes one
                // ServiceException, and the decrypted buffer is cleared in every case.
                return Utilities.DeserializeJson<Credentials>(Encoding.UTF8.GetString(plain)); }
            catch { throw new ServiceException(EncodedStringTable.bW(), 0, 0); }
            finally { if (plain != null) Array.Clear(plain, 0, plain.Length); }
        }

        internal void DeleteSecretFiles()
        {
            foreach (var name in new[] { EncodedStringTable.bV(), EncodedStringTable.bw() })
            {
                var p = Path.Combine(RootDirectory, name);
                // Files that are absent are skipped, so repeated calls do not throw.
                if (File.Exists(p)) File.Delete(p);
            }
        }

        internal string ResolveEntryPath(string id, string etag)
        {
            // Both parts are length-checked and must be bare names with no path parts before they
            // join into a file name under the entry folder.
            if (!Utilities.IsWellFormedId(id, 32) || !Utilities.IsWellFormedId(etag, 64)
                || id != Path.GetFileName(id) || etag != Path.GetFileName(etag)) throw new ServiceException(EncodedStringTable.bX(), 0, 0);
            return Path.Combine(EntryDirectory, id + EncodedStringTable.Be() + etag + EncodedStringTable.bx());
        }

        internal string StoreFile(string source, out string hash)
        {
            using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
                return StoreStream(input, Path.GetFileName(source), out hash);
        }

        internal string StoreStream(Stream source, string name, out string hash)
        {
            // The stream must be readable and seekable but not writable, and the name must be a
            // bare, valid file name.
            if (source == null || !source.CanRead || !source.CanSeek || source.CanWrite || string.IsNullOrEmpty(name)
                || name != Path.GetFileName(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new ServiceException(EncodedStringTable.bY(), 0, 0);
            // A name ending in by() may grow up to MaxSessionBytes, and every other name is capped
            // at MaxPayloadBytes.
            var limit = name.EndsWith(EncodedStringTable.by(), StringComparison.OrdinalIgnoreCase) ? Utilities.MaxSessionBytes : Utilities.MaxPayloadBytes;
            if (source.Length > limit) throw new ServiceException(EncodedStringTable.bZ(), 0, 0);
            // The position is rewound so that the whole stream is copied, whatever has already
            // been read.
            source.Position = 0;
            var key = Utilities.NewGuidString() + EncodedStringTable.bx();
            var temp = Path.Combine(DataDirectory, key);
            using (var stage = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024,
                FileOptions.WriteThrough))
            {
                source.CopyTo(stage);
                stage.Flush(true);
            }
            // The hash is taken from the staged copy on disk. The returned key is what
            // GetStoredPath accepts later.
            hash = Utilities.ComputeFileSha256Hex(temp);
            return key;
        }

        internal string GetStoredPath(string key)
        {
            // The key must be a bare file name that matches the bz() pattern before it is joined
            // to DataDirectory.
            if (key == null || key != Path.GetFileName(key) || !System.Text.RegularExpressions.Regex.IsMatch(key, EncodedStringTable.bz()))
                throw new ServiceException(EncodedStringTable.CA(), 0, 0);
            return Path.Combine(DataDirectory, key);
        }
    }
}

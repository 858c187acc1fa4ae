using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CloudSync;
using EncodedStringTables;

namespace Sync
{
    /// <summary>
    /// Self-checks of the storage layer against what SafeFileOps and SecureStore promise: path
    /// confinement, name sanitizing, the remote index, atomic writes with backup, state and secret
    /// round trips, and sync-root preparation. Exit code 0 when every check passes, 1 at the first
    /// failure (its name goes to standard error).
    /// </summary>
    internal static class StorageContractChecks
    {
        internal static void Check(bool condition, string name)
        {
            if (!condition) throw new InvalidOperationException(name);
        }

        private static bool Fails(Action action, string description = null)
        {
            try { action(); return false; }
            catch (ServiceException error) { return description == null || error.description == description; }
        }

        private static int Run(string name, Action<string> checks)
        {
            var work = Path.Combine(Path.GetTempPath(), name + Guid.NewGuid().ToString("N"));
            try
            {
                checks(work);
                return 0;
            }
            catch (Exception error)
            {
                Console.Error.WriteLine("Storage: " + error.GetType().Name + ":" + error.Message);
                return 1;
            }
            finally
            {
                try { if (Directory.Exists(work)) Directory.Delete(work, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        internal static int RunContractChecks()
        {
            return Run("contract", work =>
            {
                var root = Path.Combine(work, EncodedStringTable.CF());
                // Rooted paths, colons and escapes by dot components never resolve under the root.
                foreach (var outside in new[] { Path.GetFullPath(work), "a:b", Path.Combine("..", "x") })
                    Check(Fails(() => SafeFileOps.CombineUnderRoot(root, outside)), "combine_confined");
                // A regular file has one link and no reparse or recall attributes.
                Check(SafeFileOps.IsValidRegularFile(32u, 0u, 1u, new string('1', 24), new string('1', 24)) && !SafeFileOps.IsValidRegularFile(32u, 0u, 2u, new string('1', 24), new string('1', 24)) &&
                    !SafeFileOps.IsValidRegularFile(1056u, 0u, 1u, new string('1', 24), new string('1', 24)), "regular_file_rule");
                // A name that only lost trailing dots and spaces still gets the id suffix, so two
                // remote names never collapse into one local name.
                var id = Utilities.NewGuidString();
                Check(SafeFileOps.SanitizeFileName("report. ", id) == SafeFileOps.AppendNameSuffix("report", id.Substring(0, 8)), "sanitize_suffix");
                // Over 180 characters the name is cut to 160 with its extension kept: 196 + 4 becomes 156 + 4.
                Check(SafeFileOps.SanitizeFileName(new string('x', 196) + ".pdf", id) == SafeFileOps.AppendNameSuffix(new string('x', 156) + ".pdf", id.Substring(0, 8)), "sanitize_length");
                // The remote index resolves parents and gives the second of two names that differ
                // only in case the id suffix; a parent loop is refused.
                var etag = Utilities.ComputeSha256Hex(Encoding.UTF8.GetBytes(id));
                var folder = new RemoteItem { id = Utilities.NewGuidString(), name = "Folder", kind = EncodedStringTable.bh(), etag = etag };
                var first = new RemoteItem { id = Utilities.NewGuidString(), parentId = folder.id, name = "a.txt", kind = EncodedStringTable.bi(), etag = etag };
                var second = new RemoteItem { id = Utilities.NewGuidString(), parentId = folder.id, name = "A.txt", kind = EncodedStringTable.bi(), etag = etag };
                var index = SafeFileOps.IndexRemoteItems(new List<RemoteItem> { folder, first, second });
                Check(index.Count == 3 && index.Values.Distinct(StringComparer.OrdinalIgnoreCase).Count() == 3 && index[first.id].StartsWith(index[folder.id] + EncodedStringTable.av(), StringComparison.Ordinal), "remote_index");
                folder.parentId = first.id; first.kind = EncodedStringTable.bh();
                Check(Fails(() => SafeFileOps.IndexRemoteItems(new List<RemoteItem> { folder, first })), "remote_index_loop");

                var store = new SecureStore(Path.Combine(work, EncodedStringTable.Bc()));
                // Each write replaces the file whole and keeps the previous contents as the
                // backup; no temporary file is left behind.
                var file = Path.Combine(store.RootDirectory, "check");
                SecureStore.WriteFile(file, new byte[] { 1 });
                SecureStore.WriteFile(file, new byte[] { 2 });
                Check(File.ReadAllBytes(file).SequenceEqual(new byte[] { 2 }) && File.ReadAllBytes(file + EncodedStringTable.bs()).SequenceEqual(new byte[] { 1 }) &&
                    Directory.GetFiles(store.RootDirectory).Length == 2, "atomic_write_backup");
                // No document yet reads as null; a saved one comes back; a damaged primary falls
                // back to the backup, which is marked as arriving from remote.
                Check(store.LoadDocument() == null, "document_absent");
                var state = new SyncState { accountId = id, root = root };
                store.SaveDocumentAndBackup(state);
                Check(store.LoadDocument().accountId == id && !store.LoadDocument().applyingRemote, "document_round_trip");
                File.WriteAllText(Path.Combine(store.RootDirectory, EncodedStringTable.bt()), "{");
                var recovered = store.LoadDocument();
                Check(recovered.accountId == id && recovered.applyingRemote, "document_backup_fallback");
                // A newer schema in either copy stops loading instead of being read as an older one.
                File.WriteAllText(Path.Combine(store.RootDirectory, EncodedStringTable.bt()), Utilities.SerializeJson(new Dictionary<string, object> { { EncodedStringTable.bA(), 3 } }));
                Check(Fails(() => store.LoadDocument(), EncodedStringTable.bU()), "document_newer_schema");
                // Secrets are stored encrypted, read back, and deleted with DeleteSecretFiles.
                var secrets = new Credentials { accountId = id, accessToken = Utilities.NewGuidString() + Utilities.NewGuidString() };
                store.SaveSecrets(secrets);
                Check(!Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(store.RootDirectory, EncodedStringTable.bV()))).Contains(secrets.accessToken) &&
                    store.LoadSecrets().accessToken == secrets.accessToken, "secrets_encrypted");
                store.DeleteSecretFiles();
                Check(store.LoadSecrets() == null, "secrets_deleted");
                // Stored bodies keep their bytes and hash; writable streams and path-like keys are
                // refused.
                string hash;
                var key = store.StoreStream(new MemoryStream(Encoding.UTF8.GetBytes(id), false), "body", out hash);
                Check(hash == Utilities.ComputeSha256Hex(Encoding.UTF8.GetBytes(id)) && File.ReadAllText(store.GetStoredPath(key)) == id, "stored_body");
                Check(Fails(() => store.StoreStream(new MemoryStream(), "body", out hash), EncodedStringTable.bY()) && Fails(() => store.GetStoredPath(Path.Combine("..", key)), EncodedStringTable.CA()), "stored_body_refusals");

                // A new sync root must be empty; it gets the marker, and the marker then blocks
                // adopting the folder as a fresh root again.
                Directory.CreateDirectory(root);
                SafeFileOps.PrepareRoot(state, true, null);
                Check(File.Exists(Path.Combine(root, EncodedStringTable.Bk())) && state.rootToken != null, "root_marker");
                SafeFileOps.PrepareRoot(state, false, null);
                Check(Fails(() => SafeFileOps.PrepareRoot(new SyncState { accountId = id, root = root }, true, null), EncodedStringTable.Bq()), "root_not_adopted_twice");
                // Enumeration hides the marker and reports each entry with its file identity.
                File.WriteAllText(Path.Combine(root, "a.txt"), id);
                var entries = SafeFileOps.EnumerateEntries(root, null);
                Check(entries.Count == 1 && entries[0].LeafName == "a.txt" && entries[0].Size == id.Length && entries[0].FileId.Length == 24 &&
                    entries[0].FileId == SafeFileOps.ReadFileIdentity(Path.Combine(root, "a.txt")), "enumerate_entries");
            });
        }

        /// <summary>
        /// The same root preparation, enumeration and store round trip with paths over 260
        /// characters.
        /// </summary>
        internal static int RunLongPathTest()
        {
            return Run("longpath", work =>
            {
                var root = Path.Combine(work, new string('r', 100), new string('s', 100), new string('t', 100), EncodedStringTable.CF());
                Check(root.Length > 260, "long_root");
                var store = new SecureStore(Path.Combine(root + "store", new string('t', 100)));
                var state = new SyncState { accountId = Utilities.NewGuidString(), root = root };
                store.SaveDocumentAndBackup(state);
                Check(store.LoadDocument().root == root, "long_store");
                Directory.CreateDirectory(root);
                SafeFileOps.PrepareRoot(state, true, null);
                var relative = Path.Combine(new string('u', 100), new string('v', 100) + ".txt");
                var full = SafeFileOps.CombineUnderRoot(root, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(full));
                File.WriteAllText(full, state.accountId);
                var entries = SafeFileOps.EnumerateEntries(root, null);
                Check(entries.Count == 2 && entries.Any(entry => !entry.IsFolder && entry.Size == state.accountId.Length && entry.FileId.Length == 24), "long_enumerate");
            });
        }
    }
}

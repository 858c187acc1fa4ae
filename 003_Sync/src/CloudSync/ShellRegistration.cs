/*
 * Registers a per-user shell namespace entry and a desktop shortcut for a sync root, and can undo
 * both. Install captures every registry value and any existing shortcut it will touch, and saves
 * that record before changing anything. It then writes the values and the shortcut, and marks the
 * record done. If any step fails, it uses the captured state to roll back. The saved record's
 * status drives later calls. A pending record left by a crash is rolled back on the next install
 * or uninstall, and a completed one is removed by uninstall. CleanupStaleFolders runs uninstall
 * over every record found under a folder.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Net.Http;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Security.Principal;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Linq;
using EncodedStringTables;
using Sync;

namespace CloudSync
{
    static partial class ShellRegistration
    {
        [DllImport("shell32.dll", EntryPoint = "SHChangeNotify")] private static extern void SHChangeNotify(uint eventId, uint flags, IntPtr item1, IntPtr item2);
        /// <summary>
        /// The owner SID is part of the install-id hash and is checked again in ValidateRecord, so
        /// records from another user are rejected.
        /// </summary>
        static string Owner { get { return Core.InstallConstants.UserSid; } }
        /// <summary>
        /// The view follows the operating system's bitness, not the process's, so a 32-bit process
        /// still reads and writes the native 64-bit hive. Callers must dispose the returned key.
        /// </summary>
        static RegistryKey User { get { return RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32); } }
        /// <summary>
        /// Hashes the owner, account and upper-cased full root path with SHA-256 and turns the
        /// first 16 bytes into a GUID string. The same user, account and folder, in any letter
        /// case, always give the same id. This lets ValidateRecord recompute and compare it.
        /// </summary>
        static string ComputeInstallId(string root, string account) { byte[] hash; using (var sha = SHA256.Create()) hash = sha.ComputeHash(Encoding.UTF8.GetBytes(EncodedStringTable.ah() + Owner + EncodedStringTable.aI() + account + EncodedStringTable.aI() + Path.GetFullPath(root).ToUpperInvariant())); var bytes = new byte[16]; Array.Copy(hash, bytes, 16); return new Guid(bytes).ToString(EncodedStringTable.ai()).ToUpperInvariant(); }
        static RegistryEntry CreateEntry(string key, string name, string kind, object expected) => new RegistryEntry { Key = key, Name = name, Kind = kind, expected = expected };
        /// <summary>
        /// Builds the fixed set of 12 values for one install, all under a class key and a namespace
        /// key derived from the install id. ValidateRecord depends on exactly this count and these
        /// key and name pairs, so adding or removing an entry changes what every saved record must
        /// contain.
        /// </summary>
        static List<RegistryEntry> BuildEntries(InstallRecord record, InstallOptions options) { string classKey = options.RegistryRoot + EncodedStringTable.aJ() + record.InstallId, namespaceKey = options.RegistryRoot + EncodedStringTable.aj(); return new List<RegistryEntry> { CreateEntry(classKey, EncodedStringTable.T(), EncodedStringTable.aK(), EncodedStringTable.ak()), CreateEntry(classKey + EncodedStringTable.aL(), EncodedStringTable.T(), EncodedStringTable.aK(), EncodedStringTable.al() + record.IconPath + EncodedStringTable.aM()), CreateEntry(classKey, EncodedStringTable.am(), EncodedStringTable.aN(), 1), CreateEntry(classKey, EncodedStringTable.an(), EncodedStringTable.aN(), 66), CreateEntry(classKey + EncodedStringTable.aO(), EncodedStringTable.T(), EncodedStringTable.ao(), EncodedStringTable.aP()), CreateEntry(classKey + EncodedStringTable.ap(), EncodedStringTable.aQ(), EncodedStringTable.aK(), EncodedStringTable.aq()), CreateEntry(classKey + EncodedStringTable.aR(), EncodedStringTable.ar(), EncodedStringTable.aN(), 17), CreateEntry(classKey + EncodedStringTable.aR(), EncodedStringTable.aS(), EncodedStringTable.aK(), record.RootPath), CreateEntry(classKey + EncodedStringTable.@as(), EncodedStringTable.aT(), EncodedStringTable.aN(), 40), CreateEntry(classKey + EncodedStringTable.@as(), EncodedStringTable.ar(), EncodedStringTable.aN(), -260046771), CreateEntry(namespaceKey + EncodedStringTable.at() + record.InstallId, EncodedStringTable.T(), EncodedStringTable.aK(), EncodedStringTable.ak()), CreateEntry(namespaceKey + EncodedStringTable.aU(), record.InstallId, EncodedStringTable.aN(), 1) }; }
        /// <summary>
        /// With prior false, checks that the live value has the kind and text this install writes.
        /// With prior true, checks that it still equals the captured pre-install state, where an
        /// entry that did not exist must still be absent. Values are compared as invariant-culture
        /// strings, so a DWORD 1 matches an expected int 1.
        /// </summary>
        static bool ValueMatches(RegistryKey root, RegistryEntry entry, bool prior) { using (var key = root.OpenSubKey(entry.Key)) { object value = key == null ? null : key.GetValue(entry.Name, null, RegistryValueOptions.DoNotExpandEnvironmentNames); if (prior && !entry.existed) return value == null; return value != null && key.GetValueKind(entry.Name).ToString() == (prior ? entry.priorKind : entry.Kind) && string.Equals(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), Convert.ToString(prior ? entry.prior : entry.expected, System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal); } }
        /// <summary>
        /// Rejects any record that does not exactly fit what this user and root would produce. The
        /// schema, product, owner and recomputed id must agree. There must be 12 distinct key and
        /// name pairs, each matching BuildEntries, with prior kinds limited to three kinds. Any
        /// shortcut must sit directly in the shortcut folder under one of the two allowed names.
        /// Every restore and uninstall path calls it first, so a tampered or foreign record throws
        /// before anything is deleted or written.
        /// </summary>
        static void ValidateRecord(InstallRecord record, InstallOptions options) { if (record == null || record.schema != 1 || record.product != EncodedStringTable.au() || record.owner != Owner || string.IsNullOrEmpty(record.RootPath) || string.IsNullOrEmpty(record.account) || record.InstallId != ComputeInstallId(record.RootPath, record.account) || record.values == null || record.values.Count != 12) throw new ServiceException(EncodedStringTable.aV()); var expectedEntries = BuildEntries(record, options); if (record.values.Select(e => e.Key + EncodedStringTable.aI() + e.Name).Distinct(StringComparer.Ordinal).Count() != 12) throw new ServiceException(EncodedStringTable.aV()); foreach (var entry in record.values) { var match = expectedEntries.SingleOrDefault(e => e.Key == entry.Key && e.Name == entry.Name); if (match == null || entry.Kind != match.Kind || Convert.ToString(entry.expected) != Convert.ToString(match.expected) || entry.existed && !new[] { EncodedStringTable.aK(), EncodedStringTable.ao(), EncodedStringTable.aN() }.Contains(entry.priorKind)) throw new ServiceException(EncodedStringTable.aV()); } if (record.shortcut != null) { var folder = Path.GetFullPath(options.ShortcutFolder).TrimEnd('\\') + EncodedStringTable.av(); var fileName = Path.GetFileName(record.shortcut); if (!Path.GetFullPath(record.shortcut).StartsWith(folder, StringComparison.OrdinalIgnoreCase) || !string.Equals(Path.GetDirectoryName(record.shortcut).TrimEnd('\\'), options.ShortcutFolder.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) || fileName != EncodedStringTable.aW() && fileName != EncodedStringTable.aw() + record.InstallId.Substring(1, 8) + EncodedStringTable.aX()) throw new ServiceException(EncodedStringTable.aV()); } }
        static void SaveRecord(string path, InstallRecord record) => SecureStore.WriteFile(path, Encoding.UTF8.GetBytes(Utilities.SerializeJson(record)));
        /// <summary>
        /// Walks upward from keyPath, deleting each key that has no values and no subkeys. It stops
        /// at the first key that is missing or non-empty, or once the path leaves the install's
        /// class-key subtree and is not the second install-specific key. This keeps it from
        /// deleting shared parent keys.
        /// </summary>
        static void DeleteEmptyKeys(RegistryKey root, string keyPath, InstallRecord record, InstallOptions options) { for (string classKey = options.RegistryRoot + EncodedStringTable.aJ() + record.InstallId, otherKey = options.RegistryRoot + EncodedStringTable.ax() + record.InstallId; keyPath == otherKey || (keyPath == classKey || keyPath.StartsWith(classKey + EncodedStringTable.av(), StringComparison.Ordinal)); keyPath = keyPath.Substring(0, keyPath.LastIndexOf('\\'))) { using (var key = root.OpenSubKey(keyPath)) { if (key == null || key.ValueCount != 0 || key.SubKeyCount != 0) break; } root.DeleteSubKey(keyPath, false); } }
        /// <summary>
        /// Only values still equal to what the install wrote are reverted, so later edits by others
        /// are left alone. Values that existed are rewritten with their captured kind, with the
        /// DWORD kind converted back to int because the prior value round-trips through JSON. New
        /// values are deleted. The shortcut is restored or removed only if its hash still matches
        /// the file this install created.
        /// </summary>
        static void RestorePriorState(InstallRecord record, InstallOptions options) { ValidateRecord(record, options); using (var root = User) foreach (var entry in record.values) if (ValueMatches(root, entry, false)) { using (var key = root.CreateSubKey(entry.Key)) if (entry.existed) key.SetValue(entry.Name, entry.priorKind == EncodedStringTable.aN() ? (object)Convert.ToInt32(entry.prior) : Convert.ToString(entry.prior), (RegistryValueKind)Enum.Parse(typeof(RegistryValueKind), entry.priorKind)); else key.DeleteValue(entry.Name, false); DeleteEmptyKeys(root, entry.Key, record, options); } if (record.shortcut != null && File.Exists(record.shortcut) && Utilities.ComputeFileSha256Hex(record.shortcut) == record.shortcutHash) { if (record.priorShortcut != null) File.WriteAllBytes(record.shortcut, Convert.FromBase64String(record.priorShortcut)); else File.Delete(record.shortcut); } }
        static void InstallCore(SecureStore store, SyncState state, string iconPath, InstallOptions options, string language = null) {
            // Both the sync root and the icon file must already exist, since the registry entries
            // and the shortcut point at them.
            if (!Directory.Exists(state.root) || !File.Exists(iconPath)) throw new ServiceException(EncodedStringTable.aY());
            var recordPath = Path.Combine(store.RootDirectory, EncodedStringTable.ay());
            // A record still in the pending status means an earlier install stopped midway, so its
            // changes are rolled back and marked as rolled back before a fresh install starts.
            if (File.Exists(recordPath)) { var previous = Utilities.DeserializeJson<InstallRecord>(File.ReadAllText(recordPath, Encoding.UTF8)); ValidateRecord(previous, options); if (previous.status == EncodedStringTable.aZ()) { RestorePriorState(previous, options); previous.status = EncodedStringTable.az(); SaveRecord(recordPath, previous); } }
            InstallRecord record = new InstallRecord { schema = 1, product = EncodedStringTable.au(), owner = Owner, RootPath = Path.GetFullPath(state.root).TrimEnd('\\'), account = state.accountId, IconPath = Path.GetFullPath(iconPath), status = EncodedStringTable.aZ() };
            record.InstallId = ComputeInstallId(record.RootPath, record.account); record.values = BuildEntries(record, options);
            // Captures the pre-install state of each value. A value that already exists with
            // different content aborts the install rather than being overwritten. Absent values
            // get a placeholder kind and existed false.
            using (var root = User) foreach (var entry in record.values) { using (var key = root.OpenSubKey(entry.Key)) { object value = key == null ? null : key.GetValue(entry.Name, null, RegistryValueOptions.DoNotExpandEnvironmentNames); if (value != null && !ValueMatches(root, entry, false)) throw new ServiceException(EncodedStringTable.BA()); entry.existed = value != null; entry.prior = value; entry.priorKind = value == null ? EncodedStringTable.aK() : key.GetValueKind(entry.Name).ToString(); } }
            Directory.CreateDirectory(options.ShortcutFolder);
            var shortcutPath = Path.Combine(options.ShortcutFolder, EncodedStringTable.aW());
            // Falls back to a second name built from eight characters of the install id when the
            // default name is taken by a link to somewhere else. If that name is also taken by a
            // foreign link, the next line aborts.
            if (File.Exists(shortcutPath) && !IsShortcutTo(shortcutPath, record.RootPath)) shortcutPath = Path.Combine(options.ShortcutFolder, EncodedStringTable.aw() + record.InstallId.Substring(1, 8) + EncodedStringTable.aX());
            if (File.Exists(shortcutPath) && !IsShortcutTo(shortcutPath, record.RootPath)) throw new ServiceException(EncodedStringTable.Ba());
            record.shortcut = shortcutPath;
            // An existing shortcut to the same root is kept as base64 with its hash, so rollback
            // can put it back. The 1 MiB limit bounds how much goes into the record.
            if (File.Exists(shortcutPath)) { if (new FileInfo(shortcutPath).Length > 1048576) throw new ServiceException(EncodedStringTable.Ba()); record.priorShortcut = Convert.ToBase64String(File.ReadAllBytes(shortcutPath)); record.priorShortcutHash = Utilities.ComputeFileSha256Hex(shortcutPath); }
            var tempPath = Path.Combine(store.RootDirectory, EncodedStringTable.BB() + Utilities.NewGuidString() + EncodedStringTable.aX());
            // The shortcut is first built in the store directory so its hash can be recorded
            // before the real one is touched.
            CreateShortcut(tempPath, record.RootPath, record.IconPath, language);
            record.shortcutHash = Utilities.ComputeFileSha256Hex(tempPath);
            // The record is saved in pending status before any registry or file change. A crash
            // after this point leaves enough on disk for the next install or uninstall to roll
            // back.
            SaveRecord(recordPath, record);
            // Each value must still be in its captured state right before it is written, and the
            // shortcut path must still hold exactly what was captured. Otherwise another writer
            // raced in and the install aborts. Any failure rolls back, saves the rolled-back
            // status and rethrows. The temporary shortcut is always deleted.
            try { using (var root = User) foreach (var entry in record.values) { if (!ValueMatches(root, entry, true)) throw new ServiceException(EncodedStringTable.BA()); using (var key = root.CreateSubKey(entry.Key)) key.SetValue(entry.Name, entry.expected, (RegistryValueKind)Enum.Parse(typeof(RegistryValueKind), entry.Kind)); } if (File.Exists(shortcutPath) ? record.priorShortcutHash == null || Utilities.ComputeFileSha256Hex(shortcutPath) != record.priorShortcutHash : record.priorShortcutHash != null) throw new ServiceException(EncodedStringTable.Ba()); File.Copy(tempPath, shortcutPath, true); record.status = EncodedStringTable.Bb(); SaveRecord(recordPath, record); } catch { RestorePriorState(record, options); record.status = EncodedStringTable.az(); SaveRecord(recordPath, record); throw; } finally { if (File.Exists(tempPath)) File.Delete(tempPath); }
            // Tells the shell to refresh after the registry changes. This is skipped whenever a
            // non-default registry root is in use.
            if (!options.IsTest) SHChangeNotify(0x08000000u, 0u, IntPtr.Zero, IntPtr.Zero);
        }
        /// <summary>
        /// Both entry points use default options: the real registry root and the user's desktop
        /// folder.
        /// </summary>
        internal static void Install(SecureStore store, SyncState state, string iconPath) => InstallCore(store, state, iconPath, new InstallOptions());
        internal static void InstallWithArguments(SecureStore store, SyncState state, string iconPath, string language) => InstallCore(store, state, iconPath, new InstallOptions(), language);
        /// <summary>
        /// Does nothing without a record. A pending record is rolled back. A completed one has its
        /// values and shortcut deleted, but only where they still match what was installed. The
        /// status is then saved as uninstalled, so a repeated call returns early.
        /// </summary>
        static void UninstallRecord(string recordPath, InstallOptions options) {
            if (!File.Exists(recordPath)) return;
            var record = Utilities.DeserializeJson<InstallRecord>(File.ReadAllText(recordPath, Encoding.UTF8)); ValidateRecord(record, options);
            // A record already uninstalled or rolled back has nothing of its own left to remove.
            if (record.status == EncodedStringTable.BC() || record.status == EncodedStringTable.az()) return;
            if (record.status == EncodedStringTable.aZ()) RestorePriorState(record, options);
            else {
                // Unlike rollback, this deletes values even if they existed before install,
                // because a completed install keeps no obligation to the prior state here.
                using (var root = User) foreach (var entry in record.values) { if (ValueMatches(root, entry, false)) { using (var key = root.OpenSubKey(entry.Key, true)) if (key != null) key.DeleteValue(entry.Name, false); DeleteEmptyKeys(root, entry.Key, record, options); } }
                if (record.shortcut != null && File.Exists(record.shortcut) && Utilities.ComputeFileSha256Hex(record.shortcut) == record.shortcutHash) File.Delete(record.shortcut);
            }
            record.status = EncodedStringTable.BC(); SaveRecord(recordPath, record);
            if (!options.IsTest) SHChangeNotify(0x08000000u, 0u, IntPtr.Zero, IntPtr.Zero);
        }
        internal static void PrepareUninstall(SecureStore store, SyncState state) {
            var recordPath = Path.Combine(store.RootDirectory, EncodedStringTable.ay());
            // The record must belong to the caller's root, compared case-insensitively and
            // ignoring a trailing backslash, and to the same account. Otherwise uninstall is
            // refused.
            if (File.Exists(recordPath)) { var record = Utilities.DeserializeJson<InstallRecord>(File.ReadAllText(recordPath, Encoding.UTF8)); if (!string.Equals(record.RootPath.TrimEnd('\\'), state.root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) || record.account != state.accountId) throw new ServiceException(EncodedStringTable.aV()); }
            UninstallRecord(recordPath, new InstallOptions());
        }
        /// <summary>
        /// Scans at most 1000 subdirectories of a fixed child folder and uninstalls each record
        /// found. Reparse points are skipped, and a reparse-point parent throws, so links cannot
        /// redirect the cleanup elsewhere.
        /// </summary>
        internal static void CleanupStaleFolders(string folder) {
            var parent = Path.Combine(folder, EncodedStringTable.Bc());
            if (!Directory.Exists(parent)) return;
            if ((File.GetAttributes(parent) & FileAttributes.ReparsePoint) != 0) throw new ServiceException(EncodedStringTable.BD());
            foreach (var directory in Directory.GetDirectories(parent).Take(1000)) {
                if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) continue;
                var recordPath = Path.Combine(directory, EncodedStringTable.ay());
                if (File.Exists(recordPath) && (File.GetAttributes(recordPath) & FileAttributes.ReparsePoint) == 0) UninstallRecord(recordPath, new InstallOptions());
            }
        }
        internal static bool IsShortcutTo(string shortcutPath, string target) {
            if (!File.Exists(shortcutPath) || (File.GetAttributes(shortcutPath) & FileAttributes.ReparsePoint) != 0) return false;
            object link = null;
            // Accepts only a link whose resolved target equals the given path and that has no
            // arguments, matching what CreateShortcut writes. Flag 4 asks GetPath for the
            // raw path. Any COM or path error counts as not matching.
            try { link = new ShellLink(); ((IPersistFile)link).Load(shortcutPath, 0); var shellLink = (IShortcutLink)link; var path = new StringBuilder(0x8000); var arguments = new StringBuilder(0x8000); shellLink.GetPath(path, path.Capacity, IntPtr.Zero, 4); shellLink.GetArguments(arguments, arguments.Capacity); return string.Equals(Path.GetFullPath(path.ToString()), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase) && arguments.Length == 0; }
            catch { return false; }
            finally { if (link != null) Marshal.FinalReleaseComObject(link); }
        }
        /// <summary>
        /// Writes a link whose target and working directory are the sync root, with a localized
        /// description and the icon's first resource. The COM object is released even if saving
        /// fails.
        /// </summary>
        static void CreateShortcut(string shortcutPath, string target, string iconPath, string language) { object link = new ShellLink(); try { var shellLink = (IShortcutLink)link; shellLink.SetPath(target); shellLink.SetArguments(EncodedStringTable.T()); shellLink.SetWorkingDirectory(target); shellLink.SetDescription(LocaleHelper.LocalizedText(EncodedStringTable.Bd(), EncodedStringTable.BE(), language)); shellLink.SetIconLocation(iconPath, 0); ((IPersistFile)link).Save(shortcutPath, true); } finally { Marshal.FinalReleaseComObject(link); } }
        /// <summary>
        /// COM interop declaration of the shell link interface. The method order must follow the
        /// native vtable exactly, so members must not be reordered or removed even if unused.
        /// </summary>
        [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)] interface IShortcutLink { void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int maxPath, IntPtr findData, uint flags); void GetIdList(out IntPtr idList); void SetIdList(IntPtr idList); void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder buffer, int maxLength); void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string value); void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder buffer, int maxLength); void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string value); void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder buffer, int maxLength); void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string value); void GetHotkey(out short hotkey); void SetHotkey(short hotkey); void GetShowCommand(out int showCommand); void SetShowCommand(int showCommand); void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder iconPath, int maxLength, out int iconIndex); void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int iconIndex); void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string relativePath, uint reserved); void Resolve(IntPtr window, uint flags); void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file); }
        /// <summary>
        /// Key and Name locate the value, and Kind and expected are what install writes. existed,
        /// priorKind and prior hold the pre-install state used for rollback.
        /// </summary>
        internal sealed class RegistryEntry { public string Key { get; set; } public string Name { get; set; } public string Kind { get; set; } public object expected { get; set; } public bool existed { get; set; } public string priorKind { get; set; } public object prior { get; set; } }
        /// <summary>
        /// Serialized as JSON with these property names as keys, so renaming a property breaks
        /// reading existing records. status moves through pending, done, rolled back and
        /// uninstalled.
        /// </summary>
        internal sealed class InstallRecord { public int schema { get; set; } public string product { get; set; } public string owner { get; set; } public string RootPath { get; set; } public string account { get; set; } public string InstallId { get; set; } public string IconPath { get; set; } public string status { get; set; } public List<RegistryEntry> values { get; set; } public string shortcut { get; set; } public string shortcutHash { get; set; } public string priorShortcut { get; set; } public string priorShortcutHash { get; set; } }
        /// <summary>
        /// IsTest is true whenever RegistryRoot differs from the default. Tests can redirect the
        /// registry root and shortcut folder this way, and the shell notification is then
        /// suppressed.
        /// </summary>
        sealed class InstallOptions { internal bool IsTest { get { return RegistryRoot != EncodedStringTable.GT(); } } internal string RegistryRoot = EncodedStringTable.GT(); internal string ShortcutFolder = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); }
    }
}

/*
 * Installs or removes a per-user copy of the program described by a JSON payload embedded in the
 * setup assembly, and runs each as a journaled transaction. The constructor reads and checks the
 * payload and builds the set of managed relative file names. Install takes a lock, rolls back
 * transactions left unfinished by earlier runs, checks paths, versions and shortcuts, stages
 * decompressed files, and writes a journal that backs up every managed file, shortcut and registry
 * value it may touch. It then swaps files, registry entries and shortcuts and marks the journal
 * committed. Any exception before that point makes Restore put the backups back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Core;

namespace GardaTra.Setup {
    /// <summary>
    /// Config, Plan and managedFiles are fixed by the constructor and shared by every step, so one
    /// Engine stands for one payload and one target directory.
    /// </summary>
    internal sealed class Engine {
        /// <summary>
        /// Parsed payload. It is only kept if the constructor's checks pass, because the
        /// constructor throws on the first bad field.
        /// </summary>
        internal readonly Payload Config;
        internal readonly InstallPlan Plan;
        /// <summary>
        /// Case-insensitive relative names: every payload file plus the setup and manifest names.
        /// This one set decides what is backed up, replaced on install and deleted on removal.
        /// </summary>
        readonly HashSet<string> managedFiles;
        /// <summary>
        /// Path of the running setup. It is copied into the install directory, hashed into the
        /// manifest, and its size counts toward EstimatedSize.
        /// </summary>
        internal readonly string SetupLocation = Assembly.GetExecutingAssembly().Location;
        internal Engine() {
            // The payload description is read from a manifest resource as UTF-8 text and
            // deserialized as JSON.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(Messages.PayloadResource()))
            using (StreamReader r = new StreamReader(s, Encoding.UTF8)) { Config = FileOps.Json.Deserialize<Payload>(r.ReadToEnd()); }
            // The payload is accepted only with schema 1, this product's name, a parseable version
            // and between 5 and 64 files.
            if (Config.schema != 1 || Config.product != Messages.AppName() ||
                !Version.TryParse(Config.version, out _) || Config.files == null || Config.files.Count < 5 || Config.files.Count > 64)
                throw new SetupException(Messages.EPayload());
            Plan = new InstallPlan(Config);
            managedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Int64 total = 0;
            foreach (var f in Config.files) {
                // The returned path is discarded. The call only runs whatever checks ManagedFile
                // makes on the name under the install directory.
                FileOps.ManagedFile(Plan.InstallDirectory, f.name);
                // Add returns false on a case-insensitive duplicate, so two entries differing only
                // in case are refused. Each file must be 1 to 33554432 bytes (32 MiB) and have a
                // hash and resource name matching their patterns.
                if (!managedFiles.Add(f.name) || !Regex.IsMatch(f.sha256 ?? Messages.Empty(), Messages.Hashp()) ||
                    f.bytes < 1 || f.bytes > 33554432 || !Regex.IsMatch(f.resource ?? Messages.Empty(), Messages.ResourceRx()))
                    throw new SetupException(Messages.EPayload());
                total += f.bytes;
            }
            // The declared sizes may total at most 67108864 bytes (64 MiB); for example, five 16
            // MiB files total 80 MiB and are refused. The main executable must be one of the
            // files.
            if (total > 67108864 || !managedFiles.Contains(Messages.ExeName())) throw new SetupException(Messages.EPayload());
            // Setup and manifest are added after the size check, so they are managed but not
            // counted in the total.
            managedFiles.Add(Messages.SetupName()); managedFiles.Add(Messages.ManifestFile());
        }
        /// <summary>
        /// Every value Register writes under the uninstall key. The same list drives backup,
        /// removal and journal validation.
        /// </summary>
        static readonly string[] UninstallValues = new[] {
            Messages.DisplayName(), Messages.DisplayVersion(), Messages.GuidValue(), Messages.InstallLocation(), Messages.DisplayIcon(), Messages.UninstallString(), Messages.ModifyPath(), Messages.QuietUninstall(), Messages.PublisherValue(), Messages.NoRepair(), Messages.NoModify(), Messages.EstimatedSize(), Messages.InstallDate()
        };

        /// <summary>
        /// Returns the raw Run value without expanding environment variables, or null when the key
        /// or value is absent.
        /// </summary>
        internal object ReadStartupValue() { using (var u = FileOps.UserRegistry) using (var c = u.OpenSubKey(InstallConstants.RunKeyPath))
            return c == null ? null : c.GetValue(InstallConstants.StartupValueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames); }
        /// <summary>
        /// A non-string value becomes null through the cast and so never counts as owned.
        /// </summary>
        internal bool StartupOwned { get { return FileOps.Owns(ReadStartupValue() as string, Plan.ExecutablePath); } }
        /// <summary>
        /// Any existing value that is not ours is a conflict, including values of non-string kinds.
        /// </summary>
        internal bool StartupConflict { get { object c = ReadStartupValue(); return c != null && !FileOps.Owns(c as string, Plan.ExecutablePath); } }
        internal bool DesktopOwned { get { return ShortcutManager.Owns(Plan.DesktopMainLink, Plan.ExecutablePath, Messages.Empty()); } }

        // The program counts as in use while its mutex exists or any of its live files cannot be opened exclusively.
        internal Boolean IsInUse() {
            // The running mutex is checked first. The files below are only probed when no mutex is
            // found.
            if (InstallConstants.MutexExists(Plan.MutexPrefix + Messages.CRunning())) return true;
            // Each of these files, if present, must open read/write with FileShare.None; a failure
            // means another process holds it.
            foreach (String name in new[] { Messages.Log(), Messages.Terminal(), Messages.SyncName()}) {
                        String p = Path.Combine(Plan.InstallDirectory, name);
                        if (File.Exists(p)) try { using (new FileStream(p, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } } catch { return true; } }
            // A missing executable means not in use, since the mutex and live-file checks above
            // have already passed.
            if (!File.Exists(Plan.ExecutablePath)) return false;
            try { using (new FileStream(Plan.ExecutablePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) return false; } catch { return true; }
        }

        /// <summary>
        /// Checks the data, install and parent directories, each managed target, and every
        /// directory between a target and the install directory. For a managed name a\b\c.dll it
        /// checks the file, then a\b, then a, and stops at the install directory.
        /// </summary>
        void ValidatePaths() {
            FileOps.Validate(Plan.LocalDataDirectory); FileOps.Validate(Plan.InstallDirectory);
            FileOps.Validate(Plan.ParentDirectory);
            foreach (string r in managedFiles) {
                string t = FileOps.ManagedFile(Plan.InstallDirectory, r);
                FileOps.Validate(t);
                for (string p = Path.GetDirectoryName(t); !FileOps.Same(p, Plan.InstallDirectory); p = Path.GetDirectoryName(p)) FileOps.Validate(p);
            }
            // Refuses when an existing uninstall entry records a different install location; a
            // missing or empty location is accepted.
            using (RegistryKey u = FileOps.UserRegistry) using (RegistryKey r = u.OpenSubKey(InstallConstants.UninstallKeyPath)) if (r != null) { string k = r.GetValue(Messages.InstallLocation()) as string; if (!String.IsNullOrEmpty(k) && !FileOps.Same(k, Plan.InstallDirectory)) throw new SetupException(Messages.EC()); }
        }
        // Reinstalling the same version is allowed; only a newer installed copy is refused.
        void RefuseDowngrade() {
            // With no installed executable there is nothing to compare.
            if (!File.Exists(Plan.ExecutablePath)) return;
            Version installed;
            // An installed executable whose file version cannot be parsed is treated as an error,
            // not as older.
            if (!Version.TryParse(FileVersionInfo.GetVersionInfo(Plan.ExecutablePath).FileVersion, out installed))
                throw new SetupException(Messages.EPr());
            Version target; Version.TryParse(Config.version, out target);
            if (installed > new Version(target.Major, target.Minor, Math.Max(0, target.Build), Math.Max(0, target.Revision)))
                throw new SetupException(Messages.ENew());
        }
        /// <summary>
        /// Runs before any change, so a foreign shortcut with a different target or arguments stops
        /// setup while nothing has been touched.
        /// </summary>
        void Preflight(string link, string target, string arguments) {
            FileOps.Validate(link);
            if (File.Exists(link) && !ShortcutManager.Owns(link, target, arguments)) throw new SetupException(Messages.EV());
        }

        /// <summary>
        /// Records presence, kind and raw value of the startup and sync values under the Run key
        /// and every uninstall value.
        /// </summary>
        List<ValueBackup> BackupRegistryValues() {
            var values = new List<ValueBackup>();
            using (var r = FileOps.UserRegistry) {
                foreach (string root in new[] { Messages.IDir(), Messages.IRun() }) using (RegistryKey key = r.OpenSubKey(root == Messages.IRun() ? InstallConstants.RunKeyPath : InstallConstants.UninstallKeyPath))
                        foreach (string name in root == Messages.IRun() ? new[] { InstallConstants.StartupValueName, Messages.Sync() } : UninstallValues) {
                            object value = key == null ? null : key.GetValue(name,null,RegistryValueOptions.DoNotExpandEnvironmentNames);
                            string kind = value == null ? Messages.None() : key.GetValueKind(name).ToString();
                            // A value of another kind always aborts under the uninstall key. Under
                            // the Run key it aborts only when owned; a foreign one is skipped and
                            // not backed up.
                            if (kind != Messages.None() && kind != Messages.Str() && kind != Messages.Int()) {
                                // The startup value is judged against the main executable, the
                                // sync value against the sync program.
                                bool owned = name == InstallConstants.StartupValueName ? StartupOwned : FileOps.Owns(value as string, Plan.SyncExe);
                                if (root != Messages.IRun() || owned) throw new SetupException(Messages.EC()); }
                            else values.Add(new ValueBackup { key=root, name=name, existed=value!=null, kind=kind, value=value }); } } return values; }
        /// <summary>
        /// d is the transaction directory. Existing targets are copied into it under numbered names
        /// and hashed; absent ones are recorded too, so rollback knows to delete them. The journal
        /// file is written last and atomically.
        /// </summary>
        Journal WriteJournal(string d, List<ValueBackup> values) {
            // The fresh registry snapshot comes first, and the values captured earlier by the
            // caller are appended after it.
            var journal = new Journal { schema = 1, product = Messages.AppName(), owner = InstallConstants.UserSid, files = new List<FileBackup>(), links = new List<LinkBackup>(), values = BackupRegistryValues() };
            journal.values.AddRange(values);
            // One counter numbers both files and links so backup names never collide; with 7
            // managed files, links start at index 7.
            int g = 0;
            foreach (string r in managedFiles) { string t = FileOps.ManagedFile(Plan.InstallDirectory, r), b=Messages.FilePrefix() + (g++).ToString(Messages.IndexFormat()); bool e = File.Exists(t); if (e) { if (new FileInfo(t).Length > 67108864) throw new SetupException(Messages.EPr()); File.Copy(t, Path.Combine(d,b)); } journal.files.Add(new FileBackup { name=r, existed=e, backup=b, hash=e ? FileOps.Hash(Path.Combine(d,b)) : null }); }
            // Case-insensitive Distinct keeps a link that appears twice in the plan from being
            // backed up twice.
            foreach (string t in Plan.Links.Distinct(StringComparer.OrdinalIgnoreCase)) {
                string b=Messages.LinkPrefix() + (g++).ToString(Messages.IndexFormat()); bool e = File.Exists(t);
                FileOps.Validate(t);
                // A managed file over 64 MiB or a link over 1 MiB aborts the backup.
                if (e) { if (new FileInfo(t).Length > 1048576) throw new SetupException(Messages.EV()); File.Copy(t, Path.Combine(d,b)); }
                journal.links.Add(new LinkBackup { path=t, existed=e, backup=b, hash=e ? FileOps.Hash(Path.Combine(d,b)) : null }); }
            FileOps.AtomicJson(Path.Combine(d,Messages.JournalFile()), journal); return journal; }
        /// <summary>
        /// Every journal entry is checked before anything is written. Checks cover the header,
        /// counts, managed names, backup name patterns and the hash of each backup copy. Then files
        /// are restored, then links, then registry values.
        /// </summary>
        void Restore(string d, Journal j) {
            if (j.schema != 1 || j.product != Messages.AppName() || j.owner != InstallConstants.UserSid || j.files==null || j.files.Count > 64 || j.links==null || j.links.Count > 10 || j.values==null || j.values.Count > 1024) throw new SetupException(Messages.EJ());
            // The ManagedFile call is made again for its checks; its result is discarded.
            foreach (FileBackup r in j.files) { if (!managedFiles.Contains(r.name) || !Regex.IsMatch(r.backup ?? Messages.Empty(), Messages.Bakp())) throw new SetupException(Messages.EJ()); FileOps.ManagedFile(Plan.InstallDirectory, r.name); if (r.existed && FileOps.Hash(Path.Combine(d,r.backup)) != r.hash) throw new SetupException(Messages.EJ()); }
            foreach (LinkBackup r in j.links) { if (!Plan.Links.Any(l => FileOps.Same(l, r.path)) || !Regex.IsMatch(r.backup ?? Messages.Empty(), Messages.LinkBakp())) throw new SetupException(Messages.EJ()); if (r.existed && FileOps.Hash(Path.Combine(d,r.backup)) != r.hash) throw new SetupException(Messages.EJ()); }
            // && binds tighter than ||, so a non-ValueRestorer value passes only as the startup or
            // sync name under the Run root, or as an uninstall value name under the uninstall
            // root. Its recorded kind must also be one of the three accepted markers.
            foreach (ValueBackup value in j.values) if (ValueRestorer.IsManagedBackup(value)) ValueRestorer.ValidateValueBackup(Plan, value); else { if (value.key != Messages.IRun() || value.name != InstallConstants.StartupValueName && value.name != Messages.Sync()) { if (value.key != Messages.IDir() || !UninstallValues.Contains(value.name)) throw new SetupException(Messages.EJ()); } if (!new[]{Messages.None(),Messages.Str(),Messages.Int()}.Contains(value.kind)) throw new SetupException(Messages.EJ()); }
            // A backed-up file is copied back over the target; a file that did not exist before is
            // deleted if something now stands there.
            foreach (FileBackup r in j.files) { string t = FileOps.ManagedFile(Plan.InstallDirectory, r.name); FileOps.Validate(t); if (r.existed) { FileOps.Ensure(Path.GetDirectoryName(t)); File.Copy(Path.Combine(d,r.backup), t, true); } else if (File.Exists(t)) File.Delete(t); }
            foreach (LinkBackup r in j.links) { FileOps.Validate(r.path); if (r.existed) { FileOps.Ensure(Path.GetDirectoryName(r.path)); File.Copy(Path.Combine(d,r.backup), r.path, true); } else if (File.Exists(r.path)) File.Delete(r.path); }
            // Values are written back with their original kind, and only string and integer kinds
            // can reach here because BackupRegistryValues refuses the rest; the key is pruned if
            // the restore leaves it empty.
            using (var r = FileOps.UserRegistry) foreach (ValueBackup value in j.values) if (ValueRestorer.IsManagedBackup(value)) ValueRestorer.RestoreValueBackup(Plan, r, value); else { string key = value.key == Messages.IRun() ? InstallConstants.RunKeyPath : InstallConstants.UninstallKeyPath; using (RegistryKey k = r.CreateSubKey(key)) { if (value.existed) k.SetValue(value.name, value.kind == Messages.Int() ? (object)Convert.ToInt32(value.value) : Convert.ToString(value.value), (RegistryValueKind)Enum.Parse(typeof(RegistryValueKind),value.kind)); else k.DeleteValue(value.name,false); } Prune(r,key); } }
        /// <summary>
        /// Deletes the key only when it exists with no values and no subkeys.
        /// </summary>
        static void Prune(RegistryKey r, string key) { using (RegistryKey k=r.OpenSubKey(key)) if (k==null || k.ValueCount!=0 || k.SubKeyCount!=0) return; r.DeleteSubKey(key,false); }
        /// <summary>
        /// Scans transaction directories left by earlier runs. Directories without a journal are
        /// skipped and left in place. Uncommitted journals are rolled back; committed ones are only
        /// deleted. A journal from another product or user aborts setup.
        /// </summary>
        void Recover() {
            if (!Directory.Exists(Plan.LocalDataDirectory)) return;
            foreach (string d in Directory.GetDirectories(Plan.LocalDataDirectory, Messages.JournalPattern())) {
                FileOps.Validate(d, Plan.LocalDataDirectory); string j=Path.Combine(d, Messages.JournalFile()); if (!File.Exists(j)) continue;
                var m=FileOps.Load<Journal>(j); if (m.product != Messages.AppName() || m.owner != InstallConstants.UserSid) throw new SetupException(Messages.EJ());
                if (!m.committed) { Restore(d,m); FileOps.Log(Plan, Messages.Recovered(), null); }
                FileOps.Delete(d, Plan.LocalDataDirectory);
            }
        }

        /// <summary>
        /// Each payload resource is gunzipped into staging with CreateNew, so a file that already
        /// exists there fails. Size is enforced while streaming, the data is flushed to disk and
        /// then its hash is checked.
        /// </summary>
        void Stage(string staging, InstallOptions options, Action<int,string> showProgress) {
            int n = 0;
            foreach (PayloadFile f in Config.files) {
                if (options.Cancelled) throw new SetupException(Messages.ECancelled());
                string p = FileOps.ManagedFile(staging, f.name);
                FileOps.Ensure(Path.GetDirectoryName(p));
                using (Stream src = Assembly.GetExecutingAssembly().GetManifestResourceStream(f.resource)) {
                    if (src == null) throw new SetupException(Messages.EPayload());
                    using (GZipStream zip = new GZipStream(src, CompressionMode.Decompress))
                    using (FileStream dst = new FileStream(p, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                        byte[] buf = new byte[65536]; long expanded = 0; int r;
                        // Aborts as soon as the output passes the declared size, instead of after
                        // writing an oversized file.
                        while ((r = zip.Read(buf, 0, buf.Length)) > 0) { expanded += r; if (expanded > f.bytes) throw new SetupException(Messages.EPayload()); dst.Write(buf, 0, r); }
                        // Flush(true) forces the data to disk before hashing and before the staged
                        // file later replaces the installed one.
                        dst.Flush(true);
                        if (expanded != f.bytes) throw new SetupException(Messages.EPayload());
                    }
                }
                if (FileOps.Hash(p) != f.sha256) throw new SetupException(Messages.EPayload());
                // Progress runs from 5 to 45 with integer division; with 8 files, the third gives
                // 5 + 120/8 = 20.
                showProgress(5 + 40 * ++n / Config.files.Count, Messages.Prog());
            }
        }

        /// <summary>
        /// Writes the uninstall entry, then sets or clears the startup value.
        /// </summary>
        void Register(bool startup) { using (RegistryKey u = FileOps.UserRegistry) {
            using (RegistryKey k = u.CreateSubKey(InstallConstants.UninstallKeyPath)) {
                k.SetValue(Messages.DisplayName(), Messages.Title()); k.SetValue(Messages.DisplayVersion(), Config.version);
                k.SetValue(Messages.GuidValue(), Messages.ProductGuid()); k.SetValue(Messages.InstallLocation(), Plan.InstallDirectory); k.SetValue(Messages.DisplayIcon(), Messages.Quote() + Plan.ExecutablePath + Messages.IconSuffix());
                k.SetValue(Messages.UninstallString(), Messages.Quote() + Plan.Uninstaller + Messages.UninSuffix()); k.SetValue(Messages.ModifyPath(), Messages.Quote() + Plan.Uninstaller + Messages.ModSuffix());
                k.SetValue(Messages.QuietUninstall(), Messages.Quiet()); k.SetValue(Messages.PublisherValue(), Messages.Publisher()); k.SetValue(Messages.NoRepair(),1,RegistryValueKind.DWord); k.SetValue(Messages.NoModify(),1,RegistryValueKind.DWord);
                // EstimatedSize is in KiB: payload bytes plus setup size over 1024, so 3,000,000 +
                // 1,000,000 bytes gives 3906. InstallDate uses UTC.
                k.SetValue(Messages.EstimatedSize(),(int)((Config.files.Sum(f=>f.bytes)+new FileInfo(SetupLocation).Length)/1024),RegistryValueKind.DWord); k.SetValue(Messages.InstallDate(),DateTime.UtcNow.ToString(Messages.DateFormat())); }
            // The conflict is checked again before writing. When startup is off, only a value we
            // own is removed and a foreign one is left alone.
            if (startup) { if (StartupConflict) throw new SetupException(Messages.ECo()); using (RegistryKey k=u.CreateSubKey(InstallConstants.RunKeyPath)) k.SetValue(InstallConstants.StartupValueName,Messages.Quote()+Plan.ExecutablePath+Messages.Tray()); }
            else if (StartupOwned) using (RegistryKey k=u.OpenSubKey(InstallConstants.RunKeyPath,true)) k.DeleteValue(InstallConstants.StartupValueName,false);
        }}

        /// <summary>
        /// Creates the menu shortcuts and handles the desktop shortcut and the old ones, touching
        /// only links that are ours or absent.
        /// </summary>
        void CreateLinks(bool desktop) {
            ShortcutManager.Link(Plan.MainLink, Plan.ExecutablePath, Messages.Empty()); ShortcutManager.Link(Plan.SendLink, Plan.ExecutablePath, Messages.SendArg());
            ShortcutManager.Link(Plan.RemoveLink, Plan.Uninstaller, Messages.UninArg());
            // The sync shortcut exists only when the payload ships the sync program.
            if (Config.files.Any(f=>f.name==Messages.SyncName())) ShortcutManager.Link(Plan.SyncLink, Plan.SyncExe, Messages.Empty());
            // The SendTo shortcut is written only when absent or already ours.
            if (!File.Exists(Plan.SendToLink) || ShortcutManager.Owns(Plan.SendToLink, Plan.ExecutablePath, Messages.SendDest())) ShortcutManager.Link(Plan.SendToLink, Plan.ExecutablePath, Messages.SendDest());
            // Without the desktop option, the desktop shortcut is deleted only if it is ours.
            if (desktop) ShortcutManager.Link(Plan.DesktopMainLink, Plan.ExecutablePath, Messages.Empty()); else if (DesktopOwned) File.Delete(Plan.DesktopMainLink);
            if (ShortcutManager.Owns(Plan.LegacyMain, Plan.ExecutablePath, Messages.Empty())) File.Delete(Plan.LegacyMain);
            if (ShortcutManager.Owns(Plan.LegacySend, Plan.ExecutablePath, Messages.SendArg())) File.Delete(Plan.LegacySend);
        }
        void Logo(string step, string logo) { }
        /// <summary>
        /// During removal, copies the installed sync program into the transaction directory. This
        /// happens only when the program's hash matches the payload, and the copy is hashed again.
        /// Returns null for developer builds, a payload without it, a missing file or a hash
        /// mismatch.
        /// </summary>
        string CopySyncProgram(string transaction) {
            if (Plan.DeveloperBuild) return null;
            PayloadFile r = Config.files.FirstOrDefault(f=>f.name==Messages.SyncName());
            string old = Path.Combine(Plan.InstallDirectory, Messages.SyncName());
            if (r == null || !File.Exists(old) || FileOps.Hash(old) != r.sha256) return null;
            string backup = Path.Combine(transaction, Messages.Proof()); File.Copy(old,backup,false);
            if (FileOps.Hash(backup) != r.sha256) throw new SetupException(Messages.EPayload());
            return backup;
        }
        /// <summary>
        /// Runs the copy with an argument, waits 30 seconds and kills it on timeout. Timeouts,
        /// nonzero exits and start failures are only logged, never thrown.
        /// </summary>
        void RunSyncCopy(string backup) { if (backup == null) return; try { using (Process x = Process.Start(new ProcessStartInfo(backup,Messages.ValidateArg()){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden})) { if (!x.WaitForExit(30000)) { try { x.Kill(); } catch { } FileOps.Log(Plan,Messages.EValidate(),null); } else if (x.ExitCode != 0) FileOps.Log(Plan,Messages.EValidate(),null); } } catch (Exception ex) { FileOps.Log(Plan,Messages.EValidate(),ex); } }

        /// <summary>
        /// remove selects removal. The order of steps below matters, since every check that can
        /// refuse runs before the journal is written.
        /// </summary>
        internal void Install(bool remove, InstallOptions options, string image, string logo, Action<int,string> showProgress) {
            // In release mode the setup's publisher signature is checked before taking the lock.
            if (!remove && !Plan.DeveloperBuild && Config.releaseMode == Messages.ReleaseMode()) GardaTra.Windows.PublisherTrust.Validate(SetupLocation, Config.publisherCertificateSha256, null, Messages.EUnsigned(), false);
            // The lock is held through commit, cleanup and final logging.
            using (new InstallLock(Plan)) {
            ValidatePaths();
            if (IsInUse()) throw new SetupException(Messages.ERun());
            FileOps.Ensure(Plan.LocalDataDirectory);
            // Recovery may roll back files and registry values, so paths are validated again
            // afterwards.
            Recover();
            ValidatePaths();
            Logo(Messages.StepStart(), logo);
            if (!remove && !Requirements.Probe(image).Ready) throw new SetupException(Messages.ENet());
            if (!remove) RefuseDowngrade();
            // A null option keeps the current state; for example, Startup null with a startup
            // value we own keeps startup on.
            bool startup = options.Startup ?? StartupOwned, desktop = options.Desktop ?? DesktopOwned;
            if (!remove) { if (startup && StartupConflict) throw new SetupException(Messages.ECo()); Preflight(Plan.MainLink, Plan.ExecutablePath, Messages.Empty()); Preflight(Plan.SendLink, Plan.ExecutablePath, Messages.SendArg()); Preflight(Plan.RemoveLink, Plan.Uninstaller, Messages.UninArg()); if (Config.files.Any(f=>f.name==Messages.SyncName())) Preflight(Plan.SyncLink, Plan.SyncExe, Messages.Empty()); if (desktop) Preflight(Plan.DesktopMainLink, Plan.ExecutablePath, Messages.Empty()); }
            Installed old=null;
            // Removal requires the installed manifest to match this setup: owner, version, setup
            // hash, and the same file count with every name and hash found in the payload.
            if (remove) { old=FileOps.Load<Installed>(Path.Combine(Plan.InstallDirectory, Messages.ManifestFile())); if (old.schema!=1 || old.product!=Messages.AppName() || old.owner!=InstallConstants.UserSid || old.version!=Config.version || old.setupHash!=FileOps.Hash(SetupLocation)) throw new SetupException(Messages.EOwn()); if (old.files==null || old.files.Count != Config.files.Count || old.files.Any(f=>!Config.files.Any(x=>x.name==f.name && x.sha256==f.sha256))) throw new SetupException(Messages.EOwn()); }
            // A GUID makes each transaction directory unique; Recover later finds these
            // directories by pattern.
            string transaction = Path.Combine(Plan.LocalDataDirectory, Messages.JPrefix() + Guid.NewGuid());
            FileOps.Ensure(transaction);
            // Captured before any change, and only when the payload version is at least 1.9.0.
            var previous = new Version(Config.version) >= new Version(1,9,0) ? ValueRestorer.CaptureValueBackups(Plan,remove) : new List<ValueBackup>();
            Journal journal=null; string backup=null;
            try {
                string staging = Path.Combine(transaction,Messages.JStage());
                FileOps.Ensure(staging);
                if (remove) backup=CopySyncProgram(transaction);
                // The setup copy and a manifest are staged too, so they are moved into place like
                // payload files.
                if (!remove) { Stage(staging,options,showProgress); File.Copy(SetupLocation,Path.Combine(staging,Messages.SetupName())); FileOps.AtomicJson(Path.Combine(staging,Messages.ManifestFile()),new Installed{schema=1,product=Messages.AppName(),version=Config.version,owner=InstallConstants.UserSid,setupHash=FileOps.Hash(SetupLocation),files=Config.files});}
                // The staged main executable's signature is checked before anything installed is
                // replaced.
                if (!remove && !Plan.DeveloperBuild && Config.releaseMode == Messages.ReleaseMode()) GardaTra.Windows.PublisherTrust.Validate(Path.Combine(staging,Messages.ExeName()), Config.publisherCertificateSha256, null, Messages.EUnsigned(), false);
                if (options.Cancelled) throw new SetupException(Messages.ECancelled());
                // In-use is checked again because staging can take long enough for the program to
                // start.
                if (IsInUse()) throw new SetupException(Messages.ERun());
                // From here on a failure rolls back through the journal.
                journal=WriteJournal(transaction,previous);
                showProgress(50,Messages.Prog());
                // Removal deletes the manifest, the setup and only those payload files whose hash
                // still matches, so modified files stay. Install uses File.Replace over an
                // existing target and Move otherwise, consuming the staged copies.
                foreach(string r in managedFiles){ if (options.Cancelled) throw new SetupException(Messages.ECancelled()); string t=FileOps.ManagedFile(Plan.InstallDirectory,r); if(remove) { if((r==Messages.ManifestFile() || r==Messages.SetupName() || Config.files.Any(f=>f.name==r && File.Exists(t) && FileOps.Hash(t)==f.sha256)) && File.Exists(t)) File.Delete(t); } else { FileOps.Ensure(Path.GetDirectoryName(t)); string s=FileOps.ManagedFile(staging,r); if(File.Exists(t)) File.Replace(s,t,null); else File.Move(s,t); } }
                Logo(Messages.Prog(), logo);
                showProgress(70,Messages.StepRegistry());
                // Uninstall values are cleared only when the entry points at this install
                // directory. The startup and sync Run values are cleared only when they point at
                // our programs.
                if (remove) using (var u=FileOps.UserRegistry) { using(RegistryKey k=u.OpenSubKey(InstallConstants.UninstallKeyPath,true)) if (k!=null && FileOps.Same(k.GetValue(Messages.InstallLocation()) as string,Plan.InstallDirectory)) foreach(string name in UninstallValues) k.DeleteValue(name,false); Prune(u,InstallConstants.UninstallKeyPath); if (StartupOwned) using (RegistryKey k=u.OpenSubKey(InstallConstants.RunKeyPath,true)) k.DeleteValue(InstallConstants.StartupValueName,false); using (RegistryKey k=u.OpenSubKey(InstallConstants.RunKeyPath,true)) if (k!=null && FileOps.Owns(k.GetValue(Messages.Sync()) as string, Plan.SyncExe)) k.DeleteValue(Messages.Sync(),false); }
                else Register(startup);
                ValueRestorer.RestoreValueBackups(Plan,previous);
                Logo(Messages.StepRegistry(), logo);
                showProgress(85,Messages.Icon());
                // On removal, each planned link is deleted only when it is ours with the matching
                // target and arguments.
                if (remove) { foreach (string r in Plan.Links) if (ShortcutManager.Owns(r, Plan.ExecutablePath,r==Plan.SendToLink ? Messages.SendDest() : r==Plan.SendLink || r==Plan.LegacySend ? Messages.SendArg() : Messages.Empty()) || r==Plan.RemoveLink && ShortcutManager.Owns(r,Plan.Uninstaller,Messages.UninArg()) || r==Plan.SyncLink && ShortcutManager.Owns(r,Plan.SyncExe,Messages.Empty())) File.Delete(r); } else CreateLinks(desktop);
                Logo(Messages.Icon(),logo);
                // After the committed journal is on disk, Recover deletes this directory instead
                // of restoring it.
                journal.committed=true;
                FileOps.AtomicJson(Path.Combine(transaction,Messages.JournalFile()),journal);
                ValueRestorer.NotifyShellAssociationChanged(Plan);
            } catch { if(journal!=null) try { Restore(transaction,journal); } catch(Exception ex) { FileOps.Log(Plan,Messages.ERollback(),ex); throw new SetupException(Messages.EJ()); } try{ FileOps.Delete(transaction,Plan.LocalDataDirectory); } catch {} throw; }
            // Runs after commit, from inside the transaction directory, before that directory is
            // deleted.
            if (remove) RunSyncCopy(backup);
            // A cleanup failure is only logged; the committed journal makes the next Recover
            // delete the leftovers.
            try { FileOps.Delete(transaction,Plan.LocalDataDirectory); } catch(Exception ex) { FileOps.Log(Plan,Messages.ECl(),ex); }
            // Longest paths first, so child directories are removed before their parents and can
            // leave those parents empty.
            if(remove) { foreach(string d in managedFiles.Select(r=>Path.GetDirectoryName(FileOps.ManagedFile(Plan.InstallDirectory,r))).Distinct().OrderByDescending(x=>x.Length)) FileOps.RemoveEmpty(d); FileOps.RemoveEmpty(Plan.InstallDirectory); FileOps.RemoveEmpty(Plan.ParentDirectory); }
            showProgress(100,Messages.Done()); FileOps.Log(Plan,remove?Messages.Removed():Messages.Installed(),null);
            }
        }
    }
}

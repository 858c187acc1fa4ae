using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Core;

namespace GardaTra.Setup {
    /// <summary>
    /// File, path, JSON and registry helpers of the engine. Every refusal is a SetupException.
    /// </summary>
    static class FileOps {
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
        /// <summary>
        /// The current user's hive, in the same view the machine hive is read in. Callers dispose it.
        /// </summary>
        internal static RegistryKey UserRegistry { get { return RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32); } }
        /// <summary>
        /// Joins a relative name under root. Rooted names, drive or stream colons and ".." parts are
        /// refused, so the result always stays under root.
        /// </summary>
        internal static string ManagedFile(string root, string name) {
            if (string.IsNullOrEmpty(name) || Path.IsPathRooted(name) || name.IndexOf(':') >= 0 || name.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || name.Split('\\', '/').Any(p => p.Length == 0 || p == "." || p == "..")) throw new SetupException(Messages.EPayload());
            string path = Path.GetFullPath(Path.Combine(root, name));
            if (!Under(path, root)) throw new SetupException(Messages.EPayload());
            return path;
        }
        static bool Under(string path, string root) {
            string r = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(r, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// A startup command is ours when it is the quoted executable with the tray switch, or the
        /// quoted executable followed by nothing or other switches.
        /// </summary>
        internal static bool Owns(string command, string exe) {
            return command != null && (string.Equals(command, Messages.Quote() + exe + Messages.Tray(), StringComparison.OrdinalIgnoreCase) || command.StartsWith(Messages.Quote() + exe + Messages.Quote(), StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Refuses a path that is a reparse point (link or junction); a missing path passes.
        /// </summary>
        internal static void Validate(string path) {
            if ((File.Exists(path) || Directory.Exists(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new SetupException(Messages.EC());
        }
        /// <summary>
        /// Also requires the path to lie under root.
        /// </summary>
        internal static void Validate(string path, string root) {
            if (!Under(path, root)) throw new SetupException(Messages.EC());
            Validate(path);
        }
        internal static bool Same(string a, string b) {
            return a != null && b != null && string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Lowercase hex SHA-256 of the file.
        /// </summary>
        internal static string Hash(string path) {
            using (SHA256 sha = SHA256.Create()) using (FileStream s = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Writes a temporary file beside the target, flushes it to disk and swaps it in, so a
        /// reader sees the old or the new content and never a partial file.
        /// </summary>
        internal static void AtomicJson(string path, object value) {
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                using (FileStream s = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    byte[] data = new UTF8Encoding(false).GetBytes(Json.Serialize(value));
                    s.Write(data, 0, data.Length);
                    s.Flush(true);
                }
                if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
            } finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        /// <summary>
        /// Reads a JSON file of at most 16 MiB.
        /// </summary>
        internal static T Load<T>(string path) {
            if (!File.Exists(path)) throw new SetupException(Messages.EOwn());
            if (new FileInfo(path).Length > 16777216) throw new SetupException(Messages.EJ());
            T value = Json.Deserialize<T>(File.ReadAllText(path, Encoding.UTF8));
            if (value == null) throw new SetupException(Messages.EJ());
            return value;
        }
        /// <summary>
        /// Appends one line to the setup log beside the transaction folders. Logging never fails a
        /// run, so write errors are ignored.
        /// </summary>
        internal static void Log(InstallPlan plan, string message, Exception error) {
            try {
                Directory.CreateDirectory(plan.LocalDataDirectory);
                File.AppendAllText(Path.Combine(plan.LocalDataDirectory, Messages.Log()), DateTime.UtcNow.ToString("o") + " " + message + (error == null ? "" : " " + error.GetType().Name + ": " + error.Message) + Environment.NewLine, Encoding.UTF8);
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        /// <summary>
        /// Deletes a folder and its content; the folder must lie under root.
        /// </summary>
        internal static void Delete(string directory, string root) {
            Validate(directory, root);
            if (Directory.Exists(directory)) Directory.Delete(directory, true);
        }
        internal static void Ensure(string directory) {
            Directory.CreateDirectory(directory);
            Validate(directory);
        }
        internal static void RemoveEmpty(string directory) {
            try { if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Holds the maintenance marker for the whole run, so the program refuses to start while setup
    /// changes its files; a second setup of the same user is refused while the marker exists.
    /// </summary>
    sealed class InstallLock : IDisposable {
        readonly Mutex mutex;
        internal InstallLock(InstallPlan plan) {
            bool created;
            mutex = new Mutex(true, plan.MutexPrefix + Messages.R(), out created);
            if (!created) { mutex.Dispose(); throw new SetupException(Messages.ERun()); }
        }
        public void Dispose() { mutex.ReleaseMutex(); mutex.Dispose(); }
    }
}

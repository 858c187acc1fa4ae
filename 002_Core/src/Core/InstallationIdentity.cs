/*
 * Supplies per-user installation names and paths, and a guard that decides whether another
 * instance may start. Mutex names are scoped by the current user's SID, or by the user name where
 * no SID is available. SingleInstanceGuard creates one named mutex for its lifetime and sets
 * CanStart from whether a second, differently suffixed mutex already exists.
 */
namespace Core;

internal static class InstallConstants {
	internal const string ProductName = "gardaTra.Windows";
	internal const string ExecutableName = "GardaTra.Windows.exe";
	internal const string InstallationFileName = "installation.json";
	internal const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
	internal const string StartupValueName = "gardaTraWindows";
	internal const string UninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\gardaTra.Windows";

	/// <summary>
	/// Mono has no user SID (NotImplementedException); the user name scopes the names there.
	/// </summary>
	internal static string UserSid { get { try { return System.Security.Principal.WindowsIdentity.GetCurrent().User.Value; } catch (System.NotImplementedException) { return System.Environment.UserName; } } }
	internal static string DirectoryPath { get { return System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), Messages.l(), Messages.p()); } }
	internal static string MutexPrefix { get { return Messages.Q() + UserSid; } }
	/// <summary>
	/// Access denied on open still proves the mutex exists, so only a missing mutex returns false.
	/// </summary>
	internal static bool MutexExists(string name) { try { using (System.Threading.Mutex.OpenExisting(name)) return true; } catch (System.Threading.WaitHandleCannotBeOpenedException) { return false; } catch (System.UnauthorizedAccessException) { return true; } }
}

internal sealed class SingleInstanceGuard : System.IDisposable {
	private readonly System.Threading.Mutex mutex;
	private bool canStart;
	internal bool CanStart { get { return canStart; } private set { canStart = value; } }
	/// <summary>
	/// The mutex is created without taking ownership and holds its name until Dispose; CanStart
	/// checks a different name.
	/// </summary>
	internal SingleInstanceGuard(string mutexPrefix = null) { mutexPrefix = mutexPrefix ?? InstallConstants.MutexPrefix; mutex = new System.Threading.Mutex(false, mutexPrefix + Messages.q()); CanStart = !InstallConstants.MutexExists(mutexPrefix + Messages.R()); }
	public void Dispose() { mutex.Dispose(); }
}

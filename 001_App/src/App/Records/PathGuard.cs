/*
 * Opens a path and each of its ancestor directories without following links, and rejects any
 * reparse point unless its tag is a cloud tag and a native helper library vouches for it. Open
 * walks the chain from the path up to the root and keeps a handle on each directory for the
 * guard's lifetime. When reparse points are found, the helper is loaded once into static
 * delegates. It then picks the deepest directory that passes trustedDirectoryCheck, and each
 * reparse point must be that directory or lie beneath it and pass VerifyReparsePoint.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;
using App.Text;

namespace App.Records {
	// Based on https://learn.microsoft.com/en-us/openspecs/windows_protocols/ms-fscc/c8e77b37-3909-4fe6-a4ea-2b9d423b1ee4
	internal sealed class PathGuard: IDisposable {
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct FileAttributeInfo {
			/// <summary>
			/// Layout of FILE_ATTRIBUTE_TAG_INFO, so it is 8 bytes, matching the size passed to
			/// GetFileInformationByHandleEx.
			/// </summary>
			internal uint Attributes, ReparseTag;
		}

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CreateFile")]
		private static extern SafeFileHandle CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

		[DllImport("kernel32.dll", SetLastError = true, EntryPoint = "GetFileInformationByHandleEx")]
		private static extern bool GetFileInformationByHandleEx(SafeFileHandle file, int infoClass, out FileAttributeInfo info, uint bufferSize);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "LoadLibraryEx")]
		private static extern IntPtr LoadLibraryEx(string fileName, IntPtr reserved, uint flags);

		[DllImport("kernel32.dll", CharSet = CharSet.Ansi, EntryPoint = "GetProcAddress")]
		private static extern IntPtr GetProcAddress(IntPtr module, string procName);

		private static IntPtr libraryHandle;

		// parameters: path buffer bufferlen length
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
		private delegate int ReadPathDelegate(string path, byte[] buffer, int bufferLength, out int length);

		// parameters: path
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
		private delegate int TrustedDirectoryCheck(string path);

		private static TrustedDirectoryCheck trustedDirectoryCheck;
		private static ReadPathDelegate readPath;

		// reparse tag match, ignoring bits 12-15
		internal static bool IsCloudReparseTag(uint tag) {
			// Masks out bits 12-15 (0xF000) before comparing, so 0x9000101A and 0x9000F01A both
			// match 0x9000001A.
			return (tag & ~61440u) == 2415919130u;
		}

		private readonly List<SafeFileHandle> handles = new List<SafeFileHandle>();

		private static string ToExtendedPath(string path) {
			string fullPath = Path.GetFullPath(path);
			// Rejects a path that fails the pattern, has a colon past the drive letter (such as an
			// alternate stream) or contains a quote or NUL, and throws IOException.
			if(!Regex.IsMatch(fullPath, ResourceStrings.CachedString346()) || fullPath.IndexOf(':', 2) >= 0 || fullPath.IndexOfAny(new char[] { '"', '\0' }) >= 0)
				throw new IOException(ResourceStrings.CachedString234());
			return ResourceStrings.CachedString347() + fullPath;
		}

		private static void LoadMonitorLibrary() { // load the native helper library
			// Delegates are cached in static fields, so the library is loaded once per process.
			if(trustedDirectoryCheck != null && readPath != null) return;
			string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ResourceStrings.CachedString348());
			if(!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
				throw new IOException(ResourceStrings.CachedString349());
			// Flags 0x1100 combine LOAD_LIBRARY_SEARCH_DEFAULT_DIRS and
			// LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR, so the library's own dependencies resolve from its
			// folder and the default safe directories.
			libraryHandle = LoadLibraryEx(ToExtendedPath(path), IntPtr.Zero, 0x1100);
			if(libraryHandle == IntPtr.Zero) throw new IOException(ResourceStrings.CachedString349());
			IntPtr checkAddress = GetProcAddress(libraryHandle, ResourceStrings.CachedString350());
			IntPtr readAddress = GetProcAddress(libraryHandle, ResourceStrings.CachedString351());
			if(checkAddress == IntPtr.Zero || readAddress == IntPtr.Zero) throw new IOException(ResourceStrings.CachedString352());
			trustedDirectoryCheck = (TrustedDirectoryCheck)Marshal.GetDelegateForFunctionPointer(checkAddress, typeof(TrustedDirectoryCheck));
			readPath = (ReadPathDelegate)Marshal.GetDelegateForFunctionPointer(readAddress, typeof(ReadPathDelegate));
		}

		private static bool VerifyReparsePoint(string path) { // path: reparse point path
			byte[] buffer = new byte[4096];
			int length;
			// A negative status, an empty result or a length that fills the whole 4096-byte buffer
			// counts as failure, because a full buffer may be truncated.
			if(readPath(path, buffer, buffer.Length, out length) < 0 || length < 1 || length >= buffer.Length) return false;
			string text = Encoding.UTF8.GetString(buffer, 0, length);
			// The decoded text must match both patterns.
			return Regex.IsMatch(text, ResourceStrings.CachedString353()) && Regex.IsMatch(text, ResourceStrings.CachedString354());
		}

	// Opens file handles at the path and each parent directory, verifying FILE_ATTRIBUTE_REPARSE_POINT.
		internal static PathGuard Open(string path, bool verifyMonitor = true) { // path: output file
		// build list of directories from path up to root
			PathGuard guard = new PathGuard();
			try {
				List<string> paths = new List<string>();
				for(string v = Path.GetFullPath(path); !String.IsNullOrEmpty(v); v = Path.GetDirectoryName(v))
					paths.Add(v);
				List<string> reparsePoints = new List<string>(); // reparse points to verify
				foreach(string v in paths) {
					bool isDirectory = Directory.Exists(v);
					// FILE_READ_ATTRIBUTES with OPEN_REPARSE_POINT and BACKUP_SEMANTICS reads the
					// link itself rather than its target, and works for directories; the handle
					// closes right after the check.
					using(SafeFileHandle h = CreateFile(ToExtendedPath(v), 0x80u, 7, IntPtr.Zero, 3, 0x02200000, IntPtr.Zero)) {
						FileAttributeInfo inf;
						if(h.IsInvalid || !GetFileInformationByHandleEx(h, 9, out inf, 8u))
							throw new IOException(ResourceStrings.CachedString355());
						if((inf.Attributes & 0x400) != 0) { // FILE_ATTRIBUTE_REPARSE_POINT
							if(!verifyMonitor || !IsCloudReparseTag(inf.ReparseTag)) throw new IOException(ResourceStrings.CachedString356());
							reparsePoints.Add(v);
						}
					}
					if(isDirectory) {
						// This held handle omits FILE_SHARE_DELETE, so while the guard lives the
						// directory cannot be opened for deletion or renaming.
						SafeFileHandle h2 = CreateFile(ToExtendedPath(v), 0x80u, 3, IntPtr.Zero, 3, 0x02200000, IntPtr.Zero);
						if(h2.IsInvalid) {
							h2.Dispose();
							throw new IOException(ResourceStrings.CachedString357());
						}
						guard.handles.Add(h2);
					}
				}
				if(reparsePoints.Count > 0) {
					LoadMonitorLibrary();
					string trustedFolder = null;
					// Paths run deepest first, so the first match is the deepest qualifying
					// directory.
					foreach(string v in paths)
						if(Directory.Exists(v) && trustedDirectoryCheck(v) >= 0) {
							trustedFolder = v;
							break;
						}
					if(trustedFolder == null) throw new IOException(ResourceStrings.CachedString358());
					foreach(string v in reparsePoints)
						if(!v.Equals(trustedFolder, StringComparison.OrdinalIgnoreCase) && (!v.StartsWith(trustedFolder.TrimEnd('\\') + ResourceStrings.CachedString359(), StringComparison.OrdinalIgnoreCase) || !VerifyReparsePoint(v)))
							throw new IOException(ResourceStrings.CachedString360());
				}
				return guard;
			} catch {
				// Any failure releases every handle opened so far before rethrowing.
				guard.Dispose();
				throw;
			}
		}

		public void Dispose() {
			foreach(SafeFileHandle v in handles)
				v.Dispose();
			// Clearing the list makes a second Dispose a no-op.
			handles.Clear();
		}
	}
}

/*
 * Opens, checks, renames and writes entries under a sync root on a fixed drive through native
 * Windows handles, confirming at each step that every folder from the drive root down still has
 * the file id, final path and reparse state it had when opened. PrepareRoot and VerifyExistingRoot
 * tie a root folder to an account through a small JSON marker, while EnumerateEntries and
 * IndexRemoteItems map the local tree and a remote item list to relative paths. OpenFileCore
 * returns a LockedSession whose closures recheck a pinned handle chain and offer one rename, one
 * recovery path and one temp write; VaultStore keeps a similar chain for FileLease,
 * IdentityMarker, OrphanRecovery, TreeWalker and the recovery and stored-file writers. Checks fail
 * through Ensure as ServiceException, and each holder closes its handles in reverse order of
 * opening.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using CloudSync;
using EncodedStringTables;
using Microsoft.Win32.SafeHandles;

namespace Sync {
    /// <summary>
    /// Every member is static. Handles are opened either by full path through CreateFile or, more
    /// often, by a single name relative to an already checked folder handle through NtCreateFile.
    /// Most checks end in Ensure, so callers see one exception type for a rejected state.
    /// </summary>
    internal static class SafeFileOps {
        internal const string SyncMarkerName = ".pasteToCloud-sync.json";
        internal const string RecoveryFolderName = ".pasteToCloud Recovery";

        /// <summary>
        /// Returns a SafeFileHandle; a failed open shows up as an invalid handle, which
        /// QueryFileInfo and ReadFileIdentity test before using it.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateFile", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string FileName, uint DesiredAccess, uint ShareMode, IntPtr SecurityAttributes, uint CreationDisposition, uint FlagsAndAttributes, IntPtr TemplateFile);
        /// <summary>
        /// Fills ByHandleFileInfo with attributes, volume serial, size halves, link count and file
        /// index halves; FormatFileId builds ids from the last of these.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandle", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(SafeFileHandle File, out ByHandleFileInfo Information);
        /// <summary>
        /// Called here only with information class 9 and buffer size 8, matching the two uint
        /// fields of AttributeTagInfo, which supplies the reparse tag.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandleEx", SetLastError = true)]
        private static extern bool GetFileInformationByHandleEx(SafeFileHandle File, int InformationClass, out AttributeTagInfo Information, uint BufferSize);
        /// <summary>
        /// Returns the number of characters written, or zero on failure; VerifyFinalPath also
        /// rejects a value not below the buffer capacity.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandle", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFinalPathNameByHandle(SafeFileHandle File, StringBuilder FilePath, uint Length, uint Flags);
        /// <summary>
        /// Used with information class 10 and a FileRenameInfo buffer to rename an already open
        /// object; zero means success.
        /// </summary>
        [DllImport("ntdll.dll", EntryPoint = "NtSetInformationFile")]
        private static extern int NtSetInformationFile(SafeFileHandle File, out IoStatusBlock IoStatus, IntPtr Information, uint Length, int InformationClass);
        /// <summary>
        /// Called with an ObjectAttributes whose RootDirectory is an open folder handle, so the
        /// name is looked up inside that folder rather than from a full path.
        /// </summary>
        [DllImport("ntdll.dll", EntryPoint = "NtCreateFile")]
        private static extern int NtCreateFile(out SafeFileHandle File, uint DesiredAccess, ref ObjectAttributes Attributes, out IoStatusBlock IoStatus, IntPtr AllocationSize, uint FileAttributes, uint ShareAccess, uint CreateDisposition, uint CreateOptions, IntPtr EaBuffer, uint EaLength);
        /// <summary>
        /// Used only to turn a failed status into the numeric code appended to error messages.
        /// </summary>
        [DllImport("ntdll.dll", EntryPoint = "RtlNtStatusToDosError")]
        private static extern uint RtlNtStatusToDosError(int Status);
        /// <summary>
        /// Used only by ListChildren, with a 64 KiB buffer and RestartScan true on the first call
        /// alone.
        /// </summary>
        [DllImport("ntdll.dll", EntryPoint = "NtQueryDirectoryFile")]
        private static extern int NtQueryDirectoryFile(SafeFileHandle File, IntPtr Event, IntPtr ApcRoutine, IntPtr ApcContext, out IoStatusBlock IoStatus, IntPtr Information, uint Length, int InformationClass, [MarshalAs(UnmanagedType.U1)] bool ReturnSingleEntry, IntPtr FileName, [MarshalAs(UnmanagedType.U1)] bool RestartScan);

        /// <summary>
        /// Resolves Relative against Root and returns the full path, or throws. Several callers
        /// discard the result and call it only so that a relative path leading outside the root
        /// throws.
        /// </summary>
        internal static string CombineUnderRoot(string Root, string Relative) {
            // A relative path is refused when it is null, rooted, or has any segment, split on
            // either slash, equal to BJ() or Bi() or containing a colon or NUL. For example
            // docs\C:x fails on the colon and \docs fails as rooted.
            if (Relative == null || Path.IsPathRooted(Relative) || Relative.Split('\\', '/').Any(Part => Part == EncodedStringTable.BJ() || Part == EncodedStringTable.Bi() || Part.IndexOf(':') >= 0 || Part.IndexOf('\0') >= 0)) {
                throw new ServiceException(EncodedStringTable.BG(), 0, 0);
            }
            // The segment checks above run on the raw text; GetFullPath then normalizes the
            // combination before the prefix test.
            string Full = Path.GetFullPath(Path.Combine(Root, Relative));
            // The resolved path must begin, ignoring case, with the full Root with trailing
            // backslashes trimmed followed by the av() string; anything else throws a second
            // ServiceException.
            if (!Full.StartsWith(Path.GetFullPath(Root).TrimEnd('\\') + EncodedStringTable.av(), StringComparison.OrdinalIgnoreCase)) {
                throw new ServiceException(EncodedStringTable.Bg(), 0, 0);
            }
            return Full;
        }

        /// <summary>
        /// Turns a remote name into a leaf name for the local tree, appending the first eight
        /// characters of Id whenever the text had to change.
        /// </summary>
        internal static string SanitizeFileName(string Name, string Id) {
            // Null, empty and names longer than 1024 UTF-16 units are refused before any
            // rewriting.
            if (string.IsNullOrEmpty(Name) || Name.Length > 1024) {
                throw new ServiceException(EncodedStringTable.BH(), 0, 0);
            }
            // Name is replaced by its FormC form here, so the later Result != Name test compares
            // against the normalized name, and a name that differs only in composition gets no Id
            // suffix.
            Name = Name.Normalize(NormalizationForm.FormC);
            // Every match of the Bh() pattern is replaced by the BI() string, then trailing spaces
            // and dots are trimmed.
            string Result = Regex.Replace(Name, EncodedStringTable.Bh(), EncodedStringTable.BI()).TrimEnd(' ', '.');
            // A result equal to T(), Bi() or BJ() is replaced as a whole by Bj().
            if (Result == EncodedStringTable.T() || Result == EncodedStringTable.Bi() || Result == EncodedStringTable.BJ()) {
                Result = EncodedStringTable.Bj();
            }
            // When the BK() pattern matches, ignoring case, the BI() string is put in front of the
            // result.
            if (Regex.IsMatch(Result, EncodedStringTable.BK(), RegexOptions.IgnoreCase)) {
                Result = EncodedStringTable.BI() + Result;
            }
            // Only results longer than 180 UTF-16 units are shortened.
            if (Result.Length > 180) {
                string Extension = Path.GetExtension(Result);
                // The first part comes from the whole result, not just the stem, and keeps 160
                // minus the extension length capped at 20, but at least 1; the extension is
                // appended cut to 20. Example: a 200-unit name ending .txt keeps its first 156
                // units plus .txt, 160 in all; a 30-unit extension leaves 140 units plus its first
                // 20. Either part may lose one more unit to keep a surrogate pair whole.
                Result = TruncateUtf16(Result, Math.Max(1, 160 - Math.Min(Extension.Length, 20))) + TruncateUtf16(Extension, 20);
            }
            // Any change beyond normalization appends the first eight characters of Id, so two
            // remote names that sanitize to the same text still differ when their Ids differ
            // there. Id must then hold at least eight characters or Substring throws.
            if (Result != Name) {
                Result = AppendNameSuffix(Result, Id.Substring(0, 8));
            }
            // A result equal, ignoring case, to the marker name Bk() or the recovery folder name
            // BL(), or matching the Bl() pattern, gets the Id suffix, on top of any suffix added
            // above.
            if (Result.Equals(EncodedStringTable.Bk(), StringComparison.OrdinalIgnoreCase) || Result.Equals(EncodedStringTable.BL(), StringComparison.OrdinalIgnoreCase) || Regex.IsMatch(Result, EncodedStringTable.Bl(), RegexOptions.IgnoreCase)) {
                Result = AppendNameSuffix(Result, Id.Substring(0, 8));
            }
            return Result;
        }

        /// <summary>
        /// Inserts BM(), Suffix and Bm() between the stem and the extension found by
        /// Path.GetExtension.
        /// </summary>
        internal static string AppendNameSuffix(string Name, string Suffix) {
            string Extension = Path.GetExtension(Name);
            // Example: report.pdf with suffix abcd1234 becomes report, BM(), abcd1234, Bm(), .pdf.
            // A name without a dot gets the suffix at its end, and a name such as .profile, whose
            // whole text counts as the extension, gets it in front.
            return Name.Substring(0, Name.Length - Extension.Length) + EncodedStringTable.BM() + Suffix + EncodedStringTable.Bm() + Extension;
        }

        /// <summary>
        /// Cuts Value to at most Length UTF-16 units and drops one more unit if the last kept unit
        /// is a high surrogate, so a surrogate pair is not split. Example: a, b and one emoji, four
        /// units, cut to 3 gives ab. A Length above Value.Length returns the whole string.
        /// </summary>
        private static string TruncateUtf16(string Value, int Length) {
            Length = Math.Min(Value.Length, Length);
            if (Length > 0 && char.IsHighSurrogate(Value[Length - 1])) {
                Length--;
            }
            return Value.Substring(0, Length);
        }

        /// <summary>
        /// Validates a full path and returns it with BO() in front, the form passed to CreateFile
        /// and compared by VerifyFinalPath. It refuses null, more than 30000 characters, text not
        /// matching BN(), a NUL or forward slash, a colon after the first two characters, and any
        /// segment after the first equal to Bi() or BJ().
        /// </summary>
        private static string ToLongPath(string FullPath) {
            // The null test comes first, so the string calls after it never see null.
            if (FullPath == null || FullPath.Length > 30000 || !Regex.IsMatch(FullPath, EncodedStringTable.BN()) || FullPath.IndexOf('\0') >= 0 || FullPath.IndexOf('/') >= 0 || FullPath.Substring(2).IndexOf(':') >= 0 || FullPath.Split('\\').Skip(1).Any(Part => Part == EncodedStringTable.Bi() || Part == EncodedStringTable.BJ())) {
                throw new ServiceException(EncodedStringTable.Bn(), 0, 0);
            }
            // GetFullPath runs only after validation, so the returned text is the normalized form
            // of an already checked path.
            return EncodedStringTable.BO() + Path.GetFullPath(FullPath);
        }

        /// <summary>
        /// With Create true, makes the root folder and writes a new marker binding it to
        /// State.accountId and a fresh State.rootToken; with Create false, checks the existing root
        /// through VerifyExistingRoot. Both paths first require a path matching BN() that is not a
        /// drive root, on a fixed drive formatted as BP(), with no reparse point on any existing
        /// ancestor.
        /// </summary>
        internal static void PrepareRoot(SyncState State, bool Create, Func<string, bool> AllowReparse = null) {
            string Root = Path.GetFullPath(State.root).TrimEnd('\\');
            // Rejects the drive root itself: for C:\ both sides trim to C:, so the second test
            // matches.
            if (!Regex.IsMatch(Root, EncodedStringTable.BN()) || Root == Path.GetPathRoot(Root).TrimEnd('\\')) {
                throw new ServiceException(EncodedStringTable.Bo(), 0, 0);
            }
            // DriveInfo is built from the path root; a drive that is not Fixed, or whose format
            // differs from BP() ignoring case, is refused.
            DriveInfo Drive = new DriveInfo(Path.GetPathRoot(Root));
            if (Drive.DriveType != DriveType.Fixed || !Drive.DriveFormat.Equals(EncodedStringTable.BP(), StringComparison.OrdinalIgnoreCase)) {
                throw new ServiceException(EncodedStringTable.Bp(), 0, 0);
            }
            // Walks from Root up through GetDirectoryName, which returns null past the drive root
            // and ends the loop. Levels that do not exist are skipped, so a root not yet created
            // passes.
            for (string Current = Root; !string.IsNullOrEmpty(Current); Current = Path.GetDirectoryName(Current)) {
                if (Directory.Exists(Current) && (File.GetAttributes(Current) & FileAttributes.ReparsePoint) != 0) {
                    // Any existing ancestor that is a reparse point fails; Root itself may be one
                    // only with the expected tag and AllowReparse's approval. A null filter fails
                    // before any call, and the filter only ever sees Root.
                    if (!Current.Equals(Root, StringComparison.OrdinalIgnoreCase) || !HasExpectedReparseTag(Current) || AllowReparse == null || !AllowReparse(Current)) {
                        throw new ServiceException(EncodedStringTable.BQ(), 0, 0);
                    }
                }
            }
            // MarkerPath names the Bk() file that VerifyExistingRoot, VaultStore and OpenFileCore
            // later open and read.
            string MarkerPath = Path.Combine(Root, EncodedStringTable.Bk());
            if (Create) {
                // CreateDirectory does nothing when the folder exists, so an existing empty folder
                // is accepted as a new root; the next two checks refuse one that already has a
                // marker or any other entry.
                Directory.CreateDirectory(Root);
                if (File.Exists(MarkerPath)) {
                    throw new ServiceException(EncodedStringTable.Bq(), 0, 0);
                }
                if (Directory.EnumerateFileSystemEntries(Root).Any()) {
                    throw new ServiceException(EncodedStringTable.BR(), 0, 0);
                }
                // The new token is stored in State; VerifyExistingRoot and VerifyMarkerStream
                // later require the marker's token to equal State.rootToken.
                State.rootToken = Utilities.NewGuidString();
                // The marker is JSON holding version 1, the account id, the token and the Br()
                // string, the values VerifyMarkerStream later expects; it is written through
                // SecureStore.WriteFile.
                SecureStore.WriteFile(MarkerPath, Encoding.UTF8.GetBytes(Utilities.SerializeJson(new AccountScope<int, string, string, string>(1, State.accountId, State.rootToken, EncodedStringTable.Br()))));
                // File.SetAttributes sets the attributes to Hidden alone, replacing any the file
                // had.
                File.SetAttributes(MarkerPath, FileAttributes.Hidden);
                return;
            }
            VerifyExistingRoot(State, Root, AllowReparse);
        }

        /// <summary>
        /// Proves that Root is still the folder tied to this account. It opens the drive root by
        /// path, then each segment of Root by name under the previous handle, checking each level,
        /// and reads the marker through handles opened under Root. Each later open resolves its
        /// name inside the folder object already held, not by walking the full path again.
        /// </summary>
        private static void VerifyExistingRoot(SyncState State, string Root, Func<string, bool> AllowReparse) {
            // Every handle opened goes into Handles and stays open until the finally block, so
            // ancestors stay held while children are checked.
            List<SafeFileHandle> Handles = new List<SafeFileHandle>();
            try {
                // VerifyRoot throws on any failed check and otherwise returns true, a value nobody
                // reads. Each level must be a directory whose final path equals the path built so
                // far.
                Func<SafeFileHandle, string, bool> VerifyRoot = (Candidate, CandidatePath) => {
                    AttributeTagInfo RootTag;
                    ByHandleFileInfo RootInfo = QueryFileInfo(Candidate, out RootTag, EncodedStringTable.BQ());
                    // Bit 16 is the attribute this file reads as the folder flag elsewhere.
                    Ensure((RootInfo.FileAttributes & 16u) != 0u, EncodedStringTable.BQ());
                    VerifyFinalPath(Candidate, CandidatePath);
                    // Bit 1024 is the reparse-point attribute. Only Root may carry it, with the
                    // masked tag equal to the expected value and AllowReparse agreeing; every
                    // other level must report tag zero.
                    if ((RootInfo.FileAttributes & 1024u) != 0u) {
                        Ensure(CandidatePath.Equals(Root, StringComparison.OrdinalIgnoreCase) && (RootTag.ReparseTag & 4294905855u) == 2415919130u && AllowReparse != null && AllowReparse(CandidatePath), EncodedStringTable.BQ());
                    } else {
                        Ensure(RootTag.ReparseTag == 0u, EncodedStringTable.BQ());
                    }
                    return true;
                };
                string DriveRoot = Path.GetPathRoot(Root);
                string Current = DriveRoot;
                // Only the drive root is opened by path; each deeper level is opened by name from
                // its parent's handle.
                SafeFileHandle Handle = CreateFile(ToLongPath(DriveRoot), 1048736u, 3u, IntPtr.Zero, 3u, 36700160u, IntPtr.Zero);
                Handles.Add(Handle);
                VerifyRoot(Handle, DriveRoot);
                // Segments come from the part of Root after the drive root, split on backslash
                // with empty parts dropped, so C:\a\b yields a then b.
                foreach (string Segment in Root.Substring(DriveRoot.Length).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries)) {
                    Current = Path.Combine(Current, Segment);
                    // OpenRelative throws with the NT error code when a segment cannot be opened
                    // as a directory.
                    Handle = OpenRelative(Handle, Segment, 1048736u, 3u, 1u, true);
                    Handles.Add(Handle);
                    VerifyRoot(Handle, Current);
                }
                string MarkerPath = Path.Combine(Root, EncodedStringTable.Bk());
                // The marker is opened twice. This first handle only reads identity and size, and
                // its file id becomes MarkerId, which the second handle must match.
                SafeFileHandle Probe = OpenRelative(Handle, EncodedStringTable.Bk(), 1048704u, 1u, 1u, false);
                Handles.Add(Probe);
                AttributeTagInfo ProbeTag;
                ByHandleFileInfo ProbeInfo = QueryFileInfo(Probe, out ProbeTag, EncodedStringTable.BS());
                string MarkerId = FormatFileId(ProbeInfo);
                // Passing MarkerId as both actual and expected id makes IsValidRegularFile check
                // only attributes, tag, single link and id shape; the size must fit in 4096 bytes
                // with a zero high part.
                Ensure(IsValidRegularFile(ProbeInfo.FileAttributes, ProbeTag.ReparseTag, ProbeInfo.NumberOfLinks, MarkerId, MarkerId) && ProbeInfo.FileSizeHigh == 0u && ProbeInfo.FileSizeLow <= 4096u, EncodedStringTable.BS());
                VerifyFinalPath(Probe, MarkerPath);
                // The reading handle is opened under the same Root handle; a different file id
                // from the probe's, such as after the marker was replaced between the two opens,
                // fails the check below.
                SafeFileHandle Reader = OpenRelative(Handle, EncodedStringTable.Bk(), 2148532352u, 1u, 1u, false);
                Handles.Add(Reader);
                ByHandleFileInfo ReaderInfo = QueryFileInfo(Reader, out ProbeTag, EncodedStringTable.BS());
                // The reader must be the probe's file, still regular, single-link and at most 4096
                // bytes.
                Ensure(IsValidRegularFile(ReaderInfo.FileAttributes, ProbeTag.ReparseTag, ReaderInfo.NumberOfLinks, FormatFileId(ReaderInfo), MarkerId) && ReaderInfo.FileSizeHigh == 0u && ReaderInfo.FileSizeLow <= 4096u, EncodedStringTable.BS());
                VerifyFinalPath(Reader, MarkerPath);
                // FileStream takes over the reader handle; the StreamReader detects a byte order
                // mark and is told to leave the stream open.
                using (FileStream MarkerStream = new FileStream(Reader, FileAccess.Read, 4096, false)) {
                    using (StreamReader Text = new StreamReader(MarkerStream, Encoding.UTF8, true, 1024, true)) {
                        // The stream length is checked again in case it differs from the size the
                        // handle reported.
                        Ensure(MarkerStream.Length <= 4096L, EncodedStringTable.BS());
                        Dictionary<string, object> Marker = Utilities.DeserializeJson<Dictionary<string, object>>(Text.ReadToEnd());
                        object AccountId, RootToken;
                        // Only the account id and root token are compared here; kind and version
                        // are checked by VerifyMarkerStream on later opens. A missing key or
                        // different value fails with Bt().
                        Ensure(Marker.TryGetValue(EncodedStringTable.Bs(), out AccountId) && Convert.ToString(AccountId) == State.accountId && Marker.TryGetValue(EncodedStringTable.BT(), out RootToken) && Convert.ToString(RootToken) == State.rootToken, EncodedStringTable.Bt());
                    }
                }
            } finally {
                // Handles close in reverse order of opening, children before parents, whether or
                // not a check threw.
                for (int Index = Handles.Count - 1; Index >= 0; Index--) {
                    Handles[Index].Dispose();
                }
            }
        }

        /// <summary>
        /// Lists every entry under Root breadth-first through path-based APIs, returning relative
        /// paths, sizes, file ids and reparse state. The queue holds relative folder paths, with
        /// T() standing for Root itself, so entries come out level by level.
        /// </summary>
        internal static List<FileEntry> EnumerateEntries(string Root, Func<string, bool> AllowReparse) {
            List<FileEntry> Entries = new List<FileEntry>();
            Queue<string> Pending = new Queue<string>();
            Pending.Enqueue(EncodedStringTable.T());
            while (Pending.Count > 0) {
                string Parent = Pending.Dequeue();
                // Each queued relative path is rebuilt through CombineUnderRoot, so a folder name
                // that would resolve outside Root throws.
                foreach (string FullPath in Directory.EnumerateFileSystemEntries(Parent == EncodedStringTable.T() ? Root : CombineUnderRoot(Root, Parent))) {
                    string Name = Path.GetFileName(FullPath);
                    // At the top level only, the Bk() marker and the BL() recovery folder are
                    // skipped, so the recovery tree is not walked.
                    if (Parent == EncodedStringTable.T() && (Name.Equals(EncodedStringTable.Bk(), StringComparison.OrdinalIgnoreCase) || Name.Equals(EncodedStringTable.BL(), StringComparison.OrdinalIgnoreCase))) {
                        continue;
                    }
                    // At every level, names equal to BU() or Bu(), or matching the Bl() pattern,
                    // are skipped along with anything beneath them.
                    if (Name.Equals(EncodedStringTable.BU(), StringComparison.OrdinalIgnoreCase) || Name.Equals(EncodedStringTable.Bu(), StringComparison.OrdinalIgnoreCase) || Regex.IsMatch(Name, EncodedStringTable.Bl(), RegexOptions.IgnoreCase)) {
                        continue;
                    }
                    // Child relative paths join the parent path and name with av().
                    string Relative = Parent == EncodedStringTable.T() ? Name : Parent + EncodedStringTable.av() + Name;
                    FileAttributes Attributes = File.GetAttributes(FullPath);
                    bool IsFolder = (Attributes & FileAttributes.Directory) != 0;
                    bool IsPlaceholder = false;
                    // A reparse point must carry the expected tag and be approved by AllowReparse,
                    // or the whole enumeration throws; AllowReparse must not be null when such an
                    // entry exists.
                    if ((Attributes & FileAttributes.ReparsePoint) != 0) {
                        IsPlaceholder = HasExpectedReparseTag(FullPath) && AllowReparse(FullPath);
                        if (!IsPlaceholder) {
                            throw new ServiceException(EncodedStringTable.BV(), 0, 0);
                        }
                    }
                    // Only approved reparse entries that carry the offline attribute or bit
                    // 0x400000 count as dehydrated.
                    bool IsDehydrated = IsPlaceholder && (Attributes & (FileAttributes.Offline | (FileAttributes)0x400000)) != 0;
                    // FileId holds the volume-serial plus file-index identity.
                    Entries.Add(new FileEntry { Relative = Relative, ParentRelative = Parent, LeafName = Name, IsFolder = IsFolder, IsPlaceholder = IsPlaceholder, IsDehydrated = IsDehydrated, Size = IsFolder ? 0L : new FileInfo(FullPath).Length, FileId = ReadFileIdentity(FullPath) });
                    // Folders are queued even when they are approved reparse points, so their
                    // contents are listed as well.
                    if (IsFolder) {
                        Pending.Enqueue(Relative);
                    }
                }
            }
            return Entries;
        }

        /// <summary>
        /// Opens FullPath by path and returns the volume serial, high file index and low file
        /// index, each formatted with BW(), joined in that order. This matches FormatFileId, so ids
        /// from enumeration compare with ids read from open handles. A failed open or query throws
        /// IOException rather than ServiceException.
        /// </summary>
        internal static string ReadFileIdentity(string FullPath) {
            using (SafeFileHandle Handle = CreateFile(ToLongPath(FullPath), 128u, 7u, IntPtr.Zero, 3u, 35651584u, IntPtr.Zero)) {
                ByHandleFileInfo Info;
                if (Handle.IsInvalid || !GetFileInformationByHandle(Handle, out Info)) {
                    throw new IOException(EncodedStringTable.Bv());
                }
                return Info.VolumeSerialNumber.ToString(EncodedStringTable.BW()) + Info.FileIndexHigh.ToString(EncodedStringTable.BW()) + Info.FileIndexLow.ToString(EncodedStringTable.BW());
            }
        }

        /// <summary>
        /// Reports whether FullPath carries the expected reparse tag: the tag masked with
        /// 4294905855 must equal 2415919130, the same test used throughout this file.
        /// </summary>
        internal static bool HasExpectedReparseTag(string FullPath) {
            using (SafeFileHandle Handle = CreateFile(ToLongPath(FullPath), 128u, 7u, IntPtr.Zero, 3u, 35651584u, IntPtr.Zero)) {
                AttributeTagInfo Tag;
                // A failed open or query returns false rather than throwing, though ToLongPath can
                // still throw for a malformed path.
                return !Handle.IsInvalid && GetFileInformationByHandleEx(Handle, 9, out Tag, 8u) && (Tag.ReparseTag & 4294905855u) == 2415919130u;
            }
        }

        /// <summary>
        /// A regular file passes when none of the bits in 4461648 is set, the reparse tag is zero,
        /// it has exactly one link, ExpectedId is accepted by IsWellFormedId with 24, and ActualId
        /// equals ExpectedId. Callers pass the same id twice when only the shape checks are wanted,
        /// as on a first open.
        /// </summary>
        internal static bool IsValidRegularFile(uint Attributes, uint ReparseTag, uint LinkCount, string ActualId, string ExpectedId) {
            return (Attributes & 4461648u) == 0u && ReparseTag == 0u && LinkCount == 1u && Utilities.IsWellFormedId(ExpectedId, 24) && ActualId == ExpectedId;
        }

        /// <summary>
        /// The excluded mask 4460624 is 4461648 minus 1024, so here the reparse bit must be set
        /// rather than clear, and the masked tag must match the expected value; the link and id
        /// rules are the same as for regular files.
        /// </summary>
        internal static bool IsValidReparseFile(uint Attributes, uint ReparseTag, uint LinkCount, string ActualId, string ExpectedId) {
            return (Attributes & 4460624u) == 0u && (Attributes & 1024u) != 0u && (ReparseTag & 4294905855u) == 2415919130u && LinkCount == 1u && Utilities.IsWellFormedId(ExpectedId, 24) && ActualId == ExpectedId;
        }

        /// <summary>
        /// Same composition as ReadFileIdentity, so both give comparable strings for one file.
        /// </summary>
        private static string FormatFileId(ByHandleFileInfo Info) {
            return Info.VolumeSerialNumber.ToString(EncodedStringTable.BW()) + Info.FileIndexHigh.ToString(EncodedStringTable.BW()) + Info.FileIndexLow.ToString(EncodedStringTable.BW());
        }

        /// <summary>
        /// Every failed check becomes a ServiceException carrying Message and two zero codes.
        /// </summary>
        private static void Ensure(bool Condition, string Message) {
            if (!Condition) {
                throw new ServiceException(Message, 0, 0);
            }
        }

        /// <summary>
        /// Both queries must succeed on a valid handle; the class 9 query supplies the reparse tag,
        /// which the other structure lacks.
        /// </summary>
        private static ByHandleFileInfo QueryFileInfo(SafeFileHandle Handle, out AttributeTagInfo Tag, string Message) {
            ByHandleFileInfo Info = default(ByHandleFileInfo);
            Tag = default(AttributeTagInfo);
            // Outputs start as defaults, and Ensure throws before a half-filled result could be
            // used.
            Ensure(!Handle.IsInvalid && GetFileInformationByHandle(Handle, out Info) && GetFileInformationByHandleEx(Handle, 9, out Tag, 8u), Message);
            return Info;
        }

        /// <summary>
        /// Fails unless the handle's current final path equals ExpectedPath in ToLongPath form,
        /// ignoring case. It runs after nearly every check, so an entry renamed or moved since it
        /// was opened, itself or through an ancestor, is caught.
        /// </summary>
        private static void VerifyFinalPath(SafeFileHandle Handle, string ExpectedPath) {
            StringBuilder Buffer = new StringBuilder(32768);
            uint Length = GetFinalPathNameByHandle(Handle, Buffer, (uint)Buffer.Capacity, 0u);
            // A return of zero, or one not below the 32768-character capacity, fails as well.
            Ensure(Length > 0u && Length < Buffer.Capacity && string.Equals(Buffer.ToString(), ToLongPath(ExpectedPath), StringComparison.OrdinalIgnoreCase), EncodedStringTable.Bw());
        }

        /// <summary>
        /// Opens Name inside the folder held by Parent and returns a handle the caller owns. Name
        /// must be one component: non-blank, at most 255 characters, not Bi() or BJ(), without
        /// backslash, slash, colon or NUL, and without trailing spaces or dots.
        /// </summary>
        private static SafeFileHandle OpenRelative(SafeFileHandle Parent, string Name, uint Access, uint Share, uint Disposition, bool IsDirectory) {
            Ensure(!string.IsNullOrWhiteSpace(Name) && Name.Length <= 255 && Name != EncodedStringTable.Bi() && Name != EncodedStringTable.BJ() && Name.IndexOfAny(new[] { '\\', '/', ':', '\0' }) < 0 && Name == Name.TrimEnd(' ', '.'), EncodedStringTable.BX());
            IntPtr NameBuffer = Marshal.StringToHGlobalUni(Name);
            IntPtr NamePointer = IntPtr.Zero;
            bool ParentReferenced = false;
            SafeFileHandle Handle = null;
            try {
                // Lengths are in bytes: a 255-character name gives 510 and 512, well inside
                // ushort; checked would throw rather than wrap.
                UnicodeString Unicode = new UnicodeString { Length = checked((ushort)(Name.Length * 2)), MaximumLength = checked((ushort)(Name.Length * 2 + 2)), Buffer = NameBuffer };
                NamePointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UnicodeString)));
                Marshal.StructureToPtr(Unicode, NamePointer, false);
                // The reference keeps Parent's raw handle valid while it sits in ObjectAttributes;
                // finally releases it only if it was taken.
                Parent.DangerousAddRef(ref ParentReferenced);
                ObjectAttributes Attributes = new ObjectAttributes { Length = (uint)Marshal.SizeOf(typeof(ObjectAttributes)), RootDirectory = Parent.DangerousGetHandle(), ObjectName = NamePointer, Attributes = 64u };
                IoStatusBlock Status;
                // IsDirectory selects both the file attributes and the create options, so one
                // helper opens folders and files.
                int NtStatus = NtCreateFile(out Handle, Access, ref Attributes, out Status, IntPtr.Zero, (uint)(IsDirectory ? 16 : 128), Share, Disposition, (uint)(2097184 | (IsDirectory ? 1 : 4194370)), IntPtr.Zero, 0u);
                // A nonzero status or an invalid handle both count as failure, and any handle
                // returned alongside a failure is closed before the throw.
                if (NtStatus != 0 || Handle == null || Handle.IsInvalid) {
                    if (Handle != null) {
                        Handle.Dispose();
                    }
                    // The message is Bx() followed by the DOS error code; callers compare a
                    // failure's description with bQ() or bq() to treat it as absence.
                    throw new ServiceException(EncodedStringTable.Bx() + RtlNtStatusToDosError(NtStatus).ToString(), 0, 0);
                }
                return Handle;
            } finally {
                if (ParentReferenced) {
                    Parent.DangerousRelease();
                }
                if (NamePointer != IntPtr.Zero) {
                    Marshal.FreeHGlobal(NamePointer);
                }
                Marshal.FreeHGlobal(NameBuffer);
            }
        }

        /// <summary>
        /// Requires a directory with the reparse bit clear, since 1040 is 1024 plus 16 and the
        /// masked value must be exactly 16, a zero tag, an unchanged id when ExpectedId is given,
        /// and a matching final path. Returns the id so callers can pin it and pass it back later.
        /// </summary>
        private static string VerifyPlainDirectory(SafeFileHandle Handle, string ExpectedPath, string ExpectedId = null) {
            AttributeTagInfo Tag;
            ByHandleFileInfo Info = QueryFileInfo(Handle, out Tag, EncodedStringTable.BY());
            string Id = FormatFileId(Info);
            Ensure((Info.FileAttributes & 1040u) == 16u && Tag.ReparseTag == 0u && (ExpectedId == null || Id == ExpectedId), EncodedStringTable.By());
            VerifyFinalPath(Handle, ExpectedPath);
            return Id;
        }

        /// <summary>
        /// Rechecks the marker through its open handle and stream: same file id as MarkerId, at
        /// most 4096 bytes, still at MarkerPath, and content naming this account, this root token,
        /// the Br() kind and version 1.
        /// </summary>
        private static void VerifyMarkerStream(FileStream Stream, SafeFileHandle Handle, string MarkerPath, string MarkerId, SyncState State) {
            AttributeTagInfo Tag;
            ByHandleFileInfo Info = QueryFileInfo(Handle, out Tag, EncodedStringTable.BZ());
            Ensure(IsValidRegularFile(Info.FileAttributes, Tag.ReparseTag, Info.NumberOfLinks, FormatFileId(Info), MarkerId) && Info.FileSizeHigh == 0u && Info.FileSizeLow <= 4096u && Stream.Length <= 4096L, EncodedStringTable.BZ());
            VerifyFinalPath(Handle, MarkerPath);
            // The stream is rewound before and after reading, so each repeated call sees the whole
            // file.
            Stream.Position = 0L;
            string Content;
            // leaveOpen is true, so disposing this reader keeps the marker stream usable for the
            // next check.
            using (StreamReader Reader = new StreamReader(Stream, Encoding.UTF8, true, 1024, true)) {
                Content = Reader.ReadToEnd();
            }
            Stream.Position = 0L;
            Dictionary<string, object> Marker = Utilities.DeserializeJson<Dictionary<string, object>>(Content);
            object AccountId, RootToken, Kind, Version;
            // The version value must be a boxed int equal to 1; a number deserialized as any other
            // type fails.
            Ensure(Marker.TryGetValue(EncodedStringTable.Bs(), out AccountId) && Convert.ToString(AccountId) == State.accountId && Marker.TryGetValue(EncodedStringTable.BT(), out RootToken) && Convert.ToString(RootToken) == State.rootToken && Marker.TryGetValue(EncodedStringTable.Bz(), out Kind) && Convert.ToString(Kind) == EncodedStringTable.Br() && Marker.TryGetValue(EncodedStringTable.bA(), out Version) && Version is int && (int)Version == 1, EncodedStringTable.ba());
        }

        /// <summary>
        /// Opens a published file at Node.relative that must be a plain regular file; read-only
        /// unless Writable.
        /// </summary>
        internal static LockedSession OpenFile(SyncState State, SyncNode Node, Func<string, bool> AllowRootReparse, Func<string, bool> AllowChildReparse, bool Writable = false) {
            return OpenFileCore(State, Node, AllowRootReparse, AllowChildReparse, Writable, false, null, false, false, false);
        }

        /// <summary>
        /// Same as OpenFile for a node not yet published: it must have no remote and a key accepted
        /// at 32.
        /// </summary>
        internal static LockedSession OpenUnpublishedFile(SyncState State, SyncNode Node, Func<string, bool> AllowRootReparse, Func<string, bool> AllowChildReparse, bool Writable = false) {
            return OpenFileCore(State, Node, AllowRootReparse, AllowChildReparse, Writable, false, null, false, true, false);
        }

        /// <summary>
        /// Opens a published placeholder; AllowFileReparse is required, and Writable defaults to
        /// true here, unlike the other openers.
        /// </summary>
        internal static LockedSession OpenPlaceholder(SyncState State, SyncNode Node, Func<string, bool> AllowRootReparse, Func<string, bool> AllowChildReparse, Func<string, bool> AllowFileReparse, bool Writable = true) {
            Ensure(AllowFileReparse != null, EncodedStringTable.bB());
            return OpenFileCore(State, Node, AllowRootReparse, AllowChildReparse, Writable, false, AllowFileReparse, true, false, false);
        }

        /// <summary>
        /// Unpublished placeholder: the node also needs a materializedRemote with well-formed id
        /// and etag.
        /// </summary>
        internal static LockedSession OpenUnpublishedPlaceholder(SyncState State, SyncNode Node, Func<string, bool> AllowRootReparse, Func<string, bool> AllowChildReparse, Func<string, bool> AllowFileReparse, bool Writable = false) {
            Ensure(AllowFileReparse != null, EncodedStringTable.bB());
            return OpenFileCore(State, Node, AllowRootReparse, AllowChildReparse, Writable, false, AllowFileReparse, true, true, false);
        }

        /// <summary>
        /// Opens the node's pending canonical backup instead of Node.relative; the path must have
        /// the three-segment form checked in OpenFileCore.
        /// </summary>
        internal static LockedSession OpenCanonicalBackup(SyncState State, SyncNode Node, Func<string, bool> AllowRootReparse, Func<string, bool> AllowChildReparse, Func<string, bool> AllowFileReparse = null, bool Writable = false) {
            return OpenFileCore(State, Node, AllowRootReparse, AllowChildReparse, Writable, true, AllowFileReparse, false, false, false);
        }

        /// <summary>
        /// Builds a LockedSession for one file node. It checks node and state, verifies the root,
        /// picks the path (node, canonical backup or recovery copy), opens each folder from Root to
        /// the file's parent by full path, reads the marker, then opens the file twice and checks
        /// both handles. The returned closures recheck that chain on every call; any exception
        /// closes everything opened so far and rethrows.
        /// </summary>
        private static LockedSession OpenFileCore(SyncState State, SyncNode Node, Func<string, bool> AllowRootReparse, Func<string, bool> AllowChildReparse, bool Writable, bool UseCanonicalBackup, Func<string, bool> AllowFileReparse, bool Placeholder, bool Unpublished = false, bool UseRecovery = false) {
            // The node must be in State, a non-retired file with a well-formed fileId. Unpublished
            // nodes need no remote and a key; unpublished placeholders also need
            // materializedRemote id and etag. Published nodes need a remote with a well-formed id.
            Ensure(State != null && Node != null && State.nodes.Contains(Node) && !Node.folder && !Node.retired && Utilities.IsWellFormedId(Node.fileId, 24) && (Unpublished ? Node.remote == null && Utilities.IsWellFormedId(Node.key, 32) && (!Placeholder || Node.materializedRemote != null && Utilities.IsWellFormedId(Node.materializedRemote.id, 32) && Utilities.IsWellFormedId(Node.materializedRemote.etag, 64)) : Node.remote != null && Utilities.IsWellFormedId(Node.remote.id, 32)), EncodedStringTable.bb());
            // Only two modes are accepted, and placeholders only in Bf(); bC() is treated as local
            // mode below.
            Ensure(State.mode == EncodedStringTable.Bf() || State.mode == EncodedStringTable.bC(), EncodedStringTable.bc());
            Ensure(!Placeholder || State.mode == EncodedStringTable.Bf(), EncodedStringTable.bD());
            bool LocalMode = State.mode == EncodedStringTable.bC();
            // Both filters are required even in local mode; outside it the root must already be
            // approved by AllowRootReparse.
            Ensure(!string.IsNullOrWhiteSpace(State.accountId) && Utilities.IsWellFormedId(State.rootToken, 32) && AllowRootReparse != null && AllowChildReparse != null && (LocalMode || AllowRootReparse(State.root)), EncodedStringTable.bd());
            // Local mode passes a filter that refuses everything, so a reparse-point root fails
            // there.
            PrepareRoot(State, false, LocalMode ? (Func<string, bool>)(Candidate => false) : AllowRootReparse);
            string Relative = Node.relative;
            if (UseCanonicalBackup) {
                string[] BackupParts = (Node.canonicalBackup ?? EncodedStringTable.T()).Split('\\');
                // A canonical backup path must have exactly three backslash segments: BL(), a name
                // matching bE(), and a non-empty leaf; Node.pendingCanonical must also be set.
                Ensure(Node.pendingCanonical && BackupParts.Length == 3 && BackupParts[0].Equals(EncodedStringTable.BL(), StringComparison.OrdinalIgnoreCase) && Regex.IsMatch(BackupParts[1], EncodedStringTable.bE()) && !string.IsNullOrEmpty(BackupParts[2]), EncodedStringTable.be());
                Relative = Node.canonicalBackup;
            }
            if (UseRecovery) {
                // Recovery opens need the node's recovery fields to name this fileId and relative
                // path with a non-blank reason; the file is then read from
                // recoveryPendingRelative.
                Ensure(Node.recoveryPendingFileId == Node.fileId && Node.recoveryPendingOriginalRelative == Node.relative && !string.IsNullOrWhiteSpace(Node.recoveryPendingReason), EncodedStringTable.bF());
                Relative = Node.recoveryPendingRelative;
            }
            string Root = Path.GetFullPath(State.root).TrimEnd('\\');
            // CombineUnderRoot throws if the chosen relative path would resolve outside Root.
            string FilePath = CombineUnderRoot(Root, Relative);
            string FileId = Node.fileId;
            string MarkerPath = Path.Combine(Root, EncodedStringTable.Bk());
            // Handles and Streams become the session's own lists; Chain keeps each folder's path,
            // handle and the id read when it was opened.
            List<SafeFileHandle> Handles = new List<SafeFileHandle>();
            List<FileStream> Streams = new List<FileStream>();
            List<Tuple<string, SafeFileHandle, string>> Chain = new List<Tuple<string, SafeFileHandle, string>>();
            FileStream MarkerStream = null;
            FileStream ContentStream = null;
            try {
                // Folders lists Root and then each ancestor of the file under it, shallowest
                // first, but not the file. Example: a path of three segments gives Root plus two
                // folders; a top-level file leaves Root alone.
                List<string> Folders = new List<string> { Root };
                string Current = EncodedStringTable.T();
                string[] Segments = Relative.Split('\\');
                for (int Index = 0; Index < Segments.Length - 1; Index++) {
                    Current = Current == EncodedStringTable.T() ? Segments[Index] : Current + EncodedStringTable.av() + Segments[Index];
                    Folders.Add(CombineUnderRoot(Root, Current));
                }
                // ValidateAll rechecks every chain folder: still a directory with its pinned id
                // and the same final path. Canonical-backup and recovery opens require plain
                // non-root folders; otherwise a reparse folder needs the expected tag and root or
                // child approval, and each non-root folder must match a live folder node with the
                // same relative path, ignoring case, and the same id.
                Action ValidateAll = () => {
                    foreach (Tuple<string, SafeFileHandle, string> Entry in Chain) {
                        AttributeTagInfo EntryTag;
                        ByHandleFileInfo EntryInfo = QueryFileInfo(Entry.Item2, out EntryTag, EncodedStringTable.bf());
                        Ensure((EntryInfo.FileAttributes & 16u) != 0u && FormatFileId(EntryInfo) == Entry.Item3, EncodedStringTable.Hm());
                        VerifyFinalPath(Entry.Item2, Entry.Item1);
                        // This plain-directory check also covers Root, so a local-mode session
                        // rejects a reparse point anywhere on the chain.
                        if (State.mode == EncodedStringTable.bC()) {
                            VerifyPlainDirectory(Entry.Item2, Entry.Item1, Entry.Item3);
                        }
                        if ((UseCanonicalBackup || UseRecovery) && !Entry.Item1.Equals(Root, StringComparison.OrdinalIgnoreCase)) {
                            VerifyPlainDirectory(Entry.Item2, Entry.Item1, Entry.Item3);
                        } else {
                            if ((EntryInfo.FileAttributes & 1024u) != 0u) {
                                Ensure((EntryTag.ReparseTag & 4294905855u) == 2415919130u && (Entry.Item1.Equals(Root, StringComparison.OrdinalIgnoreCase) ? AllowRootReparse(Entry.Item1) : AllowChildReparse(Entry.Item1)), EncodedStringTable.HN());
                            }
                            if (!Entry.Item1.Equals(Root, StringComparison.OrdinalIgnoreCase)) {
                                // The node comparison uses the path below Root without its leading
                                // backslash, so Root\a\b is compared as a\b.
                                string EntryRelative = Entry.Item1.Substring(Root.Length + 1);
                                Ensure(State.nodes.Any(Folder => !Folder.retired && Folder.folder && Folder.relative.Equals(EntryRelative, StringComparison.OrdinalIgnoreCase) && Folder.fileId == Entry.Item3), EncodedStringTable.Hm());
                            }
                        }
                    }
                };
                // Folders are opened by full path; the id captured here is what ValidateAll later
                // demands, so a folder replaced after this point fails the next check.
                foreach (string ChainPath in Folders) {
                    SafeFileHandle FolderHandle = CreateFile(ToLongPath(ChainPath), 1048736u, 3u, IntPtr.Zero, 3u, 36700160u, IntPtr.Zero);
                    Handles.Add(FolderHandle);
                    AttributeTagInfo FolderTag;
                    ByHandleFileInfo FolderInfo = QueryFileInfo(FolderHandle, out FolderTag, EncodedStringTable.bf());
                    Chain.Add(Tuple.Create(ChainPath, FolderHandle, FormatFileId(FolderInfo)));
                }
                // The first full check runs only after every folder is open and pinned.
                ValidateAll();
                // The marker is opened by path here, first for identity and size, then for
                // reading, and both handles must report the same file id.
                SafeFileHandle MarkerProbe = CreateFile(ToLongPath(MarkerPath), 128u, 1u, IntPtr.Zero, 3u, 36700160u, IntPtr.Zero);
                Handles.Add(MarkerProbe);
                AttributeTagInfo MarkerTag;
                ByHandleFileInfo MarkerInfo = QueryFileInfo(MarkerProbe, out MarkerTag, EncodedStringTable.BZ());
                string MarkerId = FormatFileId(MarkerInfo);
                Ensure(IsValidRegularFile(MarkerInfo.FileAttributes, MarkerTag.ReparseTag, MarkerInfo.NumberOfLinks, MarkerId, MarkerId) && MarkerInfo.FileSizeHigh == 0u && MarkerInfo.FileSizeLow <= 4096u, EncodedStringTable.BZ());
                SafeFileHandle MarkerReader = CreateFile(ToLongPath(MarkerPath), 2147483776u, 1u, IntPtr.Zero, 3u, 36700160u, IntPtr.Zero);
                Handles.Add(MarkerReader);
                AttributeTagInfo ReaderTag;
                ByHandleFileInfo ReaderInfo = QueryFileInfo(MarkerReader, out ReaderTag, EncodedStringTable.BZ());
                Ensure(IsValidRegularFile(ReaderInfo.FileAttributes, ReaderTag.ReparseTag, ReaderInfo.NumberOfLinks, FormatFileId(ReaderInfo), MarkerId) && ReaderInfo.FileSizeHigh == 0u && ReaderInfo.FileSizeLow <= 4096u, EncodedStringTable.BZ());
                VerifyFinalPath(MarkerReader, MarkerPath);
                // The marker stream stays open for the whole session; each ValidateChain rereads
                // it through VerifyMarkerStream.
                MarkerStream = new FileStream(MarkerReader, FileAccess.Read, 4096, false);
                VerifyMarkerStream(MarkerStream, MarkerReader, MarkerPath, MarkerId, State);
                // CheckEntry accepts a valid regular file with the node's fileId when no
                // placeholder is asked for. Otherwise it accepts only in Bf() mode, with
                // AllowFileReparse present, a valid reparse file with the node's id that the
                // filter approves; so a placeholder open never accepts a regular file.
                Func<ByHandleFileInfo, AttributeTagInfo, bool> CheckEntry = (Info, Tag) => {
                    bool Regular = IsValidRegularFile(Info.FileAttributes, Tag.ReparseTag, Info.NumberOfLinks, FormatFileId(Info), FileId);
                    if (!Placeholder & Regular) {
                        return true;
                    }
                    return State.mode == EncodedStringTable.Bf() && AllowFileReparse != null && IsValidReparseFile(Info.FileAttributes, Tag.ReparseTag, Info.NumberOfLinks, FormatFileId(Info), FileId) && AllowFileReparse(FilePath);
                };
                // The first content handle is a probe for identity; it stays open and is the
                // handle Rename later renames.
                SafeFileHandle ContentProbe = CreateFile(ToLongPath(FilePath), 65664u, 1u, IntPtr.Zero, 3u, 36700160u, IntPtr.Zero);
                Handles.Add(ContentProbe);
                AttributeTagInfo ProbeTag;
                ByHandleFileInfo ProbeInfo = QueryFileInfo(ContentProbe, out ProbeTag, EncodedStringTable.bG());
                Ensure(CheckEntry(ProbeInfo, ProbeTag), EncodedStringTable.bg());
                VerifyFinalPath(ContentProbe, FilePath);
                // The chain is checked again between the probe and the reading open.
                ValidateAll();
                // The reading handle must pass the same CheckEntry test against the node's fileId,
                // so both handles refer to one file.
                SafeFileHandle ContentHandle = CreateFile(ToLongPath(FilePath), 2147483776u, 5u, IntPtr.Zero, 3u, 36700160u, IntPtr.Zero);
                Handles.Add(ContentHandle);
                AttributeTagInfo ContentTag;
                ByHandleFileInfo ContentInfo = QueryFileInfo(ContentHandle, out ContentTag, EncodedStringTable.bG());
                // Capping FileSizeHigh at 2147483647 keeps the combined length a non-negative
                // long.
                Ensure(CheckEntry(ContentInfo, ContentTag) && ContentInfo.FileSizeHigh <= 2147483647u, EncodedStringTable.bg());
                VerifyFinalPath(ContentHandle, FilePath);
                // ContentLength joins the two halves: FileSizeHigh 1 and FileSizeLow 16 give
                // 4294967312 bytes. Revalidate later requires the size to stay exactly this.
                long ContentLength = (long)ContentInfo.FileSizeHigh << 32 | ContentInfo.FileSizeLow;
                ContentStream = new FileStream(ContentHandle, FileAccess.Read, 65536, false);
                // The read stream must not allow writing and must agree with the size the handle
                // reported.
                Ensure(!ContentStream.CanWrite && ContentStream.Length == ContentLength, EncodedStringTable.bH());
                // ValidateRename and ValidateRecovery start as no-ops; Rename and
                // CreateRecoveryPath replace them, so once either has run, every later
                // ValidateChain also rechecks the new folders.
                Action ValidateRename = () => { };
                Action ValidateRecovery = () => { };
                bool Finished = false;
                // ValidateChain confirms State still has the same mode and full root path, reruns
                // the folder, recovery and rename checks, rereads the marker, and outside local
                // mode asks again for root approval. It does not look at the file itself.
                Action ValidateChain = () => {
                    Ensure(State.mode == (LocalMode ? EncodedStringTable.bC() : EncodedStringTable.Bf()) && string.Equals(Path.GetFullPath(State.root).TrimEnd('\\'), Root, StringComparison.OrdinalIgnoreCase), EncodedStringTable.Hn());
                    ValidateAll();
                    ValidateRecovery();
                    ValidateRename();
                    VerifyMarkerStream(MarkerStream, MarkerReader, MarkerPath, MarkerId, State);
                    Ensure(LocalMode || AllowRootReparse(Root), EncodedStringTable.HO());
                };
                // Revalidate adds the file: session not finished, CheckEntry still passing, the
                // same length as at open, and still at FilePath.
                Action Revalidate = () => {
                    Ensure(!Finished, EncodedStringTable.Ho());
                    ValidateChain();
                    AttributeTagInfo CurrentTag;
                    ByHandleFileInfo CurrentInfo = QueryFileInfo(ContentHandle, out CurrentTag, EncodedStringTable.bG());
                    Ensure(CheckEntry(CurrentInfo, CurrentTag) && (long)((ulong)CurrentInfo.FileSizeHigh << 32 | CurrentInfo.FileSizeLow) == ContentLength, EncodedStringTable.bg());
                    VerifyFinalPath(ContentHandle, FilePath);
                };
                // The session is checked once in full before it is returned.
                Revalidate();
                // Finish runs a last full check, closes the read stream and the probe, marks the
                // session finished and checks the chain once more. After it, Revalidate and every
                // operation that calls it throw Ho().
                Action Finish = () => {
                    Revalidate();
                    ContentStream.Dispose();
                    ContentProbe.Dispose();
                    Finished = true;
                    ValidateChain();
                };
                // Each writable operation may run once per session; its counter is bumped before
                // the check, so even a first attempt that throws later blocks a second one.
                int RenameCount = 0;
                Action<string> Rename = null;
                Func<string, string, string> CreateRecoveryPath = null;
                Func<Stream, long, string, Tuple<string, string>> WriteTempStream = null;
                SafeFileHandle RootHandle = null;
                // OpenRoot opens Root by path on first use, requires the same id as the first
                // chain entry and caches the handle; later calls return the cached handle.
                Func<SafeFileHandle> OpenRoot = () => {
                    if (RootHandle == null) {
                        RootHandle = CreateFile(ToLongPath(Root), 1048736u, 3u, IntPtr.Zero, 3u, 36700160u, IntPtr.Zero);
                        Handles.Add(RootHandle);
                        AttributeTagInfo RootTag;
                        ByHandleFileInfo RootInfo = QueryFileInfo(RootHandle, out RootTag, EncodedStringTable.bf());
                        Ensure(FormatFileId(RootInfo) == Chain[0].Item3 && (RootInfo.FileAttributes & 16u) != 0u, EncodedStringTable.Hm());
                        VerifyFinalPath(RootHandle, Root);
                        Revalidate();
                    }
                    return RootHandle;
                };
                if (Writable) {
                    int RecoveryPathCount = 0;
                    int TempStreamCount = 0;
                    // CreateRecoveryPath opens or creates BL() under Root, creates a new folder
                    // inside it, writes a quarantine record there and returns the full path the
                    // file would have inside it; it does not move the file.
                    CreateRecoveryPath = (TargetRelative, Reason) => {
                        int Count = RecoveryPathCount;
                        RecoveryPathCount = Count + 1;
                        Ensure(Count == 0, EncodedStringTable.Hr());
                        Revalidate();
                        string LeafName = Path.GetFileName(CombineUnderRoot(Root, TargetRelative));
                        Ensure(!string.IsNullOrEmpty(Reason) && Reason.Length <= 1024, EncodedStringTable.HS());
                        // A leaf equal to bL(), the record file written below, gets the bl()
                        // suffix, so it is renamed away from the record's name.
                        if (LeafName.Equals(EncodedStringTable.bL(), StringComparison.OrdinalIgnoreCase)) {
                            LeafName = AppendNameSuffix(LeafName, EncodedStringTable.bl());
                        }
                        // Disposition 3 opens BL() when present and creates it when not; it must
                        // be a plain directory either way.
                        SafeFileHandle RecoveryRoot = OpenRelative(OpenRoot(), EncodedStringTable.BL(), 1048736u, 3u, 3u, true);
                        Handles.Add(RecoveryRoot);
                        string RecoveryRootPath = Path.Combine(Root, EncodedStringTable.BL());
                        string RecoveryRootId = VerifyPlainDirectory(RecoveryRoot, RecoveryRootPath, null);
                        // The folder name is the current UTC time formatted with Gd(), then Be()
                        // and the first eight characters of a new GUID string.
                        string FolderName = DateTime.UtcNow.ToString(EncodedStringTable.Gd()) + EncodedStringTable.Be() + Utilities.NewGuidString().Substring(0, 8);
                        string FolderPath = Path.Combine(RecoveryRootPath, FolderName);
                        // Disposition 2 creates the folder and fails if the name already exists.
                        SafeFileHandle RecoveryFolder = OpenRelative(RecoveryRoot, FolderName, 1048736u, 3u, 2u, true);
                        Handles.Add(RecoveryFolder);
                        string RecoveryFolderId = VerifyPlainDirectory(RecoveryFolder, FolderPath, null);
                        // From here every Revalidate also confirms both recovery folders are plain
                        // and keep the ids just read.
                        ValidateRecovery = () => {
                            VerifyPlainDirectory(RecoveryRoot, RecoveryRootPath, RecoveryRootId);
                            VerifyPlainDirectory(RecoveryFolder, FolderPath, RecoveryFolderId);
                        };
                        Revalidate();
                        byte[] Record = Encoding.UTF8.GetBytes(Utilities.SerializeJson(new QuarantineRecord<int, string, string, DateTime>(1, TargetRelative, Reason, DateTime.UtcNow)));
                        // The record file is created new with share mode 0, written and flushed to
                        // disk before the path is returned.
                        using (FileStream Writer = new FileStream(OpenRelative(RecoveryFolder, EncodedStringTable.bL(), 1074790528u, 0u, 2u, false), FileAccess.Write, 4096, false)) {
                            Writer.Write(Record, 0, Record.Length);
                            Writer.Flush(true);
                        }
                        Revalidate();
                        // The returned path joins the new folder's full path and the leaf; the
                        // caller decides what goes there.
                        return Path.Combine(FolderPath, LeafName);
                    };
                    // WriteTempStream copies Source into a new file directly under Root, named
                    // gS(), a GUID string and ae(), checks its SHA-256 and identity, and returns
                    // the temp name and file id. The file stays under its temp name, its writer
                    // open, until the session is disposed.
                    WriteTempStream = (Source, Length, Sha256) => {
                        int Count = TempStreamCount;
                        TempStreamCount = Count + 1;
                        Ensure(Count == 0, EncodedStringTable.Hs());
                        // Source must be readable, seekable and exactly Length bytes, Length must
                        // lie between 0 and MaxSessionBytes, and Sha256 must be accepted at 64.
                        Ensure(Source != null && Source.CanRead && Source.CanSeek && Length >= 0L && Length <= Utilities.MaxSessionBytes && Utilities.IsWellFormedId(Sha256, 64) && Source.Length == Length, EncodedStringTable.HT());
                        Source.Position = 0L;
                        Revalidate();
                        string TempName = EncodedStringTable.gS() + Utilities.NewGuidString() + EncodedStringTable.ae();
                        string TempPath = CombineUnderRoot(Root, TempName);
                        // The temp file is created new, by name under the checked root handle.
                        SafeFileHandle TempHandle = OpenRelative(OpenRoot(), TempName, 3222274176u, 1u, 2u, false);
                        Handles.Add(TempHandle);
                        FileStream Writer = new FileStream(TempHandle, FileAccess.ReadWrite, 65536, false);
                        Streams.Add(Writer);
                        byte[] Buffer = new byte[65536];
                        long Copied = 0L;
                        int Read;
                        // Each read asks only for what remains, so at most Length bytes are taken.
                        // Example: 150000 bytes copy as 65536, 65536 and 18928. A zero-byte read
                        // stops the loop early and the check below fails.
                        while (Copied < Length && (Read = Source.Read(Buffer, 0, (int)Math.Min((long)Buffer.Length, Length - Copied))) > 0) {
                            Writer.Write(Buffer, 0, Read);
                            Copied += Read;
                        }
                        // ReadByte must then return -1, so a source holding more than Length bytes
                        // is refused.
                        Ensure(Copied == Length && Source.ReadByte() == -1, EncodedStringTable.Ht());
                        Writer.Flush(true);
                        Writer.Position = 0L;
                        // The hash is computed from the written file, read back from position zero
                        // after a flush to disk.
                        Ensure(Utilities.ComputeStreamSha256Hex(Writer) == Sha256, EncodedStringTable.HU());
                        Writer.Position = 0L;
                        AttributeTagInfo TempTag;
                        ByHandleFileInfo TempInfo = QueryFileInfo(TempHandle, out TempTag, EncodedStringTable.Hu());
                        string TempId = FormatFileId(TempInfo);
                        // The new file must be a single-link regular file of exactly Length bytes,
                        // still at TempPath.
                        Ensure(IsValidRegularFile(TempInfo.FileAttributes, TempTag.ReparseTag, TempInfo.NumberOfLinks, TempId, TempId) && (long)((ulong)TempInfo.FileSizeHigh << 32 | TempInfo.FileSizeLow) == Length, EncodedStringTable.Hu());
                        VerifyFinalPath(TempHandle, TempPath);
                        Revalidate();
                        return Tuple.Create(TempName, TempId);
                    };
                }
                if (Writable) {
                    // Rename moves the file to NewRelative within Root. It opens and checks every
                    // folder from Root to the target folder by path, opens the target folder once
                    // more and requires the same id, then renames the probe handle into it by
                    // handle. On success the new chain joins the session and FilePath points at
                    // the new location.
                    Rename = NewRelative => {
                        int Count = RenameCount;
                        RenameCount = Count + 1;
                        Ensure(Count == 0, EncodedStringTable.HP());
                        Revalidate();
                        string NewPath = CombineUnderRoot(Root, NewRelative);
                        string NewFolder = Path.GetDirectoryName(NewPath);
                        string NewName = Path.GetFileName(NewPath);
                        // The new leaf may not be the marker name or the recovery folder name.
                        Ensure(!string.IsNullOrEmpty(NewName) && !NewName.Equals(EncodedStringTable.Bk(), StringComparison.OrdinalIgnoreCase) && !NewName.Equals(EncodedStringTable.BL(), StringComparison.OrdinalIgnoreCase), EncodedStringTable.Hp());
                        List<Tuple<string, SafeFileHandle, string>> NewChain = new List<Tuple<string, SafeFileHandle, string>>();
                        SafeFileHandle TargetFolder = null;
                        bool Committed = false;
                        try {
                            string FolderCursor = Root;
                            List<string> NewFolders = new List<string> { Root };
                            // NewFolders runs from Root to the target folder; a top-level target
                            // leaves Root alone.
                            foreach (string Segment in NewFolder.Substring(Root.Length).TrimStart('\\').Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries)) {
                                FolderCursor = Path.Combine(FolderCursor, Segment);
                                NewFolders.Add(FolderCursor);
                            }
                            // VerifyNewChain checks each new folder's id, directory bit and final
                            // path, and allows a reparse folder only with the expected tag and
                            // root or child approval.
                            Action VerifyNewChain = () => {
                                foreach (Tuple<string, SafeFileHandle, string> Link in NewChain) {
                                    AttributeTagInfo LinkTag;
                                    ByHandleFileInfo LinkInfo = QueryFileInfo(Link.Item2, out LinkTag, EncodedStringTable.HQ());
                                    Ensure((LinkInfo.FileAttributes & 16u) != 0u && FormatFileId(LinkInfo) == Link.Item3, EncodedStringTable.Hq());
                                    VerifyFinalPath(Link.Item2, Link.Item1);
                                    if ((LinkInfo.FileAttributes & 1024u) != 0u) {
                                        Ensure((LinkTag.ReparseTag & 4294905855u) == 2415919130u && (Link.Item1.Equals(Root, StringComparison.OrdinalIgnoreCase) ? AllowRootReparse(Link.Item1) : AllowChildReparse(Link.Item1)), EncodedStringTable.HV());
                                    }
                                }
                            };
                            foreach (string LinkPath in NewFolders) {
                                SafeFileHandle LinkHandle = CreateFile(ToLongPath(LinkPath), 1048736u, 3u, IntPtr.Zero, 3u, 36700160u, IntPtr.Zero);
                                // A handle whose query throws is closed here, since it is not yet
                                // in NewChain for the cleanup in finally.
                                try {
                                    AttributeTagInfo HandleTag;
                                    ByHandleFileInfo HandleInfo = QueryFileInfo(LinkHandle, out HandleTag, EncodedStringTable.HQ());
                                    NewChain.Add(Tuple.Create(LinkPath, LinkHandle, FormatFileId(HandleInfo)));
                                } catch {
                                    LinkHandle.Dispose();
                                    throw;
                                }
                            }
                            VerifyNewChain();
                            string ExpectedFolderId = NewChain[NewChain.Count - 1].Item3;
                            // TargetFolder is a second handle to the last chain folder; the rename
                            // is resolved against it, and its id must equal the chain's.
                            TargetFolder = CreateFile(ToLongPath(NewFolder), 1048736u, 3u, IntPtr.Zero, 3u, 36700160u, IntPtr.Zero);
                            AttributeTagInfo TargetTag;
                            ByHandleFileInfo TargetInfo = QueryFileInfo(TargetFolder, out TargetTag, EncodedStringTable.HQ());
                            Ensure(FormatFileId(TargetInfo) == ExpectedFolderId && (TargetInfo.FileAttributes & 16u) != 0u, EncodedStringTable.Hq());
                            VerifyFinalPath(TargetFolder, NewFolder);
                            // The new chain and the existing session are both checked again right
                            // before the rename.
                            VerifyNewChain();
                            Revalidate();
                            byte[] NameBytes = Encoding.Unicode.GetBytes(NewName);
                            int NameOffset = (int)Marshal.OffsetOf(typeof(FileRenameInfo), EncodedStringTable.bM());
                            int RootOffset = (int)Marshal.OffsetOf(typeof(FileRenameInfo), EncodedStringTable.bm());
                            int LengthOffset = (int)Marshal.OffsetOf(typeof(FileRenameInfo), EncodedStringTable.bN());
                            // The buffer is the larger of the whole structure and the name bytes
                            // written at NameOffset plus two; a 5-character name needs NameOffset
                            // plus 12 bytes.
                            int Size = Math.Max(Marshal.SizeOf(typeof(FileRenameInfo)), checked(NameOffset + NameBytes.Length + 2));
                            IntPtr Buffer = Marshal.AllocHGlobal(Size);
                            try {
                                // Zero-filling leaves ReplaceIfExists at zero, so the rename fails
                                // when the target name exists, and leaves a zero character after
                                // the name.
                                for (int Offset = 0; Offset < Size; Offset++) {
                                    Marshal.WriteByte(Buffer, Offset, 0);
                                }
                                // The target is given as TargetFolder plus the bare name, so the
                                // new location is resolved against the checked folder handle.
                                Marshal.WriteIntPtr(Buffer, RootOffset, TargetFolder.DangerousGetHandle());
                                Marshal.WriteInt32(Buffer, LengthOffset, NameBytes.Length);
                                Marshal.Copy(NameBytes, 0, IntPtr.Add(Buffer, NameOffset), NameBytes.Length);
                                IoStatusBlock RenameStatus;
                                // The probe handle is renamed; ContentHandle refers to the same
                                // file, so its final path moves too and Revalidate checks it
                                // against the new FilePath.
                                int NtStatus = NtSetInformationFile(ContentProbe, out RenameStatus, Buffer, (uint)Size, 10);
                                if (NtStatus != 0) {
                                    throw new ServiceException(EncodedStringTable.HR() + RtlNtStatusToDosError(NtStatus).ToString(), 0, 0);
                                }
                            } finally {
                                Marshal.FreeHGlobal(Buffer);
                            }
                            // FilePath changes only after the rename succeeds; PathGetter reads
                            // this variable, so LockedSession.Path follows.
                            FilePath = NewPath;
                            Handles.Add(TargetFolder);
                            foreach (Tuple<string, SafeFileHandle, string> Link in NewChain) {
                                Handles.Add(Link.Item2);
                            }
                            // Committed is set before the last checks, so the new handles, now in
                            // Handles, are not closed by finally even if Revalidate throws.
                            Committed = true;
                            ValidateRename = () => {
                                VerifyNewChain();
                                VerifyFinalPath(TargetFolder, NewFolder);
                            };
                            Revalidate();
                        } finally {
                            // Before commit, each handle opened for the new chain is closed here,
                            // deepest first.
                            if (!Committed) {
                                if (TargetFolder != null) {
                                    TargetFolder.Dispose();
                                }
                                for (int Index = NewChain.Count - 1; Index >= 0; Index--) {
                                    NewChain[Index].Item2.Dispose();
                                }
                            }
                        }
                    };
                }
                // The session gets the same Handles and Streams lists the closures keep adding to,
                // so handles opened later by OpenRoot, CreateRecoveryPath, WriteTempStream or
                // Rename close with it. Non-writable sessions get null for the three writable
                // operations.
                return new LockedSession(Handles, Streams, ContentStream, MarkerStream, FilePath, FileId, ContentLength, Revalidate, ValidateChain, Finish, () => FilePath, Rename, CreateRecoveryPath, WriteTempStream);
            } catch {
                if (ContentStream != null) {
                    ContentStream.Dispose();
                }
                if (MarkerStream != null) {
                    MarkerStream.Dispose();
                }
                foreach (FileStream Opened in Streams) {
                    Opened.Dispose();
                }
                for (int Index = Handles.Count - 1; Index >= 0; Index--) {
                    Handles[Index].Dispose();
                }
                throw;
            }
        }

        /// <summary>
        /// Maps each remote item id to a relative path under the root, built from its parent's path
        /// and a sanitized name. Items are handled in ordinal id order, so the same set yields the
        /// same suffixes whatever the input order. ToDictionary throws when two items share an id.
        /// </summary>
        internal static Dictionary<string, string> IndexRemoteItems(IList<RemoteItem> Items) {
            Dictionary<string, RemoteItem> ById = Items.ToDictionary(Remote => Remote.id, StringComparer.Ordinal);
            Dictionary<string, string> Resolved = new Dictionary<string, string>(StringComparer.Ordinal);
            // Resolving holds ids whose path is being built; meeting one again means the parent
            // links form a cycle.
            HashSet<string> Resolving = new HashSet<string>(StringComparer.Ordinal);
            // Claimed maps each assigned path to its id ignoring case, so names differing only in
            // case collide.
            Dictionary<string, string> Claimed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Func<RemoteItem, string> ResolveName = null;
            // ResolveName returns a cached path, or resolves the parent first and then claims a
            // path for this item.
            ResolveName = Remote => {
                string Known;
                if (Resolved.TryGetValue(Remote.id, out Known)) {
                    return Known;
                }
                // The id is marked as in progress before the parent is resolved, so a parent chain
                // leading back to it throws Hv().
                if (!Resolving.Add(Remote.id)) {
                    throw new ServiceException(EncodedStringTable.Hv(), 0, 0);
                }
                string ParentPath = EncodedStringTable.T();
                // A null parentId puts the item at the top level with T() as its parent path; a
                // listed parent must exist and be of kind bh().
                if (Remote.parentId != null) {
                    RemoteItem Parent;
                    if (!ById.TryGetValue(Remote.parentId, out Parent) || Parent.kind != EncodedStringTable.bh()) {
                        throw new ServiceException(EncodedStringTable.HW(), 0, 0);
                    }
                    ParentPath = ResolveName(Parent);
                }
                // SanitizeFileName may rewrite the name and add the first eight characters of the
                // id.
                string Name = SanitizeFileName(Remote.name, Remote.id);
                string Relative = ParentPath == EncodedStringTable.T() ? Name : ParentPath + EncodedStringTable.av() + Name;
                // On a case-insensitive clash the first eight characters of the id are added.
                // Example: Report and report in one folder; whichever is resolved first keeps its
                // name and the other gets the suffix.
                if (Claimed.ContainsKey(Relative)) {
                    Name = AppendNameSuffix(Name, Remote.id.Substring(0, 8));
                    Relative = ParentPath == EncodedStringTable.T() ? Name : ParentPath + EncodedStringTable.av() + Name;
                }
                // A clash that remains after the suffix throws Hw().
                if (Claimed.ContainsKey(Relative)) {
                    throw new ServiceException(EncodedStringTable.Hw(), 0, 0);
                }
                // The id leaves Resolving only after its path is claimed and cached.
                Claimed.Add(Relative, Remote.id);
                Resolving.Remove(Remote.id);
                Resolved.Add(Remote.id, Relative);
                return Relative;
            };
            // Items are validated as their turn comes in this loop; a parent reached earlier
            // through recursion is resolved before its own validation runs.
            foreach (RemoteItem Item in Items.OrderBy(Candidate => Candidate.id, StringComparer.Ordinal)) {
                // Each item needs an id and any parentId accepted at 32, an etag at 64, a kind of
                // bh(), bI() or bi(), a byte count from zero up to MaxSessionBytes for kind bI()
                // or MaxPayloadBytes otherwise, and a sha256 at 64 when present.
                if (!Utilities.IsWellFormedId(Item.id, 32) || !Utilities.IsWellFormedId(Item.etag, 64) || Item.parentId != null && !Utilities.IsWellFormedId(Item.parentId, 32) || !new[] { EncodedStringTable.bh(), EncodedStringTable.bI(), EncodedStringTable.bi() }.Contains(Item.kind) || Item.bytes < 0L || Item.bytes > (Item.kind == EncodedStringTable.bI() ? Utilities.MaxSessionBytes : Utilities.MaxPayloadBytes) || Item.sha256 != null && !Utilities.IsWellFormedId(Item.sha256, 64)) {
                    throw new ServiceException(EncodedStringTable.bJ(), 0, 0);
                }
                ResolveName(Item);
            }
            return Resolved;
        }

        /// <summary>
        /// Resolves a content path under the store root and refuses forward slashes, any occurrence
        /// of bj(), and a first segment naming the marker or the recovery folder, so content paths
        /// stay out of those.
        /// </summary>
        private static string ResolveContentPath(VaultStore Store, string Relative) {
            string Full = CombineUnderRoot(Store.rootPath, Relative);
            string First = (Relative ?? EncodedStringTable.T()).Split('\\')[0];
            Ensure(Relative.IndexOf('/') < 0 && Relative.IndexOf(EncodedStringTable.bj(), StringComparison.Ordinal) < 0 && !First.Equals(EncodedStringTable.Bk(), StringComparison.OrdinalIgnoreCase) && !First.Equals(EncodedStringTable.BL(), StringComparison.OrdinalIgnoreCase), EncodedStringTable.bK());
            return Full;
        }

        /// <summary>
        /// Opens a pending recovery copy of a file node. A VaultStore first verifies the recovery
        /// folder and its record, then OpenFileCore opens the copy in recovery mode, as unpublished
        /// when the node has no remote. The store is attached so each session check also validates
        /// it, and the session owns it afterwards.
        /// </summary>
        internal static LockedSession OpenRecoverySession(SyncState State, SyncNode Node, Func<string, bool> AllowRootReparse, Func<string, bool> AllowChildReparse, Func<string, bool> AllowFileReparse, bool Writable = false) {
            // The node's recovery fields must name its current fileId and relative path before
            // anything is opened.
            Ensure(Node != null && !Node.folder && Node.recoveryPendingFileId == Node.fileId && Node.recoveryPendingOriginalRelative == Node.relative, EncodedStringTable.bF());
            VaultStore Store = new VaultStore(State, AllowRootReparse, AllowChildReparse);
            LockedSession Session = null;
            try {
                Store.OpenRecoveryFolder(Node.recoveryPendingRelative, Node.recoveryPendingOriginalRelative, Node.recoveryPendingReason);
                Session = OpenFileCore(State, Node, AllowRootReparse, AllowChildReparse, Writable, false, AllowFileReparse, false, Node.remote == null, true);
                // Attach runs Store.Validate once and makes the session dispose the store.
                Session.Attach(Store, Store.Validate);
                // This Revalidate runs the store check, the session check and the store check
                // again.
                Session.Revalidate();
                return Session;
            } catch {
                Session?.Dispose();
                Store.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Compares every listed field with ==; false when either side is null.
        /// </summary>
        private static bool RemoteItemsEqual(RemoteItem Left, RemoteItem Right) {
            return Left != null && Right != null && Left.id == Right.id && Left.parentId == Right.parentId && Left.name == Right.name && Left.title == Right.title && Left.kind == Right.kind && Left.role == Right.role && Left.canWrite == Right.canWrite && Left.trashed == Right.trashed && Left.etag == Right.etag && Left.bytes == Right.bytes && Left.sha256 == Right.sha256 && Left.modifiedAt == Right.modifiedAt && Left.extension == Right.extension && Left.canDeferDownload == Right.canDeferDownload;
        }

        /// <summary>
        /// Same single-component rules as OpenRelative, and also refuses the marker and recovery
        /// folder names.
        /// </summary>
        private static void ValidateLeafName(string Name) {
            Ensure(!string.IsNullOrWhiteSpace(Name) && Name.Length <= 255 && Name.IndexOfAny(new[] { '\\', '/', ':', '\0' }) < 0 && Name != EncodedStringTable.Bi() && Name != EncodedStringTable.BJ() && Name == Name.TrimEnd(' ', '.') && !Name.Equals(EncodedStringTable.Bk(), StringComparison.OrdinalIgnoreCase) && !Name.Equals(EncodedStringTable.BL(), StringComparison.OrdinalIgnoreCase), EncodedStringTable.bk());
        }

        /// <summary>
        /// Returns the leaf of Relative, given the bl() suffix when it equals the record file name
        /// bL(), after ValidateLeafName.
        /// </summary>
        private static string RecoveryLeafName(string Relative) {
            string Name = Path.GetFileName(Relative);
            if (Name.Equals(EncodedStringTable.bL(), StringComparison.OrdinalIgnoreCase)) {
                Name = AppendNameSuffix(Name, EncodedStringTable.bl());
            }
            ValidateLeafName(Name);
            return Name;
        }

        /// <summary>
        /// Renames the object behind Handle into TargetFolder under Name through information class
        /// 10. The buffer is zero-filled, so ReplaceIfExists stays zero and an existing name makes
        /// the call fail.
        /// </summary>
        private static void RenameInto(SafeFileHandle Handle, SafeFileHandle TargetFolder, string Name) {
            ValidateLeafName(Name);
            byte[] NameBytes = Encoding.Unicode.GetBytes(Name);
            int NameOffset = (int)Marshal.OffsetOf(typeof(FileRenameInfo), EncodedStringTable.bM());
            int RootOffset = (int)Marshal.OffsetOf(typeof(FileRenameInfo), EncodedStringTable.bm());
            int LengthOffset = (int)Marshal.OffsetOf(typeof(FileRenameInfo), EncodedStringTable.bN());
            int Size = Math.Max(Marshal.SizeOf(typeof(FileRenameInfo)), checked(NameOffset + NameBytes.Length + 2));
            IntPtr Buffer = Marshal.AllocHGlobal(Size);
            bool Referenced = false;
            try {
                for (int Offset = 0; Offset < Size; Offset++) {
                    Marshal.WriteByte(Buffer, Offset, 0);
                }
                // TargetFolder is referenced while its raw handle sits in the buffer and released
                // in finally.
                TargetFolder.DangerousAddRef(ref Referenced);
                Marshal.WriteIntPtr(Buffer, RootOffset, TargetFolder.DangerousGetHandle());
                Marshal.WriteInt32(Buffer, LengthOffset, NameBytes.Length);
                Marshal.Copy(NameBytes, 0, IntPtr.Add(Buffer, NameOffset), NameBytes.Length);
                IoStatusBlock Status;
                // The message on failure is bn() followed by the DOS error code.
                int NtStatus = NtSetInformationFile(Handle, out Status, Buffer, (uint)Size, 10);
                if (NtStatus != 0) {
                    throw new ServiceException(EncodedStringTable.bn() + RtlNtStatusToDosError(NtStatus).ToString(), 0, 0);
                }
            } finally {
                if (Referenced) {
                    TargetFolder.DangerousRelease();
                }
                Marshal.FreeHGlobal(Buffer);
            }
        }

        /// <summary>
        /// Writes Source into a newly created recovery folder under a leaf derived from Relative,
        /// through WriteStream's temp-file-then-rename steps, and returns the final path; the store
        /// and its handles close on return.
        /// </summary>
        internal static string WriteRecoveryFile(SyncState State, string Relative, string Reason, Stream Source, long Length, string Sha256, Func<string, bool> AllowRootReparse, Func<string, bool> AllowChildReparse) {
            using (VaultStore Store = new VaultStore(State, AllowRootReparse, AllowChildReparse)) {
                Tuple<SafeFileHandle, string> Folder = Store.CreateRecoveryFolder(Relative, Reason);
                string Name = Path.GetFileName(CombineUnderRoot(Store.rootPath, Relative));
                // A leaf equal to the record name bL() gets the bl() suffix, as in
                // RecoveryLeafName.
                if (Name.Equals(EncodedStringTable.bL(), StringComparison.OrdinalIgnoreCase)) {
                    Name = AppendNameSuffix(Name, EncodedStringTable.bl());
                }
                return Store.WriteStream(Folder.Item1, Folder.Item2, Name, Source, Length, Sha256).Item1;
            }
        }

        /// <summary>
        /// Writes Source as a new file at Relative and returns the final path and file id; every
        /// parent folder must match a live folder node, since OpenFolder tracks them as nodes.
        /// </summary>
        internal static Tuple<string, string> WriteFileToDirectory(SyncState State, string Relative, Stream Source, long Length, string Sha256, Func<string, bool> AllowRootReparse, Func<string, bool> AllowChildReparse) {
            using (VaultStore Store = new VaultStore(State, AllowRootReparse, AllowChildReparse)) {
                string Full = CombineUnderRoot(Store.rootPath, Relative);
                string Parent = Path.GetDirectoryName(Full);
                // The parent relative path is T() when the parent is the root, otherwise the
                // parent path below the root.
                string ParentRelative = Parent.Equals(Store.rootPath, StringComparison.OrdinalIgnoreCase) ? EncodedStringTable.T() : Parent.Substring(Store.rootPath.Length + 1);
                SafeFileHandle ParentHandle = Store.OpenFolder(ParentRelative);
                return Store.WriteStream(ParentHandle, Parent, Path.GetFileName(Full), Source, Length, Sha256);
            }
        }

        /// <summary>
        /// Opens a second handle to the same folder by passing a zero-length name relative to it;
        /// ListChildren reads through this fresh handle, so the listing position lives on a handle
        /// used for nothing else.
        /// </summary>
        private static SafeFileHandle ReopenDirectory(SafeFileHandle Folder) {
            IntPtr NameBuffer = Marshal.StringToHGlobalUni(EncodedStringTable.T());
            IntPtr NamePointer = IntPtr.Zero;
            bool Referenced = false;
            SafeFileHandle Handle = null;
            try {
                // Length 0 makes the name empty whatever the buffer holds.
                UnicodeString Unicode = new UnicodeString { Length = 0, MaximumLength = 2, Buffer = NameBuffer };
                NamePointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UnicodeString)));
                Marshal.StructureToPtr(Unicode, NamePointer, false);
                Folder.DangerousAddRef(ref Referenced);
                ObjectAttributes Attributes = new ObjectAttributes { Length = (uint)Marshal.SizeOf(typeof(ObjectAttributes)), RootDirectory = Folder.DangerousGetHandle(), ObjectName = NamePointer, Attributes = 64u };
                IoStatusBlock Status;
                // Failure throws bO() with the DOS error code.
                int NtStatus = NtCreateFile(out Handle, 1048705u, ref Attributes, out Status, IntPtr.Zero, 0u, 7u, 1u, 6291488u, IntPtr.Zero, 0u);
                if (NtStatus != 0 || Handle == null || Handle.IsInvalid) {
                    if (Handle != null) {
                        Handle.Dispose();
                    }
                    throw new ServiceException(EncodedStringTable.bO() + RtlNtStatusToDosError(NtStatus).ToString(), 0, 0);
                }
                return Handle;
            } finally {
                if (Referenced) {
                    Folder.DangerousRelease();
                }
                if (NamePointer != IntPtr.Zero) {
                    Marshal.FreeHGlobal(NamePointer);
                }
                Marshal.FreeHGlobal(NameBuffer);
            }
        }

        /// <summary>
        /// Opens a child of any kind under Folder for reading identity, with OpenRelative's name
        /// rules and a file attribute of zero, so TreeWalker can learn whether the child is a
        /// folder before opening it as one.
        /// </summary>
        private static SafeFileHandle OpenChildForQuery(SafeFileHandle Folder, string Name) {
            Ensure(!string.IsNullOrWhiteSpace(Name) && Name.Length <= 255 && Name != EncodedStringTable.Bi() && Name != EncodedStringTable.BJ() && Name.IndexOfAny(new[] { '\\', '/', ':', '\0' }) < 0 && Name == Name.TrimEnd(' ', '.'), EncodedStringTable.bo());
            IntPtr NameBuffer = Marshal.StringToHGlobalUni(Name);
            IntPtr NamePointer = IntPtr.Zero;
            bool Referenced = false;
            SafeFileHandle Handle = null;
            try {
                UnicodeString Unicode = new UnicodeString { Length = checked((ushort)(Name.Length * 2)), MaximumLength = checked((ushort)(Name.Length * 2 + 2)), Buffer = NameBuffer };
                NamePointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UnicodeString)));
                Marshal.StructureToPtr(Unicode, NamePointer, false);
                Folder.DangerousAddRef(ref Referenced);
                ObjectAttributes Attributes = new ObjectAttributes { Length = (uint)Marshal.SizeOf(typeof(ObjectAttributes)), RootDirectory = Folder.DangerousGetHandle(), ObjectName = NamePointer, Attributes = 64u };
                IoStatusBlock Status;
                int NtStatus = NtCreateFile(out Handle, 1048704u, ref Attributes, out Status, IntPtr.Zero, 0u, 3u, 1u, 6291488u, IntPtr.Zero, 0u);
                if (NtStatus != 0 || Handle == null || Handle.IsInvalid) {
                    if (Handle != null) {
                        Handle.Dispose();
                    }
                    throw new ServiceException(EncodedStringTable.bP() + RtlNtStatusToDosError(NtStatus).ToString(), 0, 0);
                }
                return Handle;
            } finally {
                if (Referenced) {
                    Folder.DangerousRelease();
                }
                if (NamePointer != IntPtr.Zero) {
                    Marshal.FreeHGlobal(NamePointer);
                }
                Marshal.FreeHGlobal(NameBuffer);
            }
        }

        /// <summary>
        /// Walker in ordinary mode; the start folder is opened with share mode 1.
        /// </summary>
        internal static TreeWalker OpenTreeWalker(SyncState State, string FullPath, Func<string, bool> AllowRootReparse, Func<string, bool> AllowChildReparse, string FolderId) {
            return new TreeWalker(State, FullPath, AllowRootReparse, AllowChildReparse, FolderId, false, false);
        }

        /// <summary>
        /// Walker in placeholder mode, usable only through WalkPlaceholders; its checks are relaxed
        /// for placeholder entries not yet visited.
        /// </summary>
        internal static TreeWalker OpenTreeWalkerUnchecked(SyncState State, string FullPath, Func<string, bool> AllowRootReparse, Func<string, bool> AllowChildReparse, string FolderId) {
            return new TreeWalker(State, FullPath, AllowRootReparse, AllowChildReparse, FolderId, false, true);
        }

        /// <summary>
        /// Walks a folder once and disposes the walker. AllowDelete widens the start folder's share
        /// mode to 7, and RequirePlain is false, so reparse entries may remain after the walk.
        /// </summary>
        internal static bool WalkTree(SyncState State, string FullPath, Func<string, bool> AllowRootReparse, Func<string, bool> AllowChildReparse, Func<string, string, bool, bool> Visit, string FolderId) {
            using (TreeWalker Walker = new TreeWalker(State, FullPath, AllowRootReparse, AllowChildReparse, FolderId, true, false)) {
                return Walker.Walk(Visit, false);
            }
        }

        /// <summary>
        /// Moves a folder node into a recovery folder and returns its new full path, or returns the
        /// existing recovered copy if a previous call already moved it. Each step rechecks the
        /// store, the node record and the folder's id, attributes, reparse state and final path,
        /// with ConfirmMove consulted between two such checks.
        /// </summary>
        internal static string EnsureFolder(SyncState State, SyncNode Node, string Relative, string Reason, Func<string, bool> AllowRootReparse, Func<string, bool> AllowChildReparse, string RecoveryRelative = null, Action<string> BeforeMove = null, Func<string, bool> AllowFolderReparse = null, Func<string, bool> ConfirmMove = null) {
            // The node must be a live folder in State whose relative path equals Relative,
            // ignoring case.
            Ensure(State != null && Node != null && State.nodes.Contains(Node) && Node.folder && !Node.retired && Utilities.IsWellFormedId(Node.fileId, 24) && Node.relative.Equals(Relative, StringComparison.OrdinalIgnoreCase), EncodedStringTable.bp());
            VaultStore Store = new VaultStore(State, AllowRootReparse, AllowChildReparse);
            try {
                string FolderId = Node.fileId;
                // RecoveryLeafName gives the leaf used inside the recovery folder.
                string LeafName = RecoveryLeafName(Relative);
                Tuple<SafeFileHandle, string> Recovery = null;
                // VerifyHandle fails if the node was retired, removed, or changed id or path since
                // the call began.
                Action<SafeFileHandle, string> VerifyHandle = (Handle, HandlePath) => {
                    Store.Validate();
                    Ensure(State.nodes.Contains(Node) && !Node.retired && Node.fileId == FolderId && Node.relative.Equals(Relative, StringComparison.OrdinalIgnoreCase), EncodedStringTable.HX());
                    AttributeTagInfo Tag;
                    ByHandleFileInfo Info = QueryFileInfo(Handle, out Tag, EncodedStringTable.Hx());
                    // The folder must keep FolderId and have none of the bits in 4460608, which is
                    // 4460624 less the directory bit.
                    Ensure((Info.FileAttributes & 16u) != 0u && (Info.FileAttributes & 4460608u) == 0u && FormatFileId(Info) == FolderId, EncodedStringTable.HY());
                    VerifyFinalPath(Handle, HandlePath);
                    // A reparse folder needs Bf() mode, the expected tag, and approval from both
                    // AllowChildReparse and AllowFolderReparse; a null AllowFolderReparse fails.
                    if ((Info.FileAttributes & 1024u) != 0u) {
                        Ensure(State.mode == EncodedStringTable.Bf() && (Tag.ReparseTag & 4294905855u) == 2415919130u && AllowChildReparse(HandlePath) && AllowFolderReparse != null && AllowFolderReparse(HandlePath), EncodedStringTable.Hy());
                        return;
                    }
                    Ensure(Tag.ReparseTag == 0u, EncodedStringTable.HZ());
                };
                // ConfirmMove is required: a null callback fails, even on the already-recovered
                // path.
                Action<SafeFileHandle, string> VerifyHandleAndName = (Handle, HandlePath) => {
                    VerifyHandle(Handle, HandlePath);
                    Ensure(ConfirmMove != null && ConfirmMove(HandlePath), EncodedStringTable.Gk());
                    VerifyHandle(Handle, HandlePath);
                };
                // With RecoveryRelative, the named recovery folder and its record are verified
                // first; if the leaf already exists there, that copy is verified and returned
                // without a move.
                if (RecoveryRelative != null) {
                    Recovery = Store.OpenRecoveryFolder(RecoveryRelative, Relative, Reason);
                    string RecoveredPath = Path.Combine(Recovery.Item2, LeafName);
                    SafeFileHandle Recovered = null;
                    try {
                        // A not-found failure, bQ() or bq(), leaves Recovered null and falls
                        // through to the move; other failures propagate.
                        Recovered = OpenRelative(Recovery.Item1, LeafName, 1114272u, 1u, 1u, true);
                    } catch (ServiceException Failure) when (Failure.description == EncodedStringTable.bQ() || Failure.description == EncodedStringTable.bq()) {
                    }
                    if (Recovered != null) {
                        using (Recovered) {
                            VerifyHandleAndName(Recovered, RecoveredPath);
                            return RecoveredPath;
                        }
                    }
                }
                string Full = CombineUnderRoot(Store.rootPath, Relative);
                string Parent = Path.GetDirectoryName(Full);
                string ParentRelative = Parent.Equals(Store.rootPath, StringComparison.OrdinalIgnoreCase) ? EncodedStringTable.T() : Parent.Substring(Store.rootPath.Length + 1);
                // The folder at Relative is opened under its parent, whose chain must match folder
                // nodes.
                using (SafeFileHandle Folder = OpenRelative(Store.OpenFolder(ParentRelative), Path.GetFileName(Full), 1114272u, 1u, 1u, true)) {
                    VerifyHandleAndName(Folder, Full);
                    // A new recovery folder is created only when none was opened above.
                    if (Recovery == null) {
                        Recovery = Store.CreateRecoveryFolder(Relative, Reason);
                    }
                    string Target = Path.Combine(Recovery.Item2, LeafName);
                    string TargetRelative = Target.Substring(Store.rootPath.Length + 1);
                    // BeforeMove receives the target path relative to the root before the rename
                    // happens.
                    if (BeforeMove != null) {
                        BeforeMove(TargetRelative);
                    }
                    // The folder is checked again after BeforeMove, renamed by handle, then
                    // checked at its new path.
                    VerifyHandleAndName(Folder, Full);
                    RenameInto(Folder, Recovery.Item1, LeafName);
                    VerifyHandleAndName(Folder, Target);
                    return Target;
                }
            } finally {
                if (Store != null) {
                    ((IDisposable)Store).Dispose();
                }
            }
        }

        /// <summary>
        /// Stores content in a recovery folder tied to RemoteId; a null RemoteId falls back to
        /// WriteRecoveryFile. Otherwise the per-remote folder and its record are opened or created,
        /// and an existing file with the same leaf, length and SHA-256 is returned as is instead of
        /// being written again.
        /// </summary>
        internal static string WriteStoredFile(SyncState State, string Relative, string Reason, Stream Source, long Length, string Sha256, Func<string, bool> AllowRootReparse, Func<string, bool> AllowChildReparse, string RemoteId) {
            if (RemoteId == null) {
                return WriteRecoveryFile(State, Relative, Reason, Source, Length, Sha256, AllowRootReparse, AllowChildReparse);
            }
            // WriteStream repeats these source checks before writing.
            Ensure(Source != null && Source.CanRead && Source.CanSeek && Source.Length == Length, EncodedStringTable.bR());
            using (VaultStore Store = new VaultStore(State, AllowRootReparse, AllowChildReparse)) {
                Tuple<SafeFileHandle, string> Folder = Store.OpenStoredFolder(Relative, Reason, RemoteId, Length, Sha256);
                string Name = RecoveryLeafName(Relative);
                // FindStored returns null when the leaf is missing and throws when it exists with
                // other content.
                string Existing = Store.FindStored(Folder.Item1, Folder.Item2, Name, Length, Sha256);
                if (Existing != null) {
                    return Existing;
                }
                return Store.WriteStream(Folder.Item1, Folder.Item2, Name, Source, Length, Sha256).Item1;
            }
        }

        /// <summary>
        /// Keeps one checked file's folder chain, marker and content handles open until Dispose.
        /// Every check is a closure built by OpenFileCore; this class stores them and, after
        /// Attach, wraps each call between two checks of the attached resource.
        /// </summary>
        internal sealed class LockedSession : IDisposable {
            private readonly List<SafeFileHandle> Handles;
            private readonly List<FileStream> Streams;
            private readonly FileStream ContentStream;
            private readonly FileStream MarkerStream;
            private readonly Action RevalidateAction;
            private readonly Action ValidateChainAction;
            private readonly Action FinishAction;
            private readonly Action<string> RenameAction;
            private readonly Func<string> PathGetter;
            private readonly Func<string, string, string> RecoveryPathCreator;
            private readonly Func<Stream, long, string, Tuple<string, string>> TempStreamWriter;
            /// <summary>
            /// Attached and AttachedCheck are set at most once, by Attach.
            /// </summary>
            private IDisposable Attached;
            private Action AttachedCheck;
            internal readonly string FileId;
            internal readonly string FileName;
            internal readonly long Length;

            /// <summary>
            /// Reads OpenFileCore's FilePath variable, so it shows the new location after Rename.
            /// </summary>
            internal string Path {
                get {
                    return PathGetter();
                }
            }

            internal Stream ReadStream {
                get {
                    return ContentStream;
                }
            }

            internal LockedSession(List<SafeFileHandle> Handles, List<FileStream> Streams, FileStream ContentStream, FileStream MarkerStream, string FilePath, string FileId, long Length, Action Revalidate, Action ValidateChain, Action Finish, Func<string> PathGetter, Action<string> Rename, Func<string, string, string> RecoveryPathCreator, Func<Stream, long, string, Tuple<string, string>> TempStreamWriter) {
                this.Handles = Handles;
                this.Streams = Streams;
                this.ContentStream = ContentStream;
                this.MarkerStream = MarkerStream;
                this.FileId = FileId;
                // FileName is taken from the path given at construction.
                FileName = System.IO.Path.GetFileName(FilePath);
                this.Length = Length;
                RevalidateAction = Revalidate;
                ValidateChainAction = ValidateChain;
                FinishAction = Finish;
                this.PathGetter = PathGetter;
                RenameAction = Rename;
                this.RecoveryPathCreator = RecoveryPathCreator;
                this.TempStreamWriter = TempStreamWriter;
            }

            /// <summary>
            /// The check must pass once before the resource is accepted; a second Attach fails.
            /// </summary>
            internal void Attach(IDisposable Resource, Action Check) {
                Ensure(Attached == null && Resource != null && Check != null, EncodedStringTable.Gt());
                Check();
                Attached = Resource;
                AttachedCheck = Check;
            }

            /// <summary>
            /// Order is attached check, session check, attached check; Finish and ValidateChain
            /// follow the same pattern.
            /// </summary>
            internal void Revalidate() {
                AttachedCheck?.Invoke();
                RevalidateAction();
                AttachedCheck?.Invoke();
            }

            internal void Finish() {
                AttachedCheck?.Invoke();
                FinishAction();
                AttachedCheck?.Invoke();
            }

            internal void ValidateChain() {
                AttachedCheck?.Invoke();
                ValidateChainAction();
                AttachedCheck?.Invoke();
            }

            /// <summary>
            /// Rename, CreateRecoveryPath and WriteToStore throw when the session was opened
            /// without Writable, because OpenFileCore passes null closures.
            /// </summary>
            internal void Rename(string NewRelative) {
                if (RenameAction == null) {
                    throw new ServiceException(EncodedStringTable.GU(), 0, 0);
                }
                RenameAction(NewRelative);
            }

            internal string CreateRecoveryPath(string TargetRelative, string Reason) {
                if (RecoveryPathCreator == null) {
                    throw new ServiceException(EncodedStringTable.Gu(), 0, 0);
                }
                return RecoveryPathCreator(TargetRelative, Reason);
            }

            internal Tuple<string, string> WriteToStore(Stream Source, long Length, string Sha256) {
                if (TempStreamWriter == null) {
                    throw new ServiceException(EncodedStringTable.Gu(), 0, 0);
                }
                return TempStreamWriter(Source, Length, Sha256);
            }

            /// <summary>
            /// Streams close first, then handles in reverse order; the attached resource is
            /// disposed in finally even if one of those throws.
            /// </summary>
            public void Dispose() {
                try {
                    ContentStream.Dispose();
                    MarkerStream.Dispose();
                    foreach (FileStream Opened in Streams) {
                        Opened.Dispose();
                    }
                    Streams.Clear();
                    for (int Index = Handles.Count - 1; Index >= 0; Index--) {
                        Handles[Index].Dispose();
                    }
                    Handles.Clear();
                } finally {
                    Attached?.Dispose();
                    Attached = null;
                }
            }
        }

        /// <summary>
        /// Holds one VaultStore and, while open, one handle to an entry under the root, checking on
        /// each call that the store chain, the entry's identity and final path, and an optional
        /// Check closure still hold. ForNode, ForNewFolder and ForOrphan build it; Close releases
        /// the handle, SetFilter reopens it, and Dispose releases handle and store.
        /// </summary>
        internal sealed class FileLease : IDisposable {
            private readonly VaultStore Store;
            private readonly bool IsFolder;
            private readonly bool Movable;
            /// <summary>
            /// Check verifies the record the lease was built from; null for new folders.
            /// </summary>
            private readonly Action Check;
            private SafeFileHandle Handle;
            private string Relative;
            private Func<string, bool> AllowReparse;
            private bool Disposed;
            /// <summary>
            /// Filtered is true once SetFilter set a filter, and VerifyState then refuses a plain
            /// entry.
            /// </summary>
            private bool Filtered;
            internal readonly string fileId;
            /// <summary>
            /// Orphan, RecoveryRelative and Recovered are used only by leases from ForOrphan.
            /// </summary>
            private RecoveryEntry Orphan;
            private string RecoveryRelative;
            private bool Recovered;

            /// <summary>
            /// Recomputed from Relative on each read, so it follows MoveTo and CommitRecovery.
            /// </summary>
            internal string Path {
                get {
                    return CombineUnderRoot(Store.rootPath, Relative);
                }
            }

            private FileLease(VaultStore Store, string Relative, SafeFileHandle Handle, string FileId, bool IsFolder, bool Movable, Func<string, bool> AllowReparse, Action Check) {
                this.Store = Store;
                this.Relative = Relative;
                this.Handle = Handle;
                fileId = FileId;
                this.IsFolder = IsFolder;
                this.Movable = Movable;
                this.AllowReparse = AllowReparse;
                this.Check = Check;
            }

            /// <summary>
            /// Fails after Dispose; otherwise validates the store and runs Check.
            /// </summary>
            internal void Revalidate() {
                Ensure(!Disposed, EncodedStringTable.GV());
                Store.Validate();
                Check?.Invoke();
            }

            /// <summary>
            /// Requires an open handle whose file id and folder flag match the lease, still at
            /// Path; the store is validated before and after.
            /// </summary>
            internal void VerifyState() {
                Revalidate();
                Ensure(Handle != null && !Handle.IsClosed, EncodedStringTable.Gv());
                AttributeTagInfo Tag;
                ByHandleFileInfo Info = QueryFileInfo(Handle, out Tag, EncodedStringTable.GW());
                Ensure(FormatFileId(Info) == fileId && ((Info.FileAttributes & 16u) != 0u) == IsFolder, EncodedStringTable.Gw());
                VerifyFinalPath(Handle, Path);
                // Files must have one link and bit 64 clear.
                if (!IsFolder) {
                    Ensure(Info.NumberOfLinks == 1u && (Info.FileAttributes & 64u) == 0u, EncodedStringTable.GX());
                }
                // A reparse entry needs Bf() mode, the expected tag, a filter, and approval from
                // both the store's child filter and the lease filter; a plain entry needs tag zero
                // and no filter from SetFilter.
                if ((Info.FileAttributes & 1024u) != 0u) {
                    Ensure(Store.Mode == EncodedStringTable.Bf() && (Tag.ReparseTag & 4294905855u) == 2415919130u && AllowReparse != null && Store.AllowsChildReparse(Path) && AllowReparse(Path), EncodedStringTable.Gx());
                } else {
                    Ensure(Tag.ReparseTag == 0u && !Filtered, EncodedStringTable.GY());
                }
                Revalidate();
            }

            /// <summary>
            /// Renames the entry to NewRelative by handle: the target passes ResolveContentPath,
            /// its parent is opened as a node folder chain, and the lease then follows the new
            /// path.
            /// </summary>
            internal void MoveTo(string NewRelative) {
                Ensure(Movable, EncodedStringTable.Gy());
                VerifyState();
                string Target = ResolveContentPath(Store, NewRelative);
                // The same path, compared exactly, returns without work, so a change only in
                // letter case still renames.
                if (Target.Equals(Path, StringComparison.Ordinal)) {
                    return;
                }
                // A folder cannot be moved under itself: a target starting with this folder's path
                // plus av() fails.
                Ensure(!IsFolder || !Target.StartsWith(Path + EncodedStringTable.av(), StringComparison.OrdinalIgnoreCase), EncodedStringTable.GZ());
                // For a top-level target GetDirectoryName returns an empty string, which
                // OpenFolder maps to the root handle.
                string Parent = System.IO.Path.GetDirectoryName(NewRelative) ?? EncodedStringTable.T();
                SafeFileHandle ParentHandle = Store.OpenFolder(Parent);
                Store.Validate();
                // The store is validated right before the rename, and the lease's state after it.
                RenameInto(Handle, ParentHandle, System.IO.Path.GetFileName(Target));
                Relative = NewRelative;
                VerifyState();
            }

            /// <summary>
            /// Closes the handle after a final check; VerifyState fails until SetFilter opens it
            /// again.
            /// </summary>
            internal void Close() {
                VerifyState();
                Handle.Dispose();
                Handle = null;
                Revalidate();
            }

            /// <summary>
            /// Reopens a closed entry under a new filter. A non-null filter makes VerifyState
            /// demand a reparse point; a null one demands a plain entry.
            /// </summary>
            internal void SetFilter(Func<string, bool> Filter) {
                Revalidate();
                Ensure(Handle == null, EncodedStringTable.Gz());
                AllowReparse = Filter;
                Filtered = Filter != null;
                string Parent = System.IO.Path.GetDirectoryName(Relative) ?? EncodedStringTable.T();
                // Entries whose Relative starts with Gg() are reopened through the recovery tree,
                // others through the node folder chain.
                SafeFileHandle ParentHandle = Relative.StartsWith(EncodedStringTable.Gg(), StringComparison.OrdinalIgnoreCase) ? Store.OpenRecoveryPath(Parent) : Store.OpenFolder(Parent);
                Handle = OpenRelative(ParentHandle, System.IO.Path.GetFileName(Relative), 1114240u, 1u, 1u, IsFolder);
                VerifyState();
            }

            /// <summary>
            /// A second call returns at once; the first closes the handle and then the store.
            /// </summary>
            public void Dispose() {
                if (Disposed) {
                    return;
                }
                Disposed = true;
                if (Handle != null) {
                    Handle.Dispose();
                }
                Store.Dispose();
            }

            /// <summary>
            /// Opens a lease on a node's current entry. The node's id and folder flag are captured,
            /// and CheckNode fails if the node is later removed, retired or changes either.
            /// </summary>
            internal static FileLease ForNode(SyncState State, SyncNode Node, Func<string, bool> AllowRootReparse, Func<string, bool> AllowChildReparse, Func<string, bool> AllowReparse, bool Movable) {
                Ensure(State != null && Node != null && State.nodes.Contains(Node) && !Node.retired && Utilities.IsWellFormedId(Node.fileId, 24), EncodedStringTable.gA());
                string NodeId = Node.fileId;
                bool NodeIsFolder = Node.folder;
                VaultStore NodeStore = new VaultStore(State, AllowRootReparse, AllowChildReparse);
                SafeFileHandle NodeHandle = null;
                try {
                    string Full = ResolveContentPath(NodeStore, Node.relative);
                    // The parent chain is opened through OpenFolder, so every parent must match a
                    // live folder node.
                    NodeHandle = OpenRelative(NodeStore.OpenFolder(System.IO.Path.GetDirectoryName(Node.relative) ?? EncodedStringTable.T()), System.IO.Path.GetFileName(Full), 1114240u, 1u, 1u, NodeIsFolder);
                    Action CheckNode = () => Ensure(State.nodes.Contains(Node) && !Node.retired && Node.folder == NodeIsFolder && Node.fileId == NodeId, EncodedStringTable.kr());
                    FileLease Lease = new FileLease(NodeStore, Node.relative, NodeHandle, NodeId, NodeIsFolder, Movable, AllowReparse, CheckNode);
                    Lease.VerifyState();
                    return Lease;
                } catch {
                    NodeHandle?.Dispose();
                    NodeStore.Dispose();
                    throw;
                }
            }

            /// <summary>
            /// Creates a new folder at Relative, in local mode only, and returns a lease on it that
            /// is not movable and has no Check.
            /// </summary>
            internal static FileLease ForNewFolder(SyncState State, string Relative, Func<string, bool> AllowRootReparse, Func<string, bool> AllowChildReparse) {
                VaultStore FolderStore = new VaultStore(State, AllowRootReparse, AllowChildReparse);
                SafeFileHandle FolderHandle = null;
                try {
                    Ensure(State.mode == EncodedStringTable.bC(), EncodedStringTable.ga());
                    string Full = ResolveContentPath(FolderStore, Relative);
                    // Disposition 2 creates the folder and fails if the name exists; the new
                    // folder must be plain, and its id becomes the lease id.
                    FolderHandle = OpenRelative(FolderStore.OpenFolder(System.IO.Path.GetDirectoryName(Relative) ?? EncodedStringTable.T()), System.IO.Path.GetFileName(Full), 1114240u, 1u, 2u, true);
                    string Id = VerifyPlainDirectory(FolderHandle, Full, null);
                    FileLease Lease = new FileLease(FolderStore, Relative, FolderHandle, Id, true, false, null, null);
                    Lease.VerifyState();
                    return Lease;
                } catch {
                    FolderHandle?.Dispose();
                    FolderStore.Dispose();
                    throw;
                }
            }

            /// <summary>
            /// Opens a lease on a creation orphan, at its recovery location when one is recorded
            /// and present, otherwise at its original relative path under the root. Entry fields
            /// are captured so CheckOrphan fails if the entry changes while the lease is held.
            /// </summary>
            internal static FileLease ForOrphan(SyncState State, RecoveryEntry Entry, Func<string, bool> AllowRootReparse, Func<string, bool> AllowChildReparse, Func<string, bool> AllowReparse) {
                Ensure(State != null && State.creationOrphans != null && Entry != null && State.creationOrphans.Contains(Entry) && Utilities.IsWellFormedId(Entry.key, 32) && Entry.remote != null && Utilities.IsWellFormedId(Entry.remote.id, 32) && Utilities.IsWellFormedId(Entry.remote.etag, 64), EncodedStringTable.gB());
                Ensure(Regex.IsMatch(Entry.relative ?? EncodedStringTable.T(), EncodedStringTable.Gb(), RegexOptions.IgnoreCase) && !string.IsNullOrWhiteSpace(Entry.reason) && Entry.reason.Length <= 1024, EncodedStringTable.gB());
                Ensure(Entry.recoveryFileId == null || Utilities.IsWellFormedId(Entry.recoveryFileId, 24), EncodedStringTable.gb());
                // A recovery path may be recorded only together with a recovery file id.
                Ensure(Entry.recoveryRelative == null || Entry.recoveryFileId != null, EncodedStringTable.gb());
                string Key = Entry.key;
                string OrphanRelative = Entry.relative;
                string OriginalRelative = Entry.originalRelative;
                string Reason = Entry.reason;
                string RecoveryFileId = Entry.recoveryFileId;
                // Remote holds the result of a serialize and deserialize round trip of
                // Entry.remote, compared later with the live value through RemoteItemsEqual.
                RemoteItem Remote = Utilities.DeserializeJson<RemoteItem>(Utilities.SerializeJson(Entry.remote));
                bool OrphanIsFolder = Entry.remote.kind == EncodedStringTable.bh();
                VaultStore OrphanStore = new VaultStore(State, AllowRootReparse, AllowChildReparse);
                SafeFileHandle OrphanHandle = null;
                FileLease Lease = null;
                string CurrentId = null;
                try {
                    ResolveContentPath(OrphanStore, OriginalRelative);
                    string Current = OrphanRelative;
                    if (Entry.recoveryRelative != null) {
                        Tuple<SafeFileHandle, string> Folder = OrphanStore.OpenRecoveryFolder(Entry.recoveryRelative, OriginalRelative, Reason);
                        try {
                            // A not-found failure at the recovery location, bQ() or bq(), falls
                            // back to the original location; other failures propagate.
                            OrphanHandle = OpenRelative(Folder.Item1, System.IO.Path.GetFileName(Entry.recoveryRelative), 1114240u, 1u, 1u, OrphanIsFolder);
                            Current = Entry.recoveryRelative;
                        } catch (ServiceException Failure) {
                            if (Failure.description != EncodedStringTable.bQ() && Failure.description != EncodedStringTable.bq()) {
                                throw;
                            }
                        }
                    }
                    if (OrphanHandle == null) {
                        // This open is under the root handle and OpenRelative takes a single
                        // component, so the fallback works only for an orphan directly under the
                        // root.
                        OrphanHandle = OpenRelative(OrphanStore.RootHandle, OrphanRelative, 1114240u, 1u, 1u, OrphanIsFolder);
                    }
                    AttributeTagInfo Tag;
                    ByHandleFileInfo Info = QueryFileInfo(OrphanHandle, out Tag, EncodedStringTable.gC());
                    CurrentId = FormatFileId(Info);
                    // The folder flag must match the remote kind; a file also needs one link and
                    // bit 64 clear.
                    Ensure(((Info.FileAttributes & 16u) != 0u) == OrphanIsFolder && (OrphanIsFolder || Info.NumberOfLinks == 1u && (Info.FileAttributes & 64u) == 0u), EncodedStringTable.gc());
                    VerifyFinalPath(OrphanHandle, CombineUnderRoot(OrphanStore.rootPath, Current));
                    // With a recorded recovery id, the opened entry must be that same file.
                    if (RecoveryFileId != null) {
                        Ensure(CurrentId == RecoveryFileId, EncodedStringTable.gD());
                    }
                    if ((Info.FileAttributes & 1024u) != 0u) {
                        Ensure(OrphanStore.Mode == EncodedStringTable.Bf() && (Tag.ReparseTag & 4294905855u) == 2415919130u && AllowReparse != null && OrphanStore.AllowsChildReparse(CombineUnderRoot(OrphanStore.rootPath, Current)) && AllowReparse(CombineUnderRoot(OrphanStore.rootPath, Current)), EncodedStringTable.gd());
                    } else {
                        // A plain orphan is accepted only when a recovery id is recorded or in
                        // local mode; plain files must also pass IsValidRegularFile.
                        Ensure(Tag.ReparseTag == 0u && (RecoveryFileId != null || OrphanStore.Mode == EncodedStringTable.bC()), EncodedStringTable.gE());
                        if (!OrphanIsFolder) {
                            Ensure(IsValidRegularFile(Info.FileAttributes, Tag.ReparseTag, Info.NumberOfLinks, CurrentId, CurrentId), EncodedStringTable.ge());
                        }
                    }
                    // CheckOrphan runs on every lease check. The entry's key, paths, reason and
                    // remote must be unchanged; it must stay listed unless MarkRecovered ran; its
                    // recovery id must be unset on both sides or equal the current id; its
                    // recovery path must equal the lease's. So once GetRecoveryPath sets the
                    // lease's path, the caller must record that path and this file id in the entry
                    // before the next check.
                    Action CheckOrphan = () => {
                        Ensure(Entry.key == Key && Entry.relative == OrphanRelative && Entry.originalRelative == OriginalRelative && Entry.reason == Reason && RemoteItemsEqual(Entry.remote, Remote), EncodedStringTable.gz());
                        Ensure((State.creationOrphans.Contains(Entry) || Lease.Recovered) && (Entry.recoveryFileId == null && RecoveryFileId == null || Entry.recoveryFileId == CurrentId) && Entry.recoveryRelative == Lease.RecoveryRelative, EncodedStringTable.gb());
                    };
                    Lease = new FileLease(OrphanStore, Current, OrphanHandle, CurrentId, OrphanIsFolder, true, AllowReparse, CheckOrphan) { Orphan = Entry, RecoveryRelative = Entry.recoveryRelative };
                    Lease.VerifyState();
                    return Lease;
                } catch {
                    OrphanHandle?.Dispose();
                    OrphanStore.Dispose();
                    throw;
                }
            }

            /// <summary>
            /// Returns this orphan's recovery path without moving anything: an existing one after
            /// its folder record is verified, or a path in a newly created recovery folder, kept in
            /// RecoveryRelative.
            /// </summary>
            internal string GetRecoveryPath() {
                Ensure(Orphan != null && !Recovered, EncodedStringTable.gB());
                VerifyState();
                if (RecoveryRelative != null) {
                    Store.OpenRecoveryFolder(RecoveryRelative, Orphan.originalRelative, Orphan.reason);
                    return RecoveryRelative;
                }
                string Target = System.IO.Path.Combine(Store.CreateRecoveryFolder(Orphan.originalRelative, Orphan.reason).Item2, RecoveryLeafName(Orphan.originalRelative));
                RecoveryRelative = Target.Substring(Store.rootPath.Length + 1);
                return RecoveryRelative;
            }

            /// <summary>
            /// Moves the orphan to its recorded recovery path, which the entry must already name
            /// together with this file id.
            /// </summary>
            internal void CommitRecovery() {
                Ensure(Orphan != null && Orphan.recoveryFileId == fileId && Orphan.recoveryRelative != null && Orphan.recoveryRelative == RecoveryRelative, EncodedStringTable.gF());
                VerifyState();
                Tuple<SafeFileHandle, string> Folder = Store.OpenRecoveryFolder(RecoveryRelative, Orphan.originalRelative, Orphan.reason);
                // Nothing moves when the lease already sits at that path; otherwise the entry must
                // still be at its recorded relative path.
                if (Relative.Equals(RecoveryRelative, StringComparison.OrdinalIgnoreCase)) {
                    return;
                }
                Ensure(Relative == Orphan.relative, EncodedStringTable.gf());
                RenameInto(Handle, Folder.Item1, System.IO.Path.GetFileName(RecoveryRelative));
                Relative = RecoveryRelative;
                VerifyState();
            }

            /// <summary>
            /// Marks the orphan recovered once it sits at its recorded recovery path and is no
            /// longer a reparse point; CheckOrphan then stops requiring the entry in
            /// creationOrphans.
            /// </summary>
            internal void MarkRecovered() {
                Ensure(Orphan != null && Orphan.recoveryRelative == Relative && Orphan.recoveryFileId == fileId, EncodedStringTable.gF());
                VerifyState();
                AttributeTagInfo Tag;
                Ensure((QueryFileInfo(Handle, out Tag, EncodedStringTable.gC()).FileAttributes & 1024u) == 0u && Tag.ReparseTag == 0u, EncodedStringTable.gG());
                Recovered = true;
            }

            /// <summary>
            /// Runs Step three times for a folder orphan at its recovery path with the lease handle
            /// closed: before, while a fresh handle to the folder is open and verified as a plain
            /// directory with the lease id, and after Recovered is set. Step must tolerate running
            /// more than once.
            /// </summary>
            internal void RunWithinLease(Action Step) {
                Ensure(Orphan != null && IsFolder && Handle == null && Orphan.recoveryRelative == Relative && Orphan.recoveryFileId == fileId && Step != null, EncodedStringTable.gg());
                Revalidate();
                Step();
                using (SafeFileHandle Folder = OpenRelative(Store.OpenRecoveryPath(System.IO.Path.GetDirectoryName(Relative)), System.IO.Path.GetFileName(Relative), 1048704u, 7u, 1u, true)) {
                    AttributeTagInfo Tag;
                    ByHandleFileInfo Info = QueryFileInfo(Folder, out Tag, EncodedStringTable.gC());
                    Ensure(FormatFileId(Info) == fileId && (Info.FileAttributes & 1040u) == 16u && Tag.ReparseTag == 0u, EncodedStringTable.gG());
                    VerifyFinalPath(Folder, Path);
                    Step();
                }
                Recovered = true;
                Revalidate();
                Step();
            }
        }

        /// <summary>
        /// Reserves a path under the root before its entry exists, holding the store and the parent
        /// chain; Bind later opens the entry and pins its id, and Verify then checks identity,
        /// final path and reparse state.
        /// </summary>
        internal sealed class IdentityMarker : IDisposable {
            private readonly VaultStore Store;
            private readonly string RelativePath;
            private SafeFileHandle Handle;
            private bool IsFolder;
            private bool Disposed;
            private Func<string, bool> AllowReparse;

            internal string FileId { get; private set; }

            internal string Path {
                get {
                    return CombineUnderRoot(Store.rootPath, RelativePath);
                }
            }

            private IdentityMarker(VaultStore Store, string RelativePath) {
                this.Store = Store;
                this.RelativePath = RelativePath;
            }

            /// <summary>
            /// The path must pass ResolveContentPath and its parent chain must match live folder
            /// nodes; nothing is opened at the path itself yet.
            /// </summary>
            internal static IdentityMarker Create(SyncState State, string Relative, Func<string, bool> AllowRootReparse, Func<string, bool> AllowChildReparse) {
                VaultStore MarkerStore = new VaultStore(State, AllowRootReparse, AllowChildReparse);
                try {
                    ResolveContentPath(MarkerStore, Relative);
                    MarkerStore.OpenFolder(System.IO.Path.GetDirectoryName(Relative) ?? EncodedStringTable.T());
                    MarkerStore.Validate();
                    return new IdentityMarker(MarkerStore, Relative);
                } catch {
                    MarkerStore.Dispose();
                    throw;
                }
            }

            internal void Revalidate() {
                Ensure(!Disposed, EncodedStringTable.GV());
                Store.Validate();
            }

            /// <summary>
            /// Allowed once: the id must still be unset and Id must be accepted at 24. The entry is
            /// opened under its parent and must have exactly this id.
            /// </summary>
            internal void Bind(string Id, bool Folder, Func<string, bool> Filter) {
                Revalidate();
                Ensure(Handle == null && FileId == null && Utilities.IsWellFormedId(Id, 24), EncodedStringTable.gH());
                FileId = Id;
                IsFolder = Folder;
                AllowReparse = Filter;
                Handle = OpenRelative(Store.OpenFolder(System.IO.Path.GetDirectoryName(RelativePath) ?? EncodedStringTable.T()), System.IO.Path.GetFileName(RelativePath), 1114240u, 1u, 1u, IsFolder);
                Verify();
            }

            /// <summary>
            /// Same rules as FileLease.VerifyState; a plain entry must also have no filter, so a
            /// filter passed to Bind requires a reparse point.
            /// </summary>
            internal void Verify() {
                Revalidate();
                Ensure(Handle != null && !Handle.IsClosed, EncodedStringTable.Gv());
                AttributeTagInfo Tag;
                ByHandleFileInfo Info = QueryFileInfo(Handle, out Tag, EncodedStringTable.GW());
                Ensure(FormatFileId(Info) == FileId && ((Info.FileAttributes & 16u) != 0u) == IsFolder && (IsFolder || Info.NumberOfLinks == 1u && (Info.FileAttributes & 64u) == 0u), EncodedStringTable.gH());
                VerifyFinalPath(Handle, Path);
                if ((Info.FileAttributes & 1024u) != 0u) {
                    Ensure(Store.Mode == EncodedStringTable.Bf() && (Tag.ReparseTag & 4294905855u) == 2415919130u && AllowReparse != null && Store.AllowsChildReparse(Path) && AllowReparse(Path), EncodedStringTable.Gx());
                } else {
                    Ensure(Tag.ReparseTag == 0u && AllowReparse == null, EncodedStringTable.gh());
                }
                Revalidate();
            }

            /// <summary>
            /// Closes the entry handle after a last check; the store stays open until Dispose.
            /// </summary>
            internal void Close() {
                Verify();
                Handle.Dispose();
                Handle = null;
                Revalidate();
            }

            public void Dispose() {
                if (Disposed) {
                    return;
                }
                Disposed = true;
                Handle?.Dispose();
                Store.Dispose();
            }
        }

        /// <summary>
        /// Opens and holds a verified handle chain from the drive root to the sync root plus the
        /// root marker, and grows it as callers open folders, recovery folders and stored files.
        /// Each folder handle is tracked with the id read at open and the rules it must keep;
        /// manifest checks join Checks; Validate reruns all of them with the marker contents and
        /// the State fields captured at construction.
        /// </summary>
        private sealed class VaultStore : IDisposable {
            private readonly SyncState State;
            private readonly string AccountId;
            private readonly string RootToken;
            private readonly string StateMode;
            private readonly Func<string, bool> AllowRootReparse;
            private readonly Func<string, bool> AllowChildReparse;
            private FileStream MarkerStream;
            private SafeFileHandle MarkerHandle;
            /// <summary>
            /// MarkerId is the marker's file id read at construction.
            /// </summary>
            private string MarkerId;
            internal readonly string rootPath;
            private readonly List<SafeFileHandle> Handles = new List<SafeFileHandle>();
            private readonly List<FileStream> Streams = new List<FileStream>();
            /// <summary>
            /// Entries and Checks only grow; each Validate walks all of them.
            /// </summary>
            private readonly List<ChildEntry> Entries = new List<ChildEntry>();
            private readonly List<Action> Checks = new List<Action>();

            /// <summary>
            /// The handle to the sync root itself, the last link opened by the constructor.
            /// </summary>
            internal SafeFileHandle RootHandle { get; private set; }

            internal string Mode {
                get {
                    return StateMode;
                }
            }

            internal bool AllowsChildReparse(string FullPath) {
                return AllowChildReparse(FullPath);
            }

            /// <summary>
            /// Opens an existing folder, returning null when it is not found; a found folder is
            /// tracked as plain.
            /// </summary>
            private SafeFileHandle OpenOptionalFolder(SafeFileHandle Parent, string Name, string FolderPath) {
                SafeFileHandle Folder;
                try {
                    Folder = OpenRelative(Parent, Name, 1048736u, 3u, 1u, true);
                } catch (ServiceException Failure) {
                    if (Failure.description == EncodedStringTable.bQ() || Failure.description == EncodedStringTable.bq()) {
                        return null;
                    }
                    throw;
                }
                Track(Folder, FolderPath, true, false);
                return Folder;
            }

            /// <summary>
            /// Finds an existing recovery folder without creating anything, returning null when the
            /// recovery root or the named folder is missing; its record is not read here.
            /// </summary>
            internal SafeFileHandle OpenExistingRecoveryFolder(string RecoveryRelative, string OriginalRelative) {
                Validate();
                string[] Parts = (RecoveryRelative ?? EncodedStringTable.T()).Split('\\');
                Ensure(Parts.Length == 3 && Parts[0].Equals(EncodedStringTable.BL(), StringComparison.OrdinalIgnoreCase) && Regex.IsMatch(Parts[1], EncodedStringTable.bE()) && Parts[2].Equals(RecoveryLeafName(OriginalRelative), StringComparison.OrdinalIgnoreCase), EncodedStringTable.gI());
                string RecoveryRootPath = Path.Combine(rootPath, EncodedStringTable.BL());
                SafeFileHandle RecoveryRoot = OpenOptionalFolder(RootHandle, EncodedStringTable.BL(), RecoveryRootPath);
                if (RecoveryRoot == null) {
                    return null;
                }
                return OpenOptionalFolder(RecoveryRoot, Parts[1], Path.Combine(RecoveryRootPath, Parts[1]));
            }

            /// <summary>
            /// Captures account id, root token and mode so Validate can tell if State changes, then
            /// checks the root path, opens the chain, opens and reads the marker and runs
            /// PrepareRoot's checks. Any failure disposes what was opened and rethrows.
            /// </summary>
            internal VaultStore(SyncState State, Func<string, bool> AllowRootReparse, Func<string, bool> AllowChildReparse) {
                Ensure(State != null && State.nodes != null && !string.IsNullOrWhiteSpace(State.accountId) && Utilities.IsWellFormedId(State.rootToken, 32), EncodedStringTable.gi());
                Ensure(AllowRootReparse != null && AllowChildReparse != null && (State.mode == EncodedStringTable.Bf() || State.mode == EncodedStringTable.bC()), EncodedStringTable.gJ());
                this.State = State;
                AccountId = State.accountId;
                RootToken = State.rootToken;
                StateMode = State.mode;
                this.AllowRootReparse = AllowRootReparse;
                this.AllowChildReparse = AllowChildReparse;
                rootPath = Path.GetFullPath(State.root).TrimEnd('\\');
                try {
                    // Called only so a malformed root path throws.
                    ToLongPath(rootPath);
                    string DriveRoot = Path.GetPathRoot(rootPath);
                    DriveInfo Drive = new DriveInfo(DriveRoot);
                    // The root must not be the drive root and must sit on a fixed drive formatted
                    // as BP().
                    Ensure(!rootPath.Equals(DriveRoot.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) && Drive.DriveType == DriveType.Fixed && Drive.DriveFormat.Equals(EncodedStringTable.BP(), StringComparison.OrdinalIgnoreCase), EncodedStringTable.gj());
                    Ensure(StateMode == EncodedStringTable.bC() || this.AllowRootReparse(rootPath), EncodedStringTable.gK());
                    string VolumeRoot = Path.GetPathRoot(rootPath);
                    string Current = VolumeRoot;
                    // Only the volume root is opened by path; each later segment is opened under
                    // the previous handle.
                    SafeFileHandle Volume = CreateFile(ToLongPath(VolumeRoot), 1048736u, 3u, IntPtr.Zero, 3u, 36700160u, IntPtr.Zero);
                    Track(Volume, VolumeRoot, true, false);
                    SafeFileHandle Parent = Volume;
                    foreach (string Segment in rootPath.Substring(VolumeRoot.Length).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries)) {
                        Current = Path.Combine(Current, Segment);
                        SafeFileHandle Child = OpenRelative(Parent, Segment, 1048736u, 3u, 1u, true);
                        // Ancestors must always be plain; the root itself must be plain only in
                        // local mode and may otherwise be an approved reparse point.
                        Track(Child, Current, !Current.Equals(rootPath, StringComparison.OrdinalIgnoreCase) || StateMode == EncodedStringTable.bC(), false);
                        Parent = Child;
                    }
                    RootHandle = Parent;
                    string MarkerPath = Path.Combine(rootPath, EncodedStringTable.Bk());
                    SafeFileHandle Probe = OpenRelative(RootHandle, EncodedStringTable.Bk(), 1048704u, 1u, 1u, false);
                    Handles.Add(Probe);
                    AttributeTagInfo Tag;
                    ByHandleFileInfo Info = QueryFileInfo(Probe, out Tag, EncodedStringTable.gk());
                    MarkerId = FormatFileId(Info);
                    Ensure(IsValidRegularFile(Info.FileAttributes, Tag.ReparseTag, Info.NumberOfLinks, MarkerId, MarkerId) && Info.FileSizeHigh == 0u && Info.FileSizeLow <= 4096u, EncodedStringTable.gk());
                    VerifyFinalPath(Probe, MarkerPath);
                    // The marker's read handle and stream stay open for the store's life; Validate
                    // rereads them.
                    MarkerHandle = OpenRelative(RootHandle, EncodedStringTable.Bk(), 2148532352u, 1u, 1u, false);
                    Handles.Add(MarkerHandle);
                    Info = QueryFileInfo(MarkerHandle, out Tag, EncodedStringTable.gk());
                    Ensure(IsValidRegularFile(Info.FileAttributes, Tag.ReparseTag, Info.NumberOfLinks, FormatFileId(Info), MarkerId) && Info.FileSizeHigh == 0u && Info.FileSizeLow <= 4096u, EncodedStringTable.gk());
                    MarkerStream = new FileStream(MarkerHandle, FileAccess.Read, 4096, false);
                    Streams.Add(MarkerStream);
                    Validate();
                    // PrepareRoot repeats the path, drive and ancestor checks and, through
                    // VerifyExistingRoot, reads the marker again through its own handles.
                    PrepareRoot(State, false, StateMode == EncodedStringTable.bC() ? (Func<string, bool>)(Candidate => false) : this.AllowRootReparse);
                } catch {
                    Dispose();
                    throw;
                }
            }

            /// <summary>
            /// Adds the handle to Handles before querying it, so it closes with the store even if
            /// the check fails; the id read now is the one VerifyEntry demands later.
            /// </summary>
            private void Track(SafeFileHandle Handle, string FolderPath, bool RequirePlain, bool IsNode) {
                Handles.Add(Handle);
                AttributeTagInfo Tag;
                ByHandleFileInfo Info = QueryFileInfo(Handle, out Tag, EncodedStringTable.gL());
                ChildEntry Entry = new ChildEntry { Handle = Handle, FolderPath = FolderPath, FileId = FormatFileId(Info), RequirePlain = RequirePlain, IsNode = IsNode };
                Entries.Add(Entry);
                VerifyEntry(Entry);
            }

            /// <summary>
            /// A tracked folder must still be a directory with its pinned id at its path.
            /// </summary>
            private void VerifyEntry(ChildEntry Entry) {
                AttributeTagInfo Tag;
                ByHandleFileInfo Info = QueryFileInfo(Entry.Handle, out Tag, EncodedStringTable.gL());
                Ensure((Info.FileAttributes & 16u) != 0u && FormatFileId(Info) == Entry.FileId, EncodedStringTable.gl());
                VerifyFinalPath(Entry.Handle, Entry.FolderPath);
                // RequirePlain forbids reparse points; otherwise one is allowed in Bf() mode with
                // the expected tag and root or child approval.
                if (Entry.RequirePlain) {
                    Ensure((Info.FileAttributes & 1024u) == 0u && Tag.ReparseTag == 0u, EncodedStringTable.gM());
                } else if ((Info.FileAttributes & 1024u) != 0u) {
                    Ensure(StateMode == EncodedStringTable.Bf() && (Tag.ReparseTag & 4294905855u) == 2415919130u && (Entry.FolderPath.Equals(rootPath, StringComparison.OrdinalIgnoreCase) ? AllowRootReparse(Entry.FolderPath) : AllowChildReparse(Entry.FolderPath)), EncodedStringTable.gM());
                } else {
                    Ensure(Tag.ReparseTag == 0u, EncodedStringTable.gm());
                }
                // Node entries must also match a live folder node with the same relative path,
                // ignoring case, and the same id.
                if (Entry.IsNode) {
                    string Relative = Entry.FolderPath.Substring(rootPath.Length + 1);
                    Ensure(State.nodes.Any(Node => !Node.retired && Node.folder && Node.relative.Equals(Relative, StringComparison.OrdinalIgnoreCase) && Node.fileId == Entry.FileId), EncodedStringTable.gN());
                }
            }

            /// <summary>
            /// Fails if State's account, token, mode or root changed, then rechecks every tracked
            /// folder, every manifest check, the marker contents and, outside local mode, root
            /// approval.
            /// </summary>
            internal void Validate() {
                Ensure(State.accountId == AccountId && State.rootToken == RootToken && State.mode == StateMode && Path.GetFullPath(State.root).TrimEnd('\\').Equals(rootPath, StringComparison.OrdinalIgnoreCase), EncodedStringTable.gn());
                foreach (ChildEntry Entry in Entries) {
                    VerifyEntry(Entry);
                }
                foreach (Action Check in Checks) {
                    Check();
                }
                if (MarkerStream != null) {
                    VerifyMarkerStream(MarkerStream, MarkerHandle, Path.Combine(rootPath, EncodedStringTable.Bk()), MarkerId, State);
                }
                Ensure(StateMode == EncodedStringTable.bC() || AllowRootReparse(rootPath), EncodedStringTable.gK());
            }

            /// <summary>
            /// Returns the root handle for an empty path; otherwise opens each segment under its
            /// parent and tracks it as a node folder, plain only in local mode. Each call opens new
            /// handles; none are reused.
            /// </summary>
            internal SafeFileHandle OpenFolder(string Relative) {
                Validate();
                if (string.IsNullOrEmpty(Relative)) {
                    return RootHandle;
                }
                string Full = CombineUnderRoot(rootPath, Relative);
                string Current = rootPath;
                SafeFileHandle Parent = RootHandle;
                foreach (string Segment in Full.Substring(rootPath.Length + 1).Split('\\')) {
                    Current = Path.Combine(Current, Segment);
                    SafeFileHandle Child = OpenRelative(Parent, Segment, 1048736u, 3u, 1u, true);
                    Track(Child, Current, StateMode == EncodedStringTable.bC(), true);
                    Parent = Child;
                }
                Validate();
                return Parent;
            }

            /// <summary>
            /// Creates a new timestamped recovery folder under BL() and writes a version 1 record
            /// of OriginalRelative and Reason into bL(). The record is checked by handle and then
            /// read back by VerifyRecoveryManifest, which adds a lasting check. Returns the folder
            /// handle and full path.
            /// </summary>
            internal Tuple<SafeFileHandle, string> CreateRecoveryFolder(string OriginalRelative, string Reason) {
                Validate();
                // Called only so an OriginalRelative that resolves outside the root throws.
                CombineUnderRoot(rootPath, OriginalRelative);
                Ensure(!string.IsNullOrWhiteSpace(Reason) && Reason.Length <= 1024, EncodedStringTable.gO());
                // Disposition 3 reuses an existing BL() folder or creates it.
                SafeFileHandle RecoveryRoot = OpenRelative(RootHandle, EncodedStringTable.BL(), 1048736u, 3u, 3u, true);
                string RecoveryRootPath = Path.Combine(rootPath, EncodedStringTable.BL());
                Track(RecoveryRoot, RecoveryRootPath, true, false);
                string FolderName = DateTime.UtcNow.ToString(EncodedStringTable.Gd()) + EncodedStringTable.Be() + Utilities.NewGuidString().Substring(0, 8);
                // Disposition 2 creates the timestamped folder and fails if the name exists.
                SafeFileHandle Folder = OpenRelative(RecoveryRoot, FolderName, 1048736u, 3u, 2u, true);
                string FolderPath = Path.Combine(RecoveryRootPath, FolderName);
                Track(Folder, FolderPath, true, false);
                Validate();
                byte[] Record = Encoding.UTF8.GetBytes(Utilities.SerializeJson(new QuarantineRecord<int, string, string, DateTime>(1, OriginalRelative, Reason, DateTime.UtcNow)));
                SafeFileHandle RecordHandle = OpenRelative(Folder, EncodedStringTable.bL(), 1074790528u, 0u, 2u, false);
                Handles.Add(RecordHandle);
                FileStream Writer = new FileStream(RecordHandle, FileAccess.Write, 4096, false);
                Streams.Add(Writer);
                Writer.Write(Record, 0, Record.Length);
                Writer.Flush(true);
                AttributeTagInfo Tag;
                ByHandleFileInfo Info = QueryFileInfo(RecordHandle, out Tag, EncodedStringTable.go());
                string RecordId = FormatFileId(Info);
                // The record must be a single-link regular file whose size equals the bytes
                // written.
                Ensure(IsValidRegularFile(Info.FileAttributes, Tag.ReparseTag, Info.NumberOfLinks, RecordId, RecordId) && Info.FileSizeHigh == 0u && Info.FileSizeLow == Record.Length, EncodedStringTable.go());
                VerifyFinalPath(RecordHandle, Path.Combine(FolderPath, EncodedStringTable.bL()));
                Validate();
                // The writer was opened with share mode 0, so it is closed before
                // VerifyRecoveryManifest opens the record again.
                Writer.Dispose();
                VerifyRecoveryManifest(Folder, FolderPath, OriginalRelative, Reason);
                return Tuple.Create(Folder, FolderPath);
            }

            /// <summary>
            /// Opens an existing recovery folder and confirms its record names OriginalRelative and
            /// Reason. RecoveryRelative must have three segments: BL(), a name matching bE(), and
            /// the RecoveryLeafName of OriginalRelative, ignoring case.
            /// </summary>
            internal Tuple<SafeFileHandle, string> OpenRecoveryFolder(string RecoveryRelative, string OriginalRelative, string Reason) {
                Validate();
                string[] Parts = (RecoveryRelative ?? EncodedStringTable.T()).Split('\\');
                Ensure(Parts.Length == 3 && Parts[0].Equals(EncodedStringTable.BL(), StringComparison.OrdinalIgnoreCase) && Regex.IsMatch(Parts[1], EncodedStringTable.bE()) && Parts[2].Equals(RecoveryLeafName(OriginalRelative), StringComparison.OrdinalIgnoreCase), EncodedStringTable.gP());
                // Called only so a path resolving outside the root throws.
                CombineUnderRoot(rootPath, RecoveryRelative);
                SafeFileHandle RecoveryRoot = OpenRelative(RootHandle, EncodedStringTable.BL(), 1048736u, 3u, 1u, true);
                string RecoveryRootPath = Path.Combine(rootPath, EncodedStringTable.BL());
                Track(RecoveryRoot, RecoveryRootPath, true, false);
                SafeFileHandle Folder = OpenRelative(RecoveryRoot, Parts[1], 1048736u, 3u, 1u, true);
                string FolderPath = Path.Combine(RecoveryRootPath, Parts[1]);
                Track(Folder, FolderPath, true, false);
                VerifyRecoveryManifest(Folder, FolderPath, OriginalRelative, Reason);
                Validate();
                return Tuple.Create(Folder, FolderPath);
            }

            /// <summary>
            /// Opens a folder whose path may lie in the recovery tree: paths not starting with Gg()
            /// go to OpenFolder, and recovery paths must be exactly BL() plus one name matching
            /// bE(), both tracked as plain.
            /// </summary>
            internal SafeFileHandle OpenRecoveryPath(string Relative) {
                if (!Relative.StartsWith(EncodedStringTable.Gg(), StringComparison.OrdinalIgnoreCase)) {
                    return OpenFolder(Relative);
                }
                string[] Parts = Relative.Split('\\');
                Ensure(Parts.Length == 2 && Parts[0].Equals(EncodedStringTable.BL(), StringComparison.OrdinalIgnoreCase) && Regex.IsMatch(Parts[1], EncodedStringTable.bE()), EncodedStringTable.gp());
                SafeFileHandle RecoveryRoot = OpenRelative(RootHandle, EncodedStringTable.BL(), 1048736u, 3u, 1u, true);
                string RecoveryRootPath = Path.Combine(rootPath, EncodedStringTable.BL());
                Track(RecoveryRoot, RecoveryRootPath, true, false);
                SafeFileHandle Folder = OpenRelative(RecoveryRoot, Parts[1], 1048736u, 3u, 1u, true);
                Track(Folder, Path.Combine(RecoveryRootPath, Parts[1]), true, false);
                Validate();
                return Folder;
            }

            /// <summary>
            /// Opens the record twice, probe then reader, requiring one single-link regular file of
            /// 1 to 262144 bytes with the same id and size on both, then reads its JSON and
            /// requires version 1, the original path ignoring case and the exact reason.
            /// </summary>
            private void VerifyRecoveryManifest(SafeFileHandle Folder, string FolderPath, string OriginalRelative, string Reason) {
                string ManifestPath = Path.Combine(FolderPath, EncodedStringTable.bL());
                SafeFileHandle Probe = OpenRelative(Folder, EncodedStringTable.bL(), 1048704u, 1u, 1u, false);
                Handles.Add(Probe);
                AttributeTagInfo Tag;
                ByHandleFileInfo Info = QueryFileInfo(Probe, out Tag, EncodedStringTable.go());
                string ManifestId = FormatFileId(Info);
                Ensure(IsValidRegularFile(Info.FileAttributes, Tag.ReparseTag, Info.NumberOfLinks, ManifestId, ManifestId) && Info.FileSizeHigh == 0u && Info.FileSizeLow > 0u && Info.FileSizeLow <= 262144u, EncodedStringTable.go());
                VerifyFinalPath(Probe, ManifestPath);
                uint ManifestSize = Info.FileSizeLow;
                SafeFileHandle Reader = OpenRelative(Folder, EncodedStringTable.bL(), 2148532352u, 1u, 1u, false);
                Handles.Add(Reader);
                ByHandleFileInfo ReaderInfo = QueryFileInfo(Reader, out Tag, EncodedStringTable.go());
                Ensure(IsValidRegularFile(ReaderInfo.FileAttributes, Tag.ReparseTag, ReaderInfo.NumberOfLinks, FormatFileId(ReaderInfo), ManifestId) && ReaderInfo.FileSizeHigh == 0u && ReaderInfo.FileSizeLow == ManifestSize, EncodedStringTable.go());
                VerifyFinalPath(Reader, ManifestPath);
                FileStream ManifestStream = new FileStream(Reader, FileAccess.Read, 4096, false);
                Streams.Add(ManifestStream);
                // The stream length must equal the size the probe reported.
                Ensure(ManifestStream.Length == (long)ManifestSize, EncodedStringTable.gQ());
                Dictionary<string, object> Manifest;
                object Version, Original, StoredReason;
                using (StreamReader Text = new StreamReader(ManifestStream, Encoding.UTF8, true, 4096, true)) {
                    Manifest = Utilities.DeserializeJson<Dictionary<string, object>>(Text.ReadToEnd());
                }
                Ensure(Manifest.TryGetValue(EncodedStringTable.bA(), out Version) && Version is int && (int)Version == 1 && Manifest.TryGetValue(EncodedStringTable.gq(), out Original) && Original is string && string.Equals((string)Original, OriginalRelative, StringComparison.OrdinalIgnoreCase) && Manifest.TryGetValue(EncodedStringTable.gR(), out StoredReason) && StoredReason is string && (string)StoredReason == Reason, EncodedStringTable.gr());
                // Every later Validate confirms the probe still has this id and size at this path;
                // the content is not read again.
                Checks.Add(() => {
                    AttributeTagInfo CurrentTag;
                    ByHandleFileInfo CurrentInfo = QueryFileInfo(Probe, out CurrentTag, EncodedStringTable.go());
                    Ensure(IsValidRegularFile(CurrentInfo.FileAttributes, CurrentTag.ReparseTag, CurrentInfo.NumberOfLinks, FormatFileId(CurrentInfo), ManifestId) && CurrentInfo.FileSizeHigh == 0u && CurrentInfo.FileSizeLow == ManifestSize, EncodedStringTable.kS());
                    VerifyFinalPath(Probe, ManifestPath);
                });
            }

            /// <summary>
            /// Writes Source to a new temp file in Folder, verifies its length and SHA-256, then
            /// renames it to Name by handle. The rename does not replace, so an existing Name
            /// fails. Returns the final path and the file id, which the rename keeps.
            /// </summary>
            internal Tuple<string, string> WriteStream(SafeFileHandle Folder, string FolderPath, string Name, Stream Source, long Length, string Sha256) {
                Ensure(Source != null && Source.CanRead && Source.CanSeek && Length >= 0L && Length <= Utilities.MaxSessionBytes && Source.Length == Length && Utilities.IsWellFormedId(Sha256, 64), EncodedStringTable.bR());
                Validate();
                ValidateLeafName(Name);
                string TempName = EncodedStringTable.gS() + Utilities.NewGuidString() + EncodedStringTable.ae();
                string TempPath = Path.Combine(FolderPath, TempName);
                // The temp file is created new under the folder handle.
                SafeFileHandle TempHandle = OpenRelative(Folder, TempName, 3222339712u, 1u, 2u, false);
                Handles.Add(TempHandle);
                FileStream Writer = new FileStream(TempHandle, FileAccess.ReadWrite, 65536, false);
                Streams.Add(Writer);
                Source.Position = 0L;
                byte[] Buffer = new byte[65536];
                long Copied = 0L;
                int Read;
                // Each read asks only for what remains; a zero-byte read stops early and the next
                // check fails.
                while (Copied < Length && (Read = Source.Read(Buffer, 0, (int)Math.Min((long)Buffer.Length, Length - Copied))) > 0) {
                    Writer.Write(Buffer, 0, Read);
                    Copied += Read;
                }
                // The copy must reach Length exactly and the source must then be at its end.
                Ensure(Copied == Length && Source.ReadByte() == -1, EncodedStringTable.gs());
                Writer.Flush(true);
                Writer.Position = 0L;
                // The hash is taken from the written file after a flush to disk.
                Ensure(Utilities.ComputeStreamSha256Hex(Writer) == Sha256, EncodedStringTable.gT());
                AttributeTagInfo Tag;
                ByHandleFileInfo Info = QueryFileInfo(TempHandle, out Tag, EncodedStringTable.gt());
                string TempId = FormatFileId(Info);
                Ensure(IsValidRegularFile(Info.FileAttributes, Tag.ReparseTag, Info.NumberOfLinks, TempId, TempId) && (long)((ulong)Info.FileSizeHigh << 32 | Info.FileSizeLow) == Length, EncodedStringTable.gt());
                VerifyFinalPath(TempHandle, TempPath);
                Validate();
                // Renamed by the same handle, so the id and size checked below belong to the file
                // just written.
                RenameInto(TempHandle, Folder, Name);
                string FinalPath = Path.Combine(FolderPath, Name);
                VerifyFinalPath(TempHandle, FinalPath);
                ByHandleFileInfo FinalInfo = QueryFileInfo(TempHandle, out Tag, EncodedStringTable.gt());
                Ensure(IsValidRegularFile(FinalInfo.FileAttributes, Tag.ReparseTag, FinalInfo.NumberOfLinks, FormatFileId(FinalInfo), TempId) && (long)((ulong)FinalInfo.FileSizeHigh << 32 | FinalInfo.FileSizeLow) == Length, EncodedStringTable.gU());
                Validate();
                return Tuple.Create(FinalPath, TempId);
            }

            /// <summary>
            /// Streams, then handles, each in reverse; the lists are cleared, so a second call does
            /// nothing more.
            /// </summary>
            public void Dispose() {
                for (int Index = Streams.Count - 1; Index >= 0; Index--) {
                    Streams[Index].Dispose();
                }
                Streams.Clear();
                for (int Index = Handles.Count - 1; Index >= 0; Index--) {
                    Handles[Index].Dispose();
                }
                Handles.Clear();
            }

            /// <summary>
            /// The two failure descriptions this code treats as not found.
            /// </summary>
            private static bool IsNotFound(ServiceException Failure) {
                return Failure.description == EncodedStringTable.bQ() || Failure.description == EncodedStringTable.bq();
            }

            /// <summary>
            /// Opens or creates a recovery folder named gV() plus RemoteId, writes its record only
            /// when missing, and requires the record to match every argument; a later call for the
            /// same RemoteId with another length, hash, path or reason fails.
            /// </summary>
            internal Tuple<SafeFileHandle, string> OpenStoredFolder(string OriginalRelative, string Reason, string RemoteId, long Length, string Sha256) {
                Ensure(Utilities.IsWellFormedId(RemoteId, 32) && Utilities.IsWellFormedId(Sha256, 64) && Length >= 0L && Length <= Utilities.MaxSessionBytes && !string.IsNullOrWhiteSpace(Reason) && Reason.Length <= 1024, EncodedStringTable.gu());
                CombineUnderRoot(rootPath, OriginalRelative);
                Validate();
                // Both opens use disposition 3, so the recovery root and the per-remote folder are
                // created on first use and reused after.
                SafeFileHandle RecoveryRoot = OpenRelative(RootHandle, EncodedStringTable.BL(), 1048736u, 3u, 3u, true);
                string RecoveryRootPath = Path.Combine(rootPath, EncodedStringTable.BL());
                Track(RecoveryRoot, RecoveryRootPath, true, false);
                string FolderName = EncodedStringTable.gV() + RemoteId;
                string FolderPath = Path.Combine(RecoveryRootPath, FolderName);
                SafeFileHandle Folder = OpenRelative(RecoveryRoot, FolderName, 1048736u, 3u, 3u, true);
                Track(Folder, FolderPath, true, false);
                Validate();
                SafeFileHandle Manifest = null;
                try {
                    // A not-found failure leaves Manifest null so a record is written; other
                    // failures propagate.
                    Manifest = OpenRelative(Folder, EncodedStringTable.bL(), 1048704u, 1u, 1u, false);
                } catch (ServiceException Failure) {
                    if (!IsNotFound(Failure)) {
                        throw;
                    }
                }
                if (Manifest == null) {
                    byte[] Record = Encoding.UTF8.GetBytes(Utilities.SerializeJson(new StoredFileRecord<int, string, string, string, long, string, DateTime>(1, OriginalRelative, Reason, RemoteId, Length, Sha256, DateTime.UtcNow)));
                    // The record is created new with share mode 0, flushed to disk, then reopened
                    // for identity.
                    SafeFileHandle RecordHandle = OpenRelative(Folder, EncodedStringTable.bL(), 1074790528u, 0u, 2u, false);
                    Handles.Add(RecordHandle);
                    using (FileStream Writer = new FileStream(RecordHandle, FileAccess.Write, 4096, false)) {
                        Writer.Write(Record, 0, Record.Length);
                        Writer.Flush(true);
                    }
                    Manifest = OpenRelative(Folder, EncodedStringTable.bL(), 1048704u, 1u, 1u, false);
                }
                Handles.Add(Manifest);
                VerifyStoredManifest(Folder, FolderPath, Manifest, OriginalRelative, Reason, RemoteId, Length, Sha256);
                Validate();
                return Tuple.Create(Folder, FolderPath);
            }

            /// <summary>
            /// Like VerifyRecoveryManifest, but the JSON must also hold this RemoteId, the length
            /// as int or long, and the SHA-256.
            /// </summary>
            private void VerifyStoredManifest(SafeFileHandle Folder, string FolderPath, SafeFileHandle Probe, string OriginalRelative, string Reason, string RemoteId, long Length, string Sha256) {
                string ManifestPath = Path.Combine(FolderPath, EncodedStringTable.bL());
                AttributeTagInfo Tag;
                ByHandleFileInfo Info = QueryFileInfo(Probe, out Tag, EncodedStringTable.gv());
                string ManifestId = FormatFileId(Info);
                Ensure(IsValidRegularFile(Info.FileAttributes, Tag.ReparseTag, Info.NumberOfLinks, ManifestId, ManifestId) && Info.FileSizeHigh == 0u && Info.FileSizeLow > 0u && Info.FileSizeLow <= 262144u, EncodedStringTable.gv());
                VerifyFinalPath(Probe, ManifestPath);
                uint ManifestSize = Info.FileSizeLow;
                SafeFileHandle Reader = OpenRelative(Folder, EncodedStringTable.bL(), 2148532352u, 1u, 1u, false);
                Handles.Add(Reader);
                ByHandleFileInfo ReaderInfo = QueryFileInfo(Reader, out Tag, EncodedStringTable.gv());
                Ensure(IsValidRegularFile(ReaderInfo.FileAttributes, Tag.ReparseTag, ReaderInfo.NumberOfLinks, FormatFileId(ReaderInfo), ManifestId) && ReaderInfo.FileSizeHigh == 0u && ReaderInfo.FileSizeLow == ManifestSize, EncodedStringTable.gv());
                VerifyFinalPath(Reader, ManifestPath);
                FileStream ManifestStream = new FileStream(Reader, FileAccess.Read, 4096, false);
                Streams.Add(ManifestStream);
                Ensure(ManifestStream.Length == (long)ManifestSize, EncodedStringTable.gW());
                Dictionary<string, object> Manifest;
                object Version, Original, StoredReason, StoredId, StoredLength, StoredSha;
                try {
                    using (StreamReader Text = new StreamReader(ManifestStream, Encoding.UTF8, true, 4096, true)) {
                        Manifest = Utilities.DeserializeJson<Dictionary<string, object>>(Text.ReadToEnd());
                    }
                } catch {
                    // Any parse failure becomes a ServiceException with gw().
                    throw new ServiceException(EncodedStringTable.gw(), 0, 0);
                }
                Ensure(Manifest != null && Manifest.TryGetValue(EncodedStringTable.bA(), out Version) && Version is int && (int)Version == 1 && Manifest.TryGetValue(EncodedStringTable.gq(), out Original) && Original is string && string.Equals((string)Original, OriginalRelative, StringComparison.OrdinalIgnoreCase) && Manifest.TryGetValue(EncodedStringTable.gR(), out StoredReason) && StoredReason is string && (string)StoredReason == Reason && Manifest.TryGetValue(EncodedStringTable.gX(), out StoredId) && StoredId is string && (string)StoredId == RemoteId && Manifest.TryGetValue(EncodedStringTable.gx(), out StoredLength) && (StoredLength is int || StoredLength is long) && Convert.ToInt64(StoredLength) == Length && Manifest.TryGetValue(EncodedStringTable.gY(), out StoredSha) && StoredSha is string && (string)StoredSha == Sha256, EncodedStringTable.gw());
                Checks.Add(() => {
                    AttributeTagInfo CurrentTag;
                    ByHandleFileInfo CurrentInfo = QueryFileInfo(Probe, out CurrentTag, EncodedStringTable.gv());
                    Ensure(IsValidRegularFile(CurrentInfo.FileAttributes, CurrentTag.ReparseTag, CurrentInfo.NumberOfLinks, FormatFileId(CurrentInfo), ManifestId) && CurrentInfo.FileSizeHigh == 0u && CurrentInfo.FileSizeLow == ManifestSize, EncodedStringTable.ks());
                    VerifyFinalPath(Probe, ManifestPath);
                });
            }

            /// <summary>
            /// Looks for Name in Folder: null when absent; otherwise it must be a single-link
            /// regular file of exactly Length bytes, opened twice with the same id, whose SHA-256
            /// matches. Any mismatch throws.
            /// </summary>
            internal string FindStored(SafeFileHandle Folder, string FolderPath, string Name, long Length, string Sha256) {
                Validate();
                ValidateLeafName(Name);
                SafeFileHandle Probe = null;
                try {
                    Probe = OpenRelative(Folder, Name, 1048704u, 1u, 1u, false);
                } catch (ServiceException Failure) {
                    if (!IsNotFound(Failure)) {
                        throw;
                    }
                    return null;
                }
                Handles.Add(Probe);
                string StoredPath = Path.Combine(FolderPath, Name);
                AttributeTagInfo Tag;
                ByHandleFileInfo Info = QueryFileInfo(Probe, out Tag, EncodedStringTable.gy());
                string StoredId = FormatFileId(Info);
                Ensure(IsValidRegularFile(Info.FileAttributes, Tag.ReparseTag, Info.NumberOfLinks, StoredId, StoredId) && (long)((ulong)Info.FileSizeHigh << 32 | Info.FileSizeLow) == Length, EncodedStringTable.gy());
                VerifyFinalPath(Probe, StoredPath);
                SafeFileHandle Reader = OpenRelative(Folder, Name, 2148532352u, 1u, 1u, false);
                Handles.Add(Reader);
                ByHandleFileInfo ReaderInfo = QueryFileInfo(Reader, out Tag, EncodedStringTable.gy());
                Ensure(IsValidRegularFile(ReaderInfo.FileAttributes, Tag.ReparseTag, ReaderInfo.NumberOfLinks, FormatFileId(ReaderInfo), StoredId) && (long)((ulong)ReaderInfo.FileSizeHigh << 32 | ReaderInfo.FileSizeLow) == Length, EncodedStringTable.gy());
                VerifyFinalPath(Reader, StoredPath);
                FileStream StoredStream = new FileStream(Reader, FileAccess.Read, 65536, false);
                Streams.Add(StoredStream);
                Ensure(StoredStream.Length == Length && Utilities.ComputeStreamSha256Hex(StoredStream) == Sha256, EncodedStringTable.gZ());
                Validate();
                return StoredPath;
            }

            /// <summary>
            /// One tracked folder: its expected path and id, and whether it must be plain or must
            /// match a folder node.
            /// </summary>
            private sealed class ChildEntry {
                internal string FolderPath;
                internal string FileId;
                internal SafeFileHandle Handle;
                internal bool RequirePlain;
                internal bool IsNode;
            }
        }

        /// <summary>
        /// Confirms that a creation orphan no longer exists on disk, at its relative path under the
        /// root or at its recorded recovery path. Open returns null while it still exists;
        /// VerifyOrphan rechecks that the entry is unchanged and still gone.
        /// </summary>
        internal sealed class OrphanRecovery : IDisposable {
            private readonly VaultStore Store;
            private readonly RecoveryEntry Entry;
            private readonly string Key;
            private readonly string Relative;
            private readonly string OriginalRelative;
            private readonly string Reason;
            private readonly string RecoveryFileId;
            private readonly string RecoveryRelative;
            private readonly RemoteItem Remote;
            private bool Disposed;

            private OrphanRecovery(VaultStore Store, RecoveryEntry Entry) {
                this.Store = Store;
                this.Entry = Entry;
                Key = Entry.key;
                Relative = Entry.relative;
                OriginalRelative = Entry.originalRelative;
                Reason = Entry.reason;
                RecoveryFileId = Entry.recoveryFileId;
                RecoveryRelative = Entry.recoveryRelative;
                // Remote is what CloneItem returns for Entry.remote; VerifyOrphan compares it with
                // the live entry's remote.
                Remote = Utilities.CloneItem(Entry.remote);
            }

            /// <summary>
            /// Opens the entry and closes it at once; true only for the two not-found descriptions,
            /// and any other failure propagates.
            /// </summary>
            private static bool IsMissing(SafeFileHandle Folder, string Name, bool IsFolder) {
                try {
                    using (OpenRelative(Folder, Name, 1048704u, 7u, 1u, IsFolder)) {
                        return false;
                    }
                } catch (ServiceException Failure) {
                    if (Failure.description == EncodedStringTable.bQ() || Failure.description == EncodedStringTable.bq()) {
                        return true;
                    }
                    throw;
                }
            }

            private bool IsGone() {
                Store.Validate();
                // Relative is opened as a single component under the root handle.
                if (!IsMissing(Store.RootHandle, Relative, Remote.kind == EncodedStringTable.bh())) {
                    return false;
                }
                if (RecoveryRelative == null) {
                    return true;
                }
                // A missing recovery root or recovery folder counts as gone without opening the
                // leaf.
                SafeFileHandle Folder = Store.OpenExistingRecoveryFolder(RecoveryRelative, OriginalRelative);
                return Folder == null || IsMissing(Folder, Path.GetFileName(RecoveryRelative), Remote.kind == EncodedStringTable.bh());
            }

            internal void VerifyOrphan() {
                Ensure(!Disposed && Entry.key == Key && Entry.relative == Relative && Entry.originalRelative == OriginalRelative && Entry.reason == Reason && Entry.recoveryFileId == RecoveryFileId && Entry.recoveryRelative == RecoveryRelative && RemoteItemsEqual(Entry.remote, Remote), EncodedStringTable.gz());
                Ensure(IsGone(), EncodedStringTable.HA());
            }

            internal static OrphanRecovery Open(SyncState State, RecoveryEntry Entry, Func<string, bool> AllowRootReparse, Func<string, bool> AllowChildReparse) {
                Ensure(State != null && State.creationOrphans != null && Entry != null && State.creationOrphans.Contains(Entry) && Utilities.IsWellFormedId(Entry.key, 32) && Entry.remote != null && Utilities.IsWellFormedId(Entry.remote.id, 32) && Utilities.IsWellFormedId(Entry.remote.etag, 64), EncodedStringTable.gB());
                Ensure(Regex.IsMatch(Entry.relative ?? EncodedStringTable.T(), EncodedStringTable.Gb(), RegexOptions.IgnoreCase) && !string.IsNullOrWhiteSpace(Entry.reason) && Entry.reason.Length <= 1024 && (Entry.recoveryFileId == null || Utilities.IsWellFormedId(Entry.recoveryFileId, 24)) && (Entry.recoveryRelative == null || Entry.recoveryFileId != null), EncodedStringTable.gB());
                VaultStore RecoveryStore = new VaultStore(State, AllowRootReparse, AllowChildReparse);
                try {
                    ResolveContentPath(RecoveryStore, Entry.originalRelative);
                    OrphanRecovery Recovery = new OrphanRecovery(RecoveryStore, Entry);
                    // A still-present orphan disposes the store through Recovery.Dispose and
                    // returns null.
                    if (!Recovery.IsGone()) {
                        Recovery.Dispose();
                        return null;
                    }
                    Recovery.VerifyOrphan();
                    return Recovery;
                } catch {
                    RecoveryStore.Dispose();
                    throw;
                }
            }

            public void Dispose() {
                if (Disposed) {
                    return;
                }
                Disposed = true;
                Store.Dispose();
            }
        }

        /// <summary>
        /// Walks a folder tree depth-first through handles opened under their parents, recording
        /// each entry's id, kind, reparse state and length. Only reparse entries reach the Visit
        /// callback. Each folder's sorted child list is taken before its children and compared
        /// again after them and at the end; Verify repeats those checks later. Every handle stays
        /// open until Dispose.
        /// </summary>
        internal sealed class TreeWalker : IDisposable {
            private readonly VaultStore Store;
            private readonly Func<string, bool> AllowReparse;
            private readonly DirEntry Start;
            /// <summary>
            /// Walked and CheckPlain are set by a finished walk and read by Verify.
            /// </summary>
            private List<DirEntry> Walked;
            private bool CheckPlain;
            private bool Disposed;
            private readonly bool PlaceholderMode;
            private readonly string Mode;
            private readonly List<SafeFileHandle> Handles = new List<SafeFileHandle>();

            /// <summary>
            /// FullPath must lie strictly below the root and survive a round trip through
            /// CombineUnderRoot. Its parent is opened through OpenRecoveryPath, so the start may be
            /// in the recovery tree or under node folders, and the start folder must have FolderId.
            /// </summary>
            internal TreeWalker(SyncState State, string FullPath, Func<string, bool> AllowRootReparse, Func<string, bool> AllowChildReparse, string FolderId, bool AllowDelete, bool PlaceholderMode = false) {
                Ensure(State != null && Utilities.IsWellFormedId(FolderId, 24), EncodedStringTable.Ha());
                AllowReparse = AllowChildReparse;
                Mode = State.mode;
                this.PlaceholderMode = PlaceholderMode;
                Store = new VaultStore(State, AllowRootReparse, AllowChildReparse);
                try {
                    string Full = Path.GetFullPath(FullPath);
                    Ensure(Full.StartsWith(Store.rootPath + EncodedStringTable.av(), StringComparison.OrdinalIgnoreCase), EncodedStringTable.HB());
                    string Relative = Full.Substring(Store.rootPath.Length + 1);
                    Ensure(CombineUnderRoot(Store.rootPath, Relative).Equals(Full, StringComparison.OrdinalIgnoreCase), EncodedStringTable.HB());
                    string Parent = Path.GetDirectoryName(Full);
                    string ParentRelative = Parent.Equals(Store.rootPath, StringComparison.OrdinalIgnoreCase) ? EncodedStringTable.T() : Parent.Substring(Store.rootPath.Length + 1);
                    SafeFileHandle Handle = OpenRelative(Store.OpenRecoveryPath(ParentRelative), Path.GetFileName(Full), 1048736u, (uint)(AllowDelete ? 7 : 1), 1u, true);
                    Handles.Add(Handle);
                    Start = Describe(Handle, Full, true, FolderId, State.mode);
                    Store.Validate();
                } catch {
                    Dispose();
                    throw;
                }
            }

            /// <summary>
            /// Reads an entry into a DirEntry after checking it; a null ExpectFolder accepts either
            /// kind and a null ExpectedId any id.
            /// </summary>
            private DirEntry Describe(SafeFileHandle Handle, string FullPath, bool? ExpectFolder, string ExpectedId, string StateMode) {
                AttributeTagInfo Tag;
                ByHandleFileInfo Info = QueryFileInfo(Handle, out Tag, EncodedStringTable.Hb());
                string Id = FormatFileId(Info);
                bool IsFolder = (Info.FileAttributes & 16u) != 0u;
                bool IsReparse = (Info.FileAttributes & 1024u) != 0u;
                Ensure((!ExpectFolder.HasValue || IsFolder == ExpectFolder.Value) && (ExpectedId == null || Id == ExpectedId), EncodedStringTable.HC());
                if (IsFolder) {
                    // A folder must avoid the bits in 4460608, or only bit 64 for a reparse folder
                    // in placeholder mode; a reparse folder also needs Bf() mode, the expected tag
                    // and approval.
                    Ensure(((int)Info.FileAttributes & (PlaceholderMode & IsReparse ? 64 : 4460608)) == 0 && (IsReparse ? StateMode == EncodedStringTable.Bf() && (Tag.ReparseTag & 4294905855u) == 2415919130u && AllowReparse(FullPath) : Tag.ReparseTag == 0u), EncodedStringTable.Hc());
                } else {
                    bool Acceptable;
                    if (!IsReparse) {
                        Acceptable = IsValidRegularFile(Info.FileAttributes, Tag.ReparseTag, Info.NumberOfLinks, Id, Id);
                    } else {
                        // A reparse file is accepted only in Bf() mode, as a placeholder in
                        // placeholder mode or a valid reparse file otherwise, and only with
                        // AllowReparse's approval.
                        Acceptable = StateMode == EncodedStringTable.Bf() && (PlaceholderMode ? IsPlaceholderFile(Info, Tag, Id) : IsValidReparseFile(Info.FileAttributes, Tag.ReparseTag, Info.NumberOfLinks, Id, Id)) && AllowReparse(FullPath);
                    }
                    Ensure(Acceptable, EncodedStringTable.HD());
                }
                VerifyFinalPath(Handle, FullPath);
                return new DirEntry { FullPath = FullPath, FileId = Id, Handle = Handle, IsFolder = IsFolder, IsReparse = IsReparse, Length = (long)Info.FileSizeHigh << 32 | Info.FileSizeLow };
            }

            /// <summary>
            /// Rechecks a recorded entry: store, id, kind and final path.
            /// </summary>
            private void VerifyEntry(DirEntry Entry) {
                Store.Validate();
                AttributeTagInfo Tag;
                ByHandleFileInfo Info = QueryFileInfo(Entry.Handle, out Tag, EncodedStringTable.Hb());
                bool IsReparse = (Info.FileAttributes & 1024u) != 0u;
                Ensure(FormatFileId(Info) == Entry.FileId && ((Info.FileAttributes & 16u) != 0u) == Entry.IsFolder, EncodedStringTable.Hd());
                VerifyFinalPath(Entry.Handle, Entry.FullPath);
                // An entry recorded as plain may not have turned into a reparse point.
                Ensure(!IsReparse || Entry.IsReparse, EncodedStringTable.HE());
                // Entries still unvisited in placeholder mode get the relaxed checks.
                bool Relaxed = PlaceholderMode && Entry.IsReparse && !Entry.Hydrated;
                if (Entry.IsFolder) {
                    Ensure(((int)Info.FileAttributes & (Relaxed ? 64 : 4460608)) == 0 && (IsReparse ? (Tag.ReparseTag & 4294905855u) == 2415919130u && AllowReparse(Entry.FullPath) : Tag.ReparseTag == 0u), EncodedStringTable.He());
                } else {
                    Ensure(IsReparse ? (Relaxed ? IsPlaceholderFile(Info, Tag, Entry.FileId) : IsValidReparseFile(Info.FileAttributes, Tag.ReparseTag, Info.NumberOfLinks, Entry.FileId, Entry.FileId)) && AllowReparse(Entry.FullPath) : IsValidRegularFile(Info.FileAttributes, Tag.ReparseTag, Info.NumberOfLinks, Entry.FileId, Entry.FileId), EncodedStringTable.HF());
                }
                if (Entry.IsReparse) {
                    // A recorded reparse entry must stay one unless it was visited outside
                    // placeholder mode, and a reparse file must keep its recorded length.
                    Ensure(IsReparse || Entry.Visited && !PlaceholderMode, EncodedStringTable.Hf());
                    if (!Entry.IsFolder) {
                        Ensure((long)((ulong)Info.FileSizeHigh << 32 | Info.FileSizeLow) == Entry.Length, EncodedStringTable.HG());
                    }
                }
            }

            /// <summary>
            /// A placeholder file needs bits 64 and 16 clear (80 is their sum), the reparse bit,
            /// the expected tag, one link and the given id; the wider mask of IsValidReparseFile is
            /// not applied.
            /// </summary>
            private static bool IsPlaceholderFile(ByHandleFileInfo Info, AttributeTagInfo Tag, string Id) {
                return (Info.FileAttributes & 80u) == 0u && (Info.FileAttributes & 1024u) != 0u && (Tag.ReparseTag & 4294905855u) == 2415919130u && Info.NumberOfLinks == 1u && Utilities.IsWellFormedId(Id, 24) && FormatFileId(Info) == Id;
            }

            /// <summary>
            /// Lists a folder's children by name through a fresh handle, first checking that handle
            /// is the same folder, and returns the names sorted ordinally. Bi() and BJ() are
            /// skipped; a name with a separator, colon, NUL or trailing space or dot, or two names
            /// equal ignoring case, fail the listing.
            /// </summary>
            private string[] ListChildren(DirEntry Entry) {
                VerifyEntry(Entry);
                List<string> Names = new List<string>();
                using (SafeFileHandle Listing = ReopenDirectory(Entry.Handle)) {
                    AttributeTagInfo Tag;
                    ByHandleFileInfo Info = QueryFileInfo(Listing, out Tag, EncodedStringTable.Hg());
                    Ensure(FormatFileId(Info) == Entry.FileId && (Info.FileAttributes & 16u) != 0u, EncodedStringTable.HH());
                    VerifyFinalPath(Listing, Entry.FullPath);
                    IntPtr Buffer = Marshal.AllocHGlobal(65536);
                    try {
                        bool Restart = true;
                        while (true) {
                            IoStatusBlock Status;
                            // RestartScan is true only on the first call, so later calls continue
                            // the listing.
                            int NtStatus = NtQueryDirectoryFile(Listing, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out Status, Buffer, 65536u, 12, false, IntPtr.Zero, Restart);
                            Restart = false;
                            // Status -2147483642 ends the loop; any other nonzero status throws
                            // with the DOS code.
                            if (NtStatus == -2147483642) {
                                break;
                            }
                            if (NtStatus != 0) {
                                throw new ServiceException(EncodedStringTable.Hh() + RtlNtStatusToDosError(NtStatus).ToString(), 0, 0);
                            }
                            // Information holds the bytes the call filled; it must cover at least
                            // one 12-byte header and fit the buffer.
                            ulong Filled = Status.Information.ToUInt64();
                            Ensure(Filled >= 12ul && Filled <= 65536ul, EncodedStringTable.HI());
                            int Offset = 0;
                            while (true) {
                                // Each record holds the next-record offset at 0, the name length
                                // in bytes at 8 and the name from 12.
                                Ensure((ulong)(Offset + 12L) <= Filled, EncodedStringTable.HI());
                                uint Next = (uint)Marshal.ReadInt32(Buffer, Offset);
                                uint NameLength = (uint)Marshal.ReadInt32(Buffer, Offset + 8);
                                // The name must be non-empty, even in bytes, at most 510 bytes
                                // (255 characters), and inside the filled bytes.
                                Ensure(NameLength > 0u && NameLength <= 510u && NameLength % 2u == 0u && (ulong)(Offset + 12L + NameLength) <= Filled, EncodedStringTable.HI());
                                string Name = Marshal.PtrToStringUni(IntPtr.Add(Buffer, Offset + 12), (int)(NameLength / 2u));
                                if (Name != EncodedStringTable.Bi() && Name != EncodedStringTable.BJ()) {
                                    Ensure(Name.IndexOfAny(new[] { '\\', '/', ':', '\0' }) < 0 && Name == Name.TrimEnd(' ', '.'), EncodedStringTable.bo());
                                    Names.Add(Name);
                                }
                                if (Next == 0u) {
                                    break;
                                }
                                // Next must pass the whole current record, be a multiple of 4 and
                                // stay inside the filled bytes. Example: a record at 0 with a
                                // 10-byte name needs Next of at least 22, so 24.
                                Ensure(Next >= 12u + NameLength && Next % 4u == 0u && (ulong)(Offset + (long)Next) < Filled, EncodedStringTable.HI());
                                Offset = checked(Offset + (int)Next);
                            }
                        }
                    } finally {
                        Marshal.FreeHGlobal(Buffer);
                    }
                }
                VerifyEntry(Entry);
                // Two names equal ignoring case fail the listing.
                Ensure(Names.Distinct(StringComparer.OrdinalIgnoreCase).Count() == Names.Count, EncodedStringTable.Hi());
                // Ordinal order makes the later SequenceEqual comparisons exact.
                return Names.OrderBy(Child => Child, StringComparer.Ordinal).ToArray();
            }

            /// <summary>
            /// Ordinary walkers only; RequirePlain, true by default, makes every entry end up
            /// plain.
            /// </summary>
            internal bool Walk(Func<string, string, bool, bool> Visit, bool RequirePlain = true) {
                Ensure(!PlaceholderMode, EncodedStringTable.HJ());
                return WalkCore(Visit, RequirePlain);
            }

            internal bool WalkPlaceholders(Func<string, string, bool, bool> Visit) {
                Ensure(PlaceholderMode, EncodedStringTable.Hj());
                return WalkCore(Visit, false);
            }

            /// <summary>
            /// Depth-first walk over a stack of frames. A file is visited when popped. A folder is
            /// listed, a revisit frame is pushed beneath its children, and each child is opened and
            /// described. When the revisit frame pops, the listing must be unchanged, and outside
            /// placeholder mode the folder is visited after its children. Returns true or throws.
            /// </summary>
            private bool WalkCore(Func<string, string, bool, bool> Visit, bool RequirePlain) {
                Ensure(!Disposed && Visit != null, EncodedStringTable.HK());
                Store.Validate();
                List<DirEntry> Seen = new List<DirEntry>();
                Stack<WalkFrame> Pending = new Stack<WalkFrame>();
                Pending.Push(new WalkFrame { Entry = Start });
                while (Pending.Count > 0) {
                    WalkFrame Frame = Pending.Pop();
                    DirEntry Entry = Frame.Entry;
                    VerifyEntry(Entry);
                    if (Frame.Revisit) {
                        Ensure(Entry.Children.SequenceEqual(ListChildren(Entry), StringComparer.Ordinal), EncodedStringTable.Hk());
                        if (!PlaceholderMode) {
                            VisitEntry(Entry, Visit, RequirePlain);
                        }
                    } else {
                        Seen.Add(Entry);
                        if (!Entry.IsFolder) {
                            VisitEntry(Entry, Visit, RequirePlain);
                        } else {
                            // In placeholder mode a reparse folder is visited before its children
                            // are listed.
                            if (PlaceholderMode && Entry.IsReparse) {
                                VisitEntry(Entry, Visit, false);
                            }
                            Entry.Children = ListChildren(Entry);
                            Pending.Push(new WalkFrame { Entry = Entry, Revisit = true });
                            // Children are pushed in reverse, so they pop in ordinal order: for a
                            // and b, b is pushed first and a is handled first.
                            for (int Index = Entry.Children.Length - 1; Index >= 0; Index--) {
                                string Name = Entry.Children[Index];
                                string ChildPath = Path.Combine(Entry.FullPath, Name);
                                // Each child is first opened for query to learn its kind; a folder
                                // is then opened again as a directory and must keep the same id.
                                SafeFileHandle ChildHandle = OpenChildForQuery(Entry.Handle, Name);
                                Handles.Add(ChildHandle);
                                DirEntry Child = Describe(ChildHandle, ChildPath, null, null, Mode);
                                if (Child.IsFolder) {
                                    SafeFileHandle FolderHandle = OpenRelative(Entry.Handle, Name, 1048736u, 1u, 1u, true);
                                    Handles.Add(FolderHandle);
                                    Child = Describe(FolderHandle, ChildPath, true, Child.FileId, Mode);
                                }
                                Pending.Push(new WalkFrame { Entry = Child });
                            }
                        }
                    }
                }
                // After the walk every seen entry is checked again, folders must list the same
                // children, and with RequirePlain no entry may be a reparse point.
                foreach (DirEntry Checked in Seen) {
                    VerifyEntry(Checked);
                    if (Checked.IsFolder) {
                        Ensure(Checked.Children.SequenceEqual(ListChildren(Checked), StringComparer.Ordinal), EncodedStringTable.Hk());
                    }
                    if (RequirePlain) {
                        Ensure(!IsReparseNow(Checked), EncodedStringTable.HL());
                    }
                }
                Walked = Seen;
                CheckPlain = RequirePlain;
                Store.Validate();
                return true;
            }

            private bool IsReparseNow(DirEntry Entry) {
                AttributeTagInfo Tag;
                return (QueryFileInfo(Entry.Handle, out Tag, EncodedStringTable.Hb()).FileAttributes & 1024u) != 0u;
            }

            /// <summary>
            /// Only reparse entries reach Visit, which must return true.
            /// </summary>
            private void VisitEntry(DirEntry Entry, Func<string, string, bool, bool> Visit, bool RequirePlain) {
                VerifyEntry(Entry);
                if (Entry.IsReparse) {
                    Ensure(Visit(Entry.FullPath, Entry.FileId, Entry.IsFolder), EncodedStringTable.Hl());
                    Entry.Visited = true;
                    if (PlaceholderMode) {
                        Entry.Hydrated = true;
                    }
                    VerifyEntry(Entry);
                    // Outside placeholder mode an entry that is no longer a reparse point
                    // afterwards is recorded as plain, so later checks treat it that way; in
                    // placeholder mode it is marked hydrated instead.
                    if (!PlaceholderMode && !IsReparseNow(Entry)) {
                        Entry.IsReparse = false;
                        Entry.Visited = false;
                    }
                }
                if (RequirePlain) {
                    Ensure(!IsReparseNow(Entry), EncodedStringTable.HL());
                }
            }

            /// <summary>
            /// Repeats the final checks of the last walk; it fails if no walk has finished.
            /// </summary>
            internal void Verify() {
                Ensure(!Disposed && Walked != null, EncodedStringTable.HM());
                foreach (DirEntry Entry in Walked) {
                    VerifyEntry(Entry);
                    if (Entry.IsFolder) {
                        Ensure(Entry.Children.SequenceEqual(ListChildren(Entry), StringComparer.Ordinal), EncodedStringTable.Hk());
                    }
                    if (CheckPlain) {
                        Ensure(!IsReparseNow(Entry), EncodedStringTable.HL());
                    }
                }
                Store.Validate();
            }

            public void Dispose() {
                if (Disposed) {
                    return;
                }
                Disposed = true;
                for (int Index = Handles.Count - 1; Index >= 0; Index--) {
                    Handles[Index].Dispose();
                }
                Handles.Clear();
                Store.Dispose();
            }

            /// <summary>
            /// Children is set only for folders, once listed; Visited and Hydrated are set by
            /// VisitEntry.
            /// </summary>
            private sealed class DirEntry {
                internal string FullPath;
                internal string FileId;
                internal SafeFileHandle Handle;
                internal bool IsFolder;
                internal bool IsReparse;
                internal bool Visited;
                internal bool Hydrated;
                internal long Length;
                internal string[] Children;
            }

            private sealed class WalkFrame {
                internal DirEntry Entry;
                internal bool Revisit;
            }
        }

        /// <summary>
        /// Marshalled sequentially, so field order must match the native by-handle information
        /// structure.
        /// </summary>
        private struct ByHandleFileInfo {
            internal uint FileAttributes;
            internal System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
            internal System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
            internal System.Runtime.InteropServices.ComTypes.FILETIME LastWriteTime;
            internal uint VolumeSerialNumber;
            internal uint FileSizeHigh;
            internal uint FileSizeLow;
            internal uint NumberOfLinks;
            internal uint FileIndexHigh;
            internal uint FileIndexLow;
        }

        private struct IoStatusBlock {
            internal IntPtr Status;
            /// <summary>
            /// Information carries the number of bytes a directory query filled.
            /// </summary>
            internal UIntPtr Information;
        }

        /// <summary>
        /// Length must be set to the structure size; the security fields stay zero.
        /// </summary>
        private struct ObjectAttributes {
            internal uint Length;
            internal IntPtr RootDirectory;
            internal IntPtr ObjectName;
            internal uint Attributes;
            internal IntPtr SecurityDescriptor;
            internal IntPtr SecurityQualityOfService;
        }

        /// <summary>
        /// Eight bytes, the size passed with information class 9.
        /// </summary>
        private struct AttributeTagInfo {
            internal uint FileAttributes;
            internal uint ReparseTag;
        }

        /// <summary>
        /// Offsets are read at run time with Marshal.OffsetOf, so the buffer layout follows the
        /// pointer size of the running process.
        /// </summary>
        private struct FileRenameInfo {
            internal uint ReplaceIfExists;
            internal IntPtr RootDirectory;
            internal uint FileNameLength;
            internal ushort FirstChar;
        }

        /// <summary>
        /// Length and MaximumLength count bytes, not characters.
        /// </summary>
        private struct UnicodeString {
            internal ushort Length;
            internal ushort MaximumLength;
            internal IntPtr Buffer;
        }
    }
}

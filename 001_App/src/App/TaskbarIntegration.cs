/*
 * Gives the process a fixed taskbar identity, publishes a jump list of three command-line tasks,
 * adds opened files to the taskbar's recent list, and self-tests the jump list. ApplyJumpList sets
 * the identity before the list from CreateJumpList is applied, and it logs any failure rather than
 * throwing it. AddToRecentDocs asks IsRegistrationNeeded before each entry and tags the shell item
 * with the same identity string. RunJumpListSelfTest uses a throwaway identity instead, applies
 * the list, deletes it through the COM destination list and writes a JSON report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Shell;
using Microsoft.Win32;
using App.Records;
using App.Text;
using GardaTra.Windows;

namespace App
{
    /// <summary>Taskbar identity, jump list tasks and recent documents.</summary>
    static class TaskbarIntegration
    {
        internal const string AppUserModelId = "gardaTra.Windows";

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern int SetCurrentProcessExplicitAppUserModelID(string appId);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern int SHCreateItemFromParsingName(string path, IntPtr bindContext, ref Guid iid, out IntPtr item);
        [DllImport("shell32.dll")] static extern void SHAddToRecentDocs(uint flags, ref AppIdInfo info);

        /// <summary>Sets the process identity and publishes the jump list tasks.</summary>
        internal static void ApplyJumpList()
        {
            try
            {
                // If setting the identity fails, the exception skips the jump list and is only
                // logged, so startup continues.
                Marshal.ThrowExceptionForHR(SetCurrentProcessExplicitAppUserModelID(ResourceStrings.CachedText473()));
                ApplyNewJumpList();
            }
            catch (Exception exception)
            {
                Logger.AppendLog(ResourceStrings.CachedText474(), exception);
            }
        }

        // The WPF types are only touched in methods of their own, so where WPF is missing (Mono) the
        // failure to load them is raised inside the callers' try blocks.
        static void ApplyNewJumpList() { CreateJumpList().Apply(); }

        /// <summary>
        /// Builds the list without applying it, with the recent category shown so that
        /// AddToRecentDocs can fill it. Each task row holds the argument first and the localized
        /// title second, and every task starts the running executable from its own folder.
        /// ApplyTestJumpList expects exactly these three items.
        /// </summary>
        static JumpList CreateJumpList()
        {
            var list = new JumpList { ShowRecentCategory = true, ShowFrequentCategory = false };
            // Program.Main accepts --update and --privacy only as the sole argument, but finds
            // --print-and-exit anywhere in the list.
            var tasks = new[]
            {
                new[] { "--privacy", Program.GetText(ResourceStrings.CachedString229(), ResourceStrings.CachedString230()) },
                new[] { "--print-and-exit", Program.GetText(ResourceStrings.CachedString65(), ResourceStrings.CachedString66()) },
                new[] { "--update", Program.GetText(ResourceStrings.CachedText475(), ResourceStrings.CachedText476()) },
            };
            foreach (var task in tasks)
            {
                list.JumpItems.Add(new JumpTask
                {
                    Title = task[1],
                    Arguments = task[0],
                    ApplicationPath = Application.ExecutablePath,
                    IconResourcePath = Application.ExecutablePath,
                    IconResourceIndex = 0,
                    WorkingDirectory = Path.GetDirectoryName(Application.ExecutablePath)
                });
            }
            return list;
        }

        /// <summary>
        /// Returns false as soon as a value under a current-user key equals its expected string, or
        /// when a second key's value matches, first in the current-user hive and then in the
        /// local-machine hive. It returns true only if none match. A missing key or value reads as
        /// an empty string through key? and Convert.ToString, and any exception also gives false.
        /// </summary>
        internal static bool IsRegistrationNeeded()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(ResourceStrings.CachedText477()))
                {
                    if (Convert.ToString(key?.GetValue(ResourceStrings.CachedText478())) == ResourceStrings.CachedText479()) return false;
                }
                foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
                {
                    using (var key = hive.OpenSubKey(ResourceStrings.CachedText480()))
                    {
                        if (Convert.ToString(key?.GetValue(ResourceStrings.CachedText481())) == ResourceStrings.CachedString256()) return false;
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        internal static void AddToRecentDocs(string path)
        {
            // Recent entries are added only once the file registration is in place
            // (IsRegistrationNeeded returns false), as the jump list shows them only then.
            if (IsRegistrationNeeded() || string.IsNullOrEmpty(path)) return;
            IntPtr item = IntPtr.Zero;
            try
            {
                var iid = new Guid(ResourceStrings.CachedText482());
                // The caller owns the created item and must release it, which the finally block
                // does only when creation set a pointer. A failing HRESULT becomes an exception
                // that is logged, and no entry is added.
                Marshal.ThrowExceptionForHR(SHCreateItemFromParsingName(path, IntPtr.Zero, ref iid, out item));
                // Using the identity that ApplyJumpList sets places the entry in this
                // application's jump list.
                var info = new AppIdInfo { ShellItem = item, AppId = ResourceStrings.CachedText473() };
                SHAddToRecentDocs(4, ref info); // SHARD_APPIDINFO
            }
            catch (Exception exception)
            {
                Logger.AppendLog(ResourceStrings.CachedText483(), exception);
            }
            finally
            {
                if (item != IntPtr.Zero) Marshal.Release(item);
            }
        }

        static void ApplyTestJumpList()
        {
            JumpList list = CreateJumpList();
            int rejected = 0;
            // Apply raises this event for items the shell refuses, so the count stays 0 when every
            // item is accepted.
            list.JumpItemsRejected += (sender, e) => rejected += e.RejectedItems.Count;
            list.Apply();
            if (rejected != 0 || list.JumpItems.Count != 3) throw new InvalidOperationException(ResourceStrings.CachedText486());
        }

        /// <summary>Applies the jump list under a temporary identity, removes it again and writes a JSON report.</summary>
        internal static int RunJumpListSelfTest(string outputPath)
        {
            // A new GUID suffix gives each run its own identity, so the test list stays apart from
            // the list under the normal identity.
            string appId = ResourceStrings.CachedText484() + Guid.NewGuid().ToString(ResourceStrings.CachedString56());
            bool deleted = false;
            var steps = new List<string>();
            object destinations = null;
            try
            {
                Marshal.ThrowExceptionForHR(SetCurrentProcessExplicitAppUserModelID(appId));
                steps.Add(ResourceStrings.CachedText485());
                ApplyTestJumpList();
                steps.Add(ResourceStrings.CachedText487());
                steps.Add(ResourceStrings.CachedText488());
                // The COM destination-list object is created from a class ID; its DeleteList
                // removes the list stored under the temporary identity.
                destinations = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid(ResourceStrings.CachedText489())));
                ((IDestinationList)destinations).DeleteList(appId);
                deleted = true;
                steps.Add(ResourceStrings.CachedText490());
                string report = new JavaScriptSerializer().Serialize(new CleanupReport<bool, List<string>, bool, bool, bool>(true, steps, false, false, deleted));
                File.WriteAllText(outputPath, report, new UTF8Encoding(false));
                return 0;
            }
            catch (Exception exception)
            {
                // The failure report holds false, the steps reached so far, the exception type and
                // message joined by a separator, and whether deletion happened. It is written
                // without a byte order mark, like the success report, and the method returns exit
                // code 1.
                string report = new JavaScriptSerializer().Serialize(new CleanupOutcome<bool, List<string>, string, bool, bool>(false, steps, exception.GetType().Name + ResourceStrings.CachedText491() + exception.Message, false, deleted));
                File.WriteAllText(outputPath, report, new UTF8Encoding(false));
                return 1;
            }
            finally
            {
                // When the COM object exists but DeleteList has not succeeded, one more deletion
                // is tried with errors ignored, so a failed run does not leave its list behind.
                // The object is then released.
                if (destinations != null)
                {
                    if (!deleted)
                    {
                        try { ((IDestinationList)destinations).DeleteList(appId); }
                        catch { }
                    }
                    Marshal.FinalReleaseComObject(destinations);
                }
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct AppIdInfo
        {
            public IntPtr ShellItem;
            [MarshalAs(UnmanagedType.LPWStr)] public string AppId;
        }

        /// <summary>
        /// COM interop calls these methods by vtable slot, so their declared order must stay as it
        /// is even though only DeleteList is called.
        /// </summary>
        [ComImport]
        [Guid("6332DEBF-87B5-4670-90C0-5E57B408A49E")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IDestinationList
        {
            void SetAppId([MarshalAs(UnmanagedType.LPWStr)] string appId);
            void BeginList(out uint minSlots, ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out object removed);
            void AppendCategory([MarshalAs(UnmanagedType.LPWStr)] string category, [MarshalAs(UnmanagedType.Interface)] object items);
            void AppendKnownCategory(int category);
            void AddUserTasks([MarshalAs(UnmanagedType.Interface)] object tasks);
            void CommitList();
            void GetRemovedDestinations(ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out object removed);
            void DeleteList([MarshalAs(UnmanagedType.LPWStr)] string appId);
            void AbortList();
        }
    }
}

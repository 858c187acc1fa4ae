/*
 * Decides whether this process is the first instance for a user scope by taking a named mutex
 * without waiting. The winner writes its process id into a 4-byte named memory map. A later
 * instance reads that id, grants the owner foreground rights, and wakes it through one of two
 * named auto-reset events. All names share a prefix built from the session id or user SID.
 */
using System;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Threading;
using App.Text;

namespace App.Records
{
    sealed class SingleInstance : IDisposable
    {
        readonly Mutex mutex;
        readonly MemoryMappedFile map;
        internal readonly EventWaitHandle OpenEvent, ImportEvent;

        internal bool IsPrimary { get; private set; }

        [DllImport("user32.dll")]
        static extern bool AllowSetForegroundWindow(uint targetProcessId);

        internal int OwnerProcessId
        {
            get
            {
                // Zero means the primary has not yet written its id.
                using (var accessor = map.CreateViewAccessor(0, 4, MemoryMappedFileAccess.Read))
                    return accessor.ReadInt32(0);
            }
        }

        internal SingleInstance(string sessionId = null)
        {
            string user = sessionId ?? AppEnvironment.UserSid;
            string scope = ResourceStrings.CachedString138() + user;

            OpenEvent = new EventWaitHandle(false, EventResetMode.AutoReset, scope + ResourceStrings.CachedString139());
            ImportEvent = new EventWaitHandle(false, EventResetMode.AutoReset, scope + ResourceStrings.CachedString140());
            map = MemoryMappedFile.CreateOrOpen(scope + ResourceStrings.CachedString141(), 4);
            mutex = new Mutex(false, scope + ResourceStrings.CachedString142());

            // An abandoned mutex is still acquired by WaitOne, so this instance becomes primary
            // after the previous owner died without releasing it.
            try { IsPrimary = mutex.WaitOne(0); }
            catch (AbandonedMutexException) { IsPrimary = true; }

            if (!IsPrimary)
                return;

            using (var accessor = map.CreateViewAccessor(0, 4, MemoryMappedFileAccess.Write))
                accessor.Write(0, Process.GetCurrentProcess().Id);
        }

        internal void ActivateOwner()
        {
            int pid = OwnerProcessId;
            // Polls up to 100 times at 10 ms, about one second, for the primary to publish its id.
            for (int i = 0; pid == 0 && i < 100; pid = OwnerProcessId, i++)
                Thread.Sleep(10);

            // Grants the owner the right to take focus; zero means it never appeared. Mono has no
            // user32, so focus is left to the owner there.
            if (pid > 0 && !AppEnvironment.IsMono)
                AllowSetForegroundWindow((uint)pid);
        }

        internal void SignalEvent(bool import)
        {
            (import ? ImportEvent : OpenEvent).Set();
        }

        public void Dispose()
        {
            if (IsPrimary)
            {
                // ReleaseMutex must run on the thread that acquired the mutex, so Dispose belongs
                // on the constructing thread.
                mutex.ReleaseMutex();
                IsPrimary = false;
            }
            mutex.Dispose();
            map.Dispose();
            OpenEvent.Dispose();
            ImportEvent.Dispose();
        }
    }
}

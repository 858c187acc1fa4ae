/*
 * Formats timestamped log lines and appends them to a file under a lock. The file is rolled over
 * to a single backup once it passes 128 KiB. Any failure while writing is swallowed.
 */
using System;
using System.IO;
using System.Text;
using App.Text;

namespace App.Records
{
    static class Logger
    {
        /// <summary>
        /// When null, AppendLog falls back to a folder under the user's local application data.
        /// </summary>
        internal static string LogFolder;
        /// <summary>
        /// Serialises the size check, rename and append among threads of this process.
        /// </summary>
        static readonly object Gate = new object();

        /// <summary>
        /// Joins a UTC timestamp and the message, plus the exception's type name and HResult when
        /// one is given, then ends with a newline.
        /// </summary>
        internal static string FormatEntry(string message, Exception ex = null) =>
            DateTime.UtcNow.ToString(ResourceStrings.CachedString132()) + ResourceStrings.CachedString133() + message +
            (ex == null ? ResourceStrings.CachedString34() : ResourceStrings.CachedString133() + ex.GetType().Name + ResourceStrings.CachedString133() + ex.HResult.ToString(ResourceStrings.CachedString134())) +
            Environment.NewLine;

        internal static void AppendLog(string message, Exception ex = null)
        {
            try
            {
                lock (Gate)
                {
                    string dir = LogFolder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        ResourceStrings.CachedString51(), ResourceStrings.CachedString130(), ResourceStrings.CachedString135());

                    Directory.CreateDirectory(dir);
                    string file = Path.Combine(dir, ResourceStrings.CachedString136());
                    string old = Path.Combine(dir, ResourceStrings.CachedString137());

                    // A file over 131072 bytes replaces the previous backup, so only one older
                    // file is kept and the next append starts a fresh file.
                    if (File.Exists(file) && new FileInfo(file).Length > 128 * 1024)
                    {
                        if (File.Exists(old))
                            File.Delete(old);

                        File.Move(file, old);
                    }

                    File.AppendAllText(file, FormatEntry(message, ex), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                }
            }
            catch
            {
                // Logging must never become the failure path for the application itself.
            }
        }
    }
}

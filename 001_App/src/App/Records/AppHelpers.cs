/*
 * Shared helpers for the startup and tray code. They map exceptions to error categories and turn
 * those categories into localized messages. They also check web URIs, fit a window rectangle
 * inside a working area, and compare a stored command line against the executable path.
 */
#nullable disable

using App.Text;
using Microsoft.Web.WebView2.Core;
using GardaTra.Windows;
using System;
using System.Drawing;
using System.IO;

namespace App.Records
{
    internal static class AppHelpers
    {
        /// <summary>
        /// The path is the local application data folder followed by three resource-string
        /// segments.
        /// </summary>
        internal static readonly string DefaultBrowserFolder =
            Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
                ResourceStrings.CachedString51(),
                ResourceStrings.CachedString130(),
                ResourceStrings.CachedString131());

        /// <summary>
        /// Only three outcomes are possible: a missing WebView2 runtime gives Step0, an access or
        /// I/O failure gives Step1, and anything else gives Step6. GetErrorMessage has no case for
        /// Step6, so those errors fall through to the default message.
        /// </summary>
        internal static ProcessStep ClassifyError(Exception error)
        {
            if (error is WebView2RuntimeNotFoundException)
                return ProcessStep.Step0;
            if (error is UnauthorizedAccessException
                || error is IOException)
                return ProcessStep.Step1;
            return ProcessStep.Step6;
        }

        /// <summary>
        /// Each known step maps to a text key and an English fallback, which Program.GetText
        /// resolves for the given language. Any step without a case, such as Step6 or Step8,
        /// returns the generic start-failure text.
        /// </summary>
        internal static string GetErrorMessage(
            ProcessStep detail, string language = null)
        {
            switch (detail)
            {
                case ProcessStep.Step0:
                    return Program.GetText(
                        "win.error.runtime",
                        "Microsoft Edge WebView2 Runtime is not installed. Please install it and open the app again.",
                        language);
                case ProcessStep.Step1:
                    return Program.GetText(
                        "win.error.disk",
                        "The application could not read or write its local files",
                        language);
                case ProcessStep.Step3:
                    return Program.GetText(
                        "win.error.config",
                        "The application settings could not be read",
                        language);
                case ProcessStep.Step4:
                    return Program.GetText(
                        "win.error.edgeProcess",
                        "The local editor stopped unexpectedly before it was ready.",
                        language);
                case ProcessStep.Step2:
                    return Program.GetText(
                        ResourceStrings.CachedString120(),
                        ResourceStrings.CachedString121(),
                        language);
                case ProcessStep.Step5:
                    return Program.GetText(
                        ResourceStrings.CachedString122(),
                        ResourceStrings.CachedString123(),
                        language);
                default:
                    return Program.GetText(
                        "win.error.unknown",
                        "The application could not start",
                        language);
            }
        }

        /// <summary>
        /// Returns true only for a non-null URI whose scheme equals one of two resource strings and
        /// whose user-info part is empty.
        /// </summary>
        internal static bool IsSafeWebUri(Uri uri)
            => uri is not null
                && (uri.Scheme == ResourceStrings.CachedString126()
                    || uri.Scheme == ResourceStrings.CachedString127())
                && string.IsNullOrEmpty(uri.UserInfo);

        /// <summary>
        /// The size is raised to at least 740×480, but never beyond the working area. The position
        /// is then clamped so the window stays inside. Example: working (0,0,1920,1040) and
        /// preferred (1800,100,600,400) give width 740 and height 480, then x = max(0, min(1800,
        /// 1180)) = 1180 and y = 100.
        /// </summary>
        internal static Rectangle FitRectangle(
            Rectangle preferred, Rectangle working)
        {
            var width = Math.Min(working.Width,
                Math.Max(Math.Min(740, working.Width),
                    preferred.Width));
            var height = Math.Min(working.Height,
                Math.Max(Math.Min(480, working.Height),
                    preferred.Height));
            return new Rectangle(
                Math.Max(working.Left, Math.Min(preferred.Left,
                    working.Right - width)),
                Math.Max(working.Top, Math.Min(preferred.Top,
                    working.Bottom - height)),
                width, height);
        }

        /// <summary>
        /// Case-insensitive match against the application path wrapped as CachedString128 + path +
        /// CachedString128, or as CachedString128 + path + CachedString129. The second form is what
        /// the tray's startup toggle writes. A null value matches neither.
        /// </summary>
        internal static bool MatchesExecutablePath(
            string value, string application)
            => string.Equals(
                value,
                ResourceStrings.CachedString128() + application
                + ResourceStrings.CachedString128(),
                StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    value,
                    ResourceStrings.CachedString128() + application
                    + ResourceStrings.CachedString129(),
                    StringComparison.OrdinalIgnoreCase);
    }
}

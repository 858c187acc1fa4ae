using System;
using System.IO;
using System.Windows.Forms;
using App.Text;

namespace App.Records
{
    /// <summary>
    /// The --native-head and --native-terminal-localized probes. Like the --native-product run beside
    /// them in Main, each runs an automated, invisible import window on the product page: the text is
    /// the --result value, the window writes its result to the --pending-output file, and the exit
    /// code is the one that result sets (0 passed, 1 failed).
    /// </summary>
    internal static class PrintRunner
    {
        internal static int Run(string pendingOutput, string result)
        {
            Application.Run(new EditorWindow(result, new Uri(ResourceStrings.CachedText452()), Path.GetFullPath(pendingOutput), null, null));
            return Environment.ExitCode;
        }
    }
}

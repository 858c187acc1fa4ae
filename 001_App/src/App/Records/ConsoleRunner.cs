using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using App.Text;

namespace App.Records
{
    /// <summary>
    /// The windowless mode of --native-stage-body: the loader self-test that opens the windowed
    /// runs, with the same report and exit code (0 passed, 1 failed) as WebViewForm.WriteResult.
    /// </summary>
    internal static class ConsoleRunner
    {
        internal static int Run(Uri startup, string outputPath)
        {
            var checks = new List<string>();
            string error = null;
            try
            {
                ConverterHost.RunSelfTest();
                checks.Add(ResourceStrings.GetString848());
            }
            catch (Exception exception)
            {
                error = exception.GetType().Name + ResourceStrings.CachedText491() + exception.Message;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(outputPath));
            File.WriteAllText(outputPath, new JavaScriptSerializer().Serialize(new ScenarioResult<bool, string, List<string>, string, bool, bool, bool>(error == null, ResourceStrings.CachedString344(), checks, error, true, false, false)), new UTF8Encoding(false));
            return error == null ? 0 : 1;
        }
    }
}

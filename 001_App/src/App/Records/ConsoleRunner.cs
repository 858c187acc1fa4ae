using System;
using System.Collections.Generic;
using App.Text;

namespace App.Records
{
    /// <summary>
    /// The windowless mode of --native-stage-body: the loader self-test that opens the windowed
    /// runs, with the report and exit code of ConverterHost.WriteReport.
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
            return ConverterHost.WriteReport(outputPath, ResourceStrings.CachedString344(), error == null, checks, error);
        }
    }
}

/*
 * Tests for the tray and command-line start paths. TrayJobTests runs a headless TrayContext whose
 * overrides replace the clipboard source and the window factory, then pumps the message loop until
 * a window is requested or three seconds pass. The returned list shows what the tray asked for.
 * LaunchJobTests reaches Program's non-public Main through reflection to check exit codes, and
 * checks OpenUrl refusals and the report that ConverterHost.RunHost writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using App.Records;
using App.Text;
using GardaTra.Windows;
using Xunit;

namespace App.Tests
{
    public class TrayJobTests
    {
        // Runs a headless tray (overrides given) on the test thread and pumps its posted work until
        // the window factory has been asked for a window or the time is up.
        static List<string> Requests(string clipboard, bool autoImport, bool openEditor, Action<string> secondStart = null)
        {
            var requested = new List<string>();
            // A new GUID per call gives each run its own session name, so runs cannot reach each
            // other's single instance.
            string session = "app-tests-" + Guid.NewGuid();
            using (var primary = new SingleInstance(session))
            using (var tray = new TrayContext(primary, autoImport, openEditor, new TrayOverrides
            {
                textSource = () => clipboard,
                windowFactory = text => { requested.Add(text ?? "<none>"); throw new InvalidOperationException(); }
            }))
            {
                // A second start is another owner than the primary, so it runs on its own thread
                // (a mutex is re-entrant for the thread that holds it).
                Exception failure = null;
                if (secondStart != null)
                {
                    // Any exception from the second start, including a failed assertion, is caught
                    // and kept here. An exception on another thread would not fail the test.
                    var second = new Thread(() => { try { secondStart(session); } catch (Exception error) { failure = error; } });
                    second.Start();
                    // Join makes sure the second start has sent its signals before the loop below
                    // pumps for them.
                    second.Join();
                }
                // Rethrows on the test thread so a failure inside secondStart fails the test.
                if (failure != null) throw failure;
                // Stops at the first request. A case that requests nothing, such as a blank
                // clipboard, waits the full three seconds and returns an empty list.
                for (var deadline = DateTime.UtcNow.AddSeconds(3); requested.Count == 0 && DateTime.UtcNow < deadline; Thread.Sleep(10))
                    Application.DoEvents();
            }
            return requested;
        }

        [Fact]
        public void ImportPassesTheClipboardTextAndSkipsABlankClipboard()
        {
            // "  sample text\r\n" reaches the factory trimmed to "sample text", and a
            // whitespace-only clipboard requests nothing.
            Assert.Equal(new[] { "sample text" }, Requests("  sample text\r\n", true, false));
            Assert.Empty(Requests(" \r\n ", true, false));
        }

        [Fact]
        public void SecondStartWithPrintImportsAndPlainSecondStartOpensAnEditor()
        {
            Action<string> print = session => { using (var second = new SingleInstance(session)) { Assert.False(second.IsPrimary); second.ActivateOwner(); second.SignalEvent(true); } };
            Action<string> plain = session => { using (var second = new SingleInstance(session)) { second.ActivateOwner(); second.SignalEvent(false); } };
            Assert.Equal(new[] { "sample" }, Requests("sample", false, false, print));
            Assert.Equal(new[] { "<none>" }, Requests("sample", false, false, plain));
        }
    }

    public class LaunchJobTests
    {
        internal static int Main(params string[] arguments)
        {
            // Main is static and non-public, so reflection calls it and its return value is cast
            // to the exit code.
            return (int)typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { arguments });
        }

        [Fact]
        public void UpdateSwitchOpensOnlyAbsoluteSafeAddresses()
        {
            Assert.False(Program.OpenUrl(ResourceStrings.CachedText450()));
            Assert.False(Program.OpenUrl("relative/page"));
            Assert.False(Program.OpenUrl("file:///tmp/sample.txt"));
        }

        [Fact]
        public void ProbeModesRefuseAnythingButAPlainLoopbackHttpAddress()
        {
            string output = Path.Combine(Path.GetTempPath(), "app-tests-" + Guid.NewGuid(), "result.json");
            // Each address breaks one rule: https scheme, a non-loopback host, a query string and
            // user info. Each returns 2.
            foreach (var address in new[] { "https://127.0.0.1:1/", "http://example.com/", "http://127.0.0.1:1/?a=1", "http://user@127.0.0.1:1/" })
                Assert.Equal(2, Main("--native-product", "--gardaTra-launch-url", address, "--pending-output", output));
            Assert.Equal(2, Main("--native-body", "--gardaTra-launch-url", "http://127.0.0.1:1/", "--pending-output", output, "--expected-failure", "unknown"));
            // None of the refused runs creates the output file.
            Assert.False(File.Exists(output));
        }

        [Fact]
        public void WindowlessStageRunWritesAReportMatchingItsExitCode()
        {
            string output = Path.Combine(Path.GetTempPath(), "app-tests-" + Guid.NewGuid(), "result.json");
            try
            {
                // Loopback port 1 is the host address. The test compares the written report with
                // the returned code rather than expecting a fixed result.
                int code = ConverterHost.RunHost(new Uri("http://127.0.0.1:1/"), output, ResourceStrings.CachedString344());
                var report = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(output));
                // Item1 is true exactly when the exit code is 0, and Item2 echoes the stage string
                // passed in.
                Assert.Equal(code == 0, (bool)report["Item1"]);
                Assert.Equal(ResourceStrings.CachedString344(), report["Item2"]);
            }
            finally { Directory.Delete(Path.GetDirectoryName(output), true); }
        }
    }
}

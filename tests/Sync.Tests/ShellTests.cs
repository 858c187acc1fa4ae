/*
 * Runs the client executable as a child process to exercise its command-line modes, and checks the
 * shell's window, symbol rendering and path-safety helpers in process. ClientProcess gives each
 * test its own data folder and returns the child's exit code. In the cases shown, success exits
 * with 0, a refused argument or path with 2, and a cleanup record that fails with 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using CloudSync;
using EncodedStringTables;
using Sync;
using Xunit;

namespace Sync.Tests
{
    /// <summary>
    /// Starts the client as a user does, with its local data folder (LocalApplicationData, which
    /// Mono takes from XDG_DATA_HOME) moved into the test's own temporary folder.
    /// </summary>
    public sealed class ClientProcess : IDisposable
    {
        /// <summary>
        /// A unique folder under the system temp path, created by the constructor and deleted on
        /// Dispose.
        /// </summary>
        internal readonly string Folder = Path.Combine(Path.GetTempPath(), "shell-" + Guid.NewGuid().ToString("N"));
        internal ClientProcess() { Directory.CreateDirectory(Folder); }

        internal int Run(out string output, params string[] args)
        {
            // Each argument is wrapped in quotes and joined with spaces, so paths containing
            // spaces stay single arguments.
            var info = new ProcessStartInfo(typeof(Launcher).Assembly.Location, string.Join(" ", args.Select(arg => "\"" + arg + "\"")))
            { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
            info.EnvironmentVariables["XDG_DATA_HOME"] = Folder;
            using (var process = Process.Start(info))
            {
                // Stdout is read fully before waiting so the child cannot block on a full pipe;
                // the wait allows two minutes.
                output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(120000));
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Overload for tests that ignore the output.
        /// </summary>
        internal int Run(params string[] args) { string output; return Run(out output, args); }

        public void Dispose() { try { Directory.Delete(Folder, true); } catch (IOException) { } }
    }

    public class LauncherModeTests
    {
        [Fact]
        public void DeploymentProfileIsPrintedWithTheStoreLimitsAndVersion()
        {
            using (var client = new ClientProcess())
            {
                string output;
                // The profile is printed as a JSON object; only its values are checked, so the key
                // names do not matter here.
                Assert.Equal(0, client.Run(out output, EncodedStringTable.CC()));
                var profile = Utilities.DeserializeJson<Dictionary<string, object>>(output);
                Assert.Contains(typeof(Launcher).Assembly.GetName().Version.ToString(), profile.Values);
                Assert.Contains((int)Utilities.MaxPayloadBytes, profile.Values);
                Assert.Contains((int)Utilities.MaxSessionBytes, profile.Values);
            }
        }

        [Fact]
        public void CopyModeWritesTheContentInsideTheStoreFolder()
        {
            using (var client = new ClientProcess())
            {
                // The store folder is named with the table prefix plus "1", directly under the
                // data folder.
                var store = Path.Combine(client.Folder, EncodedStringTable.CF() + "1");
                Directory.CreateDirectory(Path.Combine(store, "sub"));
                var source = Path.Combine(store, "sub", "source.txt");
                File.WriteAllText(source, "čítané");
                var target = Path.Combine(store, "result.json");
                // Source and target both lie inside the store folder; the target is JSON whose
                // entry under the table key holds the source text, with its non-ASCII letters
                // intact.
                Assert.Equal(0, client.Run(EncodedStringTable.CE(), source, EncodedStringTable.Ce(), target));
                Assert.Equal("čítané", Utilities.DeserializeJson<Dictionary<string, object>>(File.ReadAllText(target))[EncodedStringTable.hQ()]);
            }
        }

        [Fact]
        public void CopyModeRefusesOutsideTargetsMissingStoreFolderAndOversizedSources()
        {
            using (var client = new ClientProcess())
            {
                var store = Path.Combine(client.Folder, EncodedStringTable.CF() + "1");
                Directory.CreateDirectory(store);
                var source = Path.Combine(store, "source.txt");
                File.WriteAllText(source, "text");
                var outside = Path.Combine(client.Folder, "result.json");
                // Each refusal exits 2: a target outside the store folder, a source and target in
                // a folder without the store prefix, and an oversized source.
                Assert.Equal(2, client.Run(EncodedStringTable.CE(), source, EncodedStringTable.Ce(), outside));
                var plain = Path.Combine(client.Folder, "plain");
                Directory.CreateDirectory(plain);
                File.WriteAllText(Path.Combine(plain, "source.txt"), "text");
                Assert.Equal(2, client.Run(EncodedStringTable.CE(), Path.Combine(plain, "source.txt"), EncodedStringTable.Ce(), Path.Combine(plain, "result.json")));
                // One byte over 96 MiB (a sparse file) is refused before anything is read.
                using (var large = File.Create(source)) large.SetLength(100663297L);
                Assert.Equal(2, client.Run(EncodedStringTable.CE(), source, EncodedStringTable.Ce(), Path.Combine(store, "result.json")));
                // No refused run left a result file behind.
                Assert.False(File.Exists(outside) || File.Exists(Path.Combine(store, "result.json")));
            }
        }

        [Fact]
        public void UnknownArgumentSetsExitWith2()
        {
            using (var client = new ClientProcess())
            {
                // An unknown word and a repeated mode switch both exit with 2.
                Assert.Equal(2, client.Run("unknown"));
                Assert.Equal(2, client.Run(EncodedStringTable.CH(), EncodedStringTable.CH()));
            }
        }

        [Fact]
        public void CleanupSucceedsWithoutRecordsAndFailsOnAnInvalidRecord()
        {
            using (var client = new ClientProcess())
            {
                // Cleanup with nothing to clean exits 0, and so does a run over an empty stale
                // folder.
                Assert.Equal(0, client.Run(EncodedStringTable.Cg()));
                var stale = Path.Combine(client.Folder, EncodedStringTable.ab(), EncodedStringTable.Ca(), EncodedStringTable.Bc(), "stale");
                Directory.CreateDirectory(stale);
                Assert.Equal(0, client.Run(EncodedStringTable.Cg()));
                // A record that does not rebuild exactly is refused before anything is touched.
                File.WriteAllText(Path.Combine(stale, EncodedStringTable.ay()), "{}");
                Assert.Equal(1, client.Run(EncodedStringTable.Cg()));
            }
        }

        [Fact]
        public void HarnessRefusesAServiceOffTheLoopback()
        {
            using (var client = new ClientProcess())
            {
                var work = Path.Combine(client.Folder, EncodedStringTable.CF() + "work");
                var results = Path.Combine(client.Folder, "results.json");
                // The service address is off the loopback, so the run exits 2 and creates neither
                // the work folder nor the results file.
                Assert.Equal(2, client.Run(EncodedStringTable.Cf(), EncodedStringTable.hq(), work, EncodedStringTable.Ce(), results, EncodedStringTable.hR(), "http://service.invalid/"));
                Assert.False(File.Exists(results) || Directory.Exists(work));
            }
        }
    }

    public class ShellTests
    {
        [Fact]
        public void QuietWindowStaysHiddenOnlyOnItsFirstShow()
        {
            using (var form = new SyncForm(true, true))
            {
                // The first Show leaves the quiet form hidden; the second Show makes it visible.
                form.Show();
                Assert.False(form.Visible);
                form.Show();
                Assert.True(form.Visible);
            }
        }

        [Fact]
        public void SymbolsScaleWithDpiWithA14PixelFloorAndMissingIconsAreReported()
        {
            // The width is 18 at 96 DPI and scales linearly, so 144 DPI gives 27; 72 DPI would
            // give 13.5, which the floor raises to 14.
            Assert.Equal(new[] { 14, 18, 27 }, new[] { 72, 96, 144 }.Select(dpi => IconRenderer.RenderSymbol(SyncSymbol.Synced, System.Drawing.Color.Black, dpi).Width));
            using (var button = new SymbolButton { Symbol = SyncSymbol.Offline })
                Assert.Equal(18, button.Image.Height);
            // Asking for a bitmap name that does not exist throws InvalidDataException.
            Assert.Throws<InvalidDataException>(() => IconRenderer.LoadBitmap("missing"));
        }

        [Fact]
        public void CombineUnderRootRefusesRootedColonAndEscapingPaths()
        {
            var root = Path.Combine(Path.GetTempPath(), "root");
            // A null, a rooted path and a name with a colon share one description; a path that
            // climbs out of the root gets another, and root2 begins with the root's own name, so a
            // shared text prefix is not enough to pass.
            foreach (var relative in new[] { null, Path.GetTempPath(), "a:b" })
                Assert.Equal(EncodedStringTable.BG(), Assert.Throws<ServiceException>(() => SafeFileOps.CombineUnderRoot(root, relative)).description);
            Assert.Equal(EncodedStringTable.Bg(), Assert.Throws<ServiceException>(() => SafeFileOps.CombineUnderRoot(root, Path.Combine("..", "root2", "a"))).description);
        }

        [Fact]
        public void SanitizedNamesKeepTheExtensionNeverSplitASurrogateAndCarryTheIdSuffix()
        {
            // A 32-character id; wherever a suffix is added, it is the id's first 8 characters.
            var id = "0123456789abcdef0123456789abcdef";
            Assert.Equal("report.txt", SafeFileOps.SanitizeFileName("report.txt", id));
            // The trailing dot and space are dropped, and the changed name gets the suffix.
            Assert.Equal(SafeFileOps.AppendNameSuffix("report", "01234567"), SafeFileOps.SanitizeFileName("report. ", id));
            // 196 x's plus .pdf is cut to 156 x's, the extension is kept, and the suffix is added.
            Assert.Equal(SafeFileOps.AppendNameSuffix(new string('x', 156) + ".pdf", "01234567"), SafeFileOps.SanitizeFileName(new string('x', 196) + ".pdf", id));
            // The cut at 156 would fall inside the emoji, so its high surrogate is dropped too.
            Assert.Equal(SafeFileOps.AppendNameSuffix(new string('x', 155) + ".pdf", "01234567"), SafeFileOps.SanitizeFileName(new string('x', 155) + "\U0001F600" + new string('y', 40) + ".pdf", id));
            // A name of 1025 characters is refused outright instead of being cut.
            Assert.Equal(EncodedStringTable.BH(), Assert.Throws<ServiceException>(() => SafeFileOps.SanitizeFileName(new string('x', 1025), id)).description);
        }

        [Fact]
        public void RemoteIndexRefusesDuplicateIdsAndMalformedItems()
        {
            var item = new RemoteItem { id = "short", name = "a", kind = EncodedStringTable.bi() };
            // Listing the same item twice throws ArgumentException; the item alone, with its
            // five-character id, is refused with a service description.
            Assert.Throws<ArgumentException>(() => SafeFileOps.IndexRemoteItems(new List<RemoteItem> { item, item }));
            Assert.Equal(EncodedStringTable.bJ(), Assert.Throws<ServiceException>(() => SafeFileOps.IndexRemoteItems(new List<RemoteItem> { item })).description);
        }
    }
}

/*
 * Exercises the setup program's parts against a temporary folder that each test gets for itself.
 * The tests cover argument parsing, a quiet run of the built setup as a child process, shortcut
 * writing and ownership checks, and the install journal's rewrite and reload. They also cover the
 * confinement of managed file names, the install lock against the program's single-instance guard,
 * ownership of a startup command, and the refusal of a restore record. xUnit creates a new
 * instance of the class for each test, so the constructor makes a fresh folder every time and
 * Dispose removes it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using App.Text;
using Core;
using GardaTra.Setup;
using Xunit;

namespace Setup.Tests
{
    public sealed class SetupTests : IDisposable
    {
        /// <summary>
        /// A unique name under the system temp path, so repeated or parallel runs never share
        /// files; the constructor creates the folder before any test body runs.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "setup-" + Guid.NewGuid().ToString("N"));
        public SetupTests() { Directory.CreateDirectory(folder); }
        /// <summary>
        /// Deletion is best effort: an IOException is swallowed so that cleanup cannot fail a test
        /// whose assertions passed.
        /// </summary>
        public void Dispose() { try { Directory.Delete(folder, true); } catch (IOException) { } }

        [Fact]
        public void CommandLineSelectsModeAndParent()
        {
            // Three arguments set three properties at once: the quiet switch, the uninstall
            // switch, and a parent id built by appending 4242 to its prefix, which is parsed back
            // as the integer 4242.
            var arguments = new Arguments(new[] { Messages.Quiet(), Messages.UninArg(), ResourceStrings.CachedText523() + "4242" });
            Assert.True(arguments.Quiet);
            Assert.True(arguments.Uninstall);
            Assert.Equal(4242, arguments.Parent);
            Assert.NotNull(arguments.Options);
            // With only the modify argument given, none of the uninstall, quiet or validate flags
            // may be set.
            var modify = new Arguments(new[] { Messages.ModSuffix() });
            Assert.False(modify.Uninstall || modify.Quiet || modify.Validate);
        }

        /// <summary>
        /// The package is read through a hidden resource name that this build does not ship, so a
        /// quiet run stops at opening it: no window, the generic message on stderr, exit code 8.
        /// </summary>
        [Fact]
        public void QuietRunEndsWithTheSetupsOwnError()
        {
            // Runs the built setup assembly itself with only the quiet switch; stderr is
            // redirected so its text can be compared, and no window is created.
            var info = new ProcessStartInfo(typeof(Engine).Assembly.Location, Messages.Quiet()) { UseShellExecute = false, RedirectStandardError = true, CreateNoWindow = true };
            // XDG_DATA_HOME points at the test folder, so any data the run writes under Mono lands
            // where Dispose deletes it.
            info.EnvironmentVariables["XDG_DATA_HOME"] = folder;
            using (var process = Process.Start(info))
            {
                // Stderr is read to the end before waiting, so the child cannot block on a full
                // pipe while the test waits for it to exit.
                string error = process.StandardError.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(8, process.ExitCode);
                // The expected text is localized with the language that an empty argument list
                // yields, which matches the child, since it got no language argument either.
                Assert.Equal(Localizer.Text(Messages.cY(), new Arguments(new string[0]).Language), error.Trim());
            }
        }

        [Fact]
        public void LinkIsWrittenAndRecognisedOnlyWithItsTargetAndArguments()
        {
            // The link lies in a subfolder that does not exist yet, and the target name has
            // non-ASCII letters and a space, so Link has to cope with both.
            string link = Path.Combine(folder, "sub", "a.lnk"), target = Path.Combine(folder, "Ünïcode app.exe");
            ShortcutManager.Link(link, target, Messages.SendArg());
            // Ownership needs both the target and the arguments to match: changing either one
            // alone makes Owns return false.
            Assert.True(ShortcutManager.Owns(link, target, Messages.SendArg()));
            Assert.False(ShortcutManager.Owns(link, target, Messages.Empty()));
            Assert.False(ShortcutManager.Owns(link, Path.Combine(folder, "other.exe"), Messages.SendArg()));
            // Overwriting the link with plain text shows that Owns reads the link's content rather
            // than only checking that the file exists.
            File.WriteAllText(link, "not a link");
            Assert.False(ShortcutManager.Owns(link, target, Messages.SendArg()));
        }

        [Fact]
        public void JournalSurvivesAtomicRewriteAndReload()
        {
            string path = Path.Combine(folder, Messages.JournalFile());
            // A journal with one file backup and one value backup, enough to check that nested
            // lists and a numeric value survive the round trip.
            var journal = new Journal { schema = 1, product = Messages.AppName(), owner = InstallConstants.UserSid, files = new List<FileBackup> { new FileBackup { name = Messages.ExeName(), existed = true, backup = "b0", hash = new string('a', 64) } }, links = new List<LinkBackup>(), values = new List<ValueBackup> { new ValueBackup { key = Messages.IRun(), name = InstallConstants.StartupValueName, existed = true, kind = Messages.Int(), value = 7 } } };
            FileOps.AtomicJson(path, journal);
            // The journal is written twice to the same path, the second time marked committed, so
            // the reload must see the rewrite and not the first copy.
            journal.committed = true;
            FileOps.AtomicJson(path, journal);
            var read = FileOps.Load<Journal>(path);
            Assert.True(read.committed);
            Assert.Equal(InstallConstants.UserSid, read.owner);
            Assert.Equal(Messages.ExeName(), read.files[0].name);
            // The value field holds an object, so it is converted before being compared with 7.
            Assert.Equal(7, Convert.ToInt32(read.values[0].value));
            // Only one file is left in the folder, so neither atomic write leaves a temporary file
            // beside the journal.
            Assert.Single(Directory.GetFiles(folder));
        }

        [Fact]
        public void ManagedNamesCannotLeaveTheirRoot()
        {
            // A relative name with a subfolder resolves to the same path that Path.Combine gives
            // under the root.
            Assert.Equal(Path.Combine(folder, "a", "b.dll"), FileOps.ManagedFile(folder, Path.Combine("a", "b.dll")));
            // The refused names are a parent step, a rooted path, a colon, the empty name, and a
            // path that climbs out through an inner step; each one throws SetupException with the
            // payload error text.
            foreach (string name in new[] { Path.Combine("..", "x.exe"), Path.Combine(folder, "x.exe"), "a:b", "", Path.Combine("a", "..", "..", "x") })
                Assert.Equal(Messages.EPayload(), Assert.Throws<SetupException>(() => FileOps.ManagedFile(folder, name)).ErrorText);
        }

        /// <summary>
        /// While setup holds its lock the program's guard refuses to start, and a second setup is
        /// refused; once released the program may start again.
        /// </summary>
        [Fact]
        public void InstallLockBlocksProgramAndSecondSetup()
        {
            // A plan over an empty Payload is enough here, since only the lock is under test.
            var plan = new InstallPlan(new Payload());
            using (new InstallLock(plan))
            {
                // While the lock is held, the program's guard reports that it cannot start, and a
                // second lock on the same plan throws.
                using (var guard = new SingleInstanceGuard()) Assert.False(guard.CanStart);
                Assert.Equal(Messages.ERun(), Assert.Throws<SetupException>(() => new InstallLock(plan)).ErrorText);
            }
            // Once the using block has disposed the lock, a new guard may start again.
            using (var guard = new SingleInstanceGuard()) Assert.True(guard.CanStart);
        }

        [Fact]
        public void StartupCommandIsOursOnlyForOurExecutable()
        {
            string exe = Path.Combine(folder, Messages.aR());
            // A quoted executable path followed by the tray suffix, or by only a closing quote,
            // counts as ours; a path that merely begins with ours (here with .old added) and a
            // null command do not.
            Assert.True(FileOps.Owns(Messages.Quote() + exe + Messages.Tray(), exe));
            Assert.True(FileOps.Owns(Messages.Quote() + exe + Messages.Quote(), exe));
            Assert.False(FileOps.Owns(Messages.Quote() + exe + ".old" + Messages.Quote(), exe));
            Assert.False(FileOps.Owns(null, exe));
        }

        [Fact]
        public void RestoreRecordOutsideTheExpectedValuesIsRefused()
        {
            var plan = new InstallPlan(new Payload());
            // The key is one piece repeated twice and kind equals afterKind; validation against
            // the plan refuses this record with its own error text.
            var record = new ValueBackup { key = Messages.bs() + Messages.bs(), name = Messages.bN(), kind = Messages.aY(), afterKind = Messages.aY() };
            Assert.Equal(Messages.Bb(), Assert.Throws<SetupException>(() => ValueRestorer.ValidateValueBackup(plan, record)).ErrorText);
        }
    }
}

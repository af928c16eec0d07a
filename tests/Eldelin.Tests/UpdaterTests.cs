/*
 * Tests Updater's scan, background scan, download and install against the Stub server, which
 * serves update.txt and packages from Stub.Data. Offer writes the update description, and Scan,
 * Download and Install each subscribe to Updater's events, start one operation, wait up to ten
 * seconds for the first event and unsubscribe in finally. Install builds a tar holding one shell
 * script, runs the whole scan, download and install chain, then checks that exactly one result
 * event fired and the temporary folder was emptied. Updater is a singleton shared by all tests, so
 * each constructor clears printed lines and sets the install folder and product again.
 */
using System;
using System.Collections.Generic;
using System.Formats.Tar;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Eldelin.Tests
{
    /// <summary>
    /// Never a ZalsabexBox, Jalvono or Vendor package here: their install reboots the machine.
    /// </summary>
    public class UpdaterTests
    {
        // A quote and a space in the path prove that the arguments reach tar and the scripts whole.
        static readonly string _tmpdir = Path.Combine(Stub.Folder, "inst'all dir");
        /// <summary>
        /// The scripts under test write their arguments here so the test can read what they were
        /// called with.
        /// </summary>
        static readonly string _argsfile = Path.Combine(Stub.Folder, "args.txt");
        Updater _updater;

        public UpdaterTests()
        {
            // The stand-in sets the command line, which Updater reads once, when first used.
            Stub.Clear();
            _updater = Updater.Instance;
            Directory.CreateDirectory(_tmpdir);
            // Downloads land in _tmpdir, which Install requires to be empty once an install ends.
            Environment.SetEnvironmentVariable("ZALSABEX_INSTALL_TMPDIR", _tmpdir);
            _updater.Product = "TestProduct";
        }

        static void Offer(int machineversion, string type = "ZalsabexServer", string package = "pkg.bin")
        {
            // A machineversion of 0 leaves that line out, which makes the scan fail; Offer(200)
            // writes machineversion=200 and displayversion=1.200 with the default type and
            // package.
            File.WriteAllText(Path.Combine(Stub.Data, "update.txt"), (machineversion > 0 ? "machineversion=" + machineversion + "\n" : "") +
                "displayversion=1." + machineversion + "\nbranch=stable\npriority=high\ntype=" + type + "\npackage=" + package + "\nchangelog=one\ntwo\n");
        }

        object Scan(int version)
        {
            // Whichever event fires first decides the result: the Update, the text "not needed" or
            // the Exception; TrySetResult ignores any later one.
            var done = new TaskCompletionSource<object>();
            UpdateAvailableDelegate available = u => done.TrySetResult(u);
            UpdateNotNeededDelegate notneeded = () => done.TrySetResult("not needed");
            ScanFailedDelegate failed = e => done.TrySetResult(e);
            _updater.UpdateAvailable += available;
            _updater.UpdateNotNeeded += notneeded;
            _updater.ScanFailed += failed;
            try
            {
                // The version passed is the installed one; an offer with the same machine value
                // gives UpdateNotNeeded.
                _updater.ScanOnce("S1", null, "brand", "stable", new Version(version, "1.0", "stable"));
                Assert.True(done.Task.Wait(10000));
                return done.Task.Result;
            }
            finally
            {
                _updater.UpdateAvailable -= available;
                _updater.UpdateNotNeeded -= notneeded;
                _updater.ScanFailed -= failed;
            }
        }

        /// <summary>
        /// Returns the Update on completion or the Exception on failure; progress, when given,
        /// collects each reported percentage.
        /// </summary>
        object Download(Update update, List<int> progress = null)
        {
            var done = new TaskCompletionSource<object>();
            DownloadCompletedDelegate completed = u => done.TrySetResult(u);
            DownloadFailedDelegate failed = (u, e) => done.TrySetResult(e);
            DownloadProgressChangedDelegate changed = (u, percent) => { lock (progress) progress.Add(percent); };
            _updater.DownloadCompleted += completed;
            _updater.DownloadFailed += failed;
            if (progress != null)
                _updater.DownloadProgressChanged += changed;
            try
            {
                _updater.DownloadUpdate(update);
                Assert.True(done.Task.Wait(10000));
                return done.Task.Result;
            }
            finally
            {
                _updater.DownloadCompleted -= completed;
                _updater.DownloadFailed -= failed;
                _updater.DownloadProgressChanged -= changed;
            }
        }

        /// <summary>
        /// Puts a /bin/sh script with the given body at entry inside a fresh package.tar, with a
        /// file mode defaulting to octal 755 so it can run. The old folder and tar are removed
        /// first so the tar holds only this entry, and the offer of 500 against an installed 100
        /// makes the scan find an update.
        /// </summary>
        Exception Install(string type, string entry, string script, int mode = 0x1ed)
        {
            var src = Path.Combine(Stub.Folder, "package");
            if (Directory.Exists(src))
                Directory.Delete(src, true);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(src, entry)));
            File.WriteAllText(Path.Combine(src, entry), "#!/bin/sh\n" + script + "\n");
            File.SetUnixFileMode(Path.Combine(src, entry), (UnixFileMode)mode);
            File.Delete(Path.Combine(Stub.Data, "package.tar"));
            TarFile.CreateFromDirectory(src, Path.Combine(Stub.Data, "package.tar"), false);
            Offer(500, type, "package.tar");
            var update = (Update)Download((Update)Scan(100));

            // Returns null on InstallCompleted or the Exception on InstallFailed; results counts
            // both events so that a second event after the first is caught.
            var done = new TaskCompletionSource<Exception>();
            int results = 0;
            InstallCompletedDelegate completed = u => { Interlocked.Increment(ref results); done.TrySetResult(null); };
            InstallFailedDelegate failed = (u, e) => { Interlocked.Increment(ref results); done.TrySetResult(e); };
            _updater.InstallCompleted += completed;
            _updater.InstallFailed += failed;
            try
            {
                _updater.InstallUpdate(update);
                Assert.True(done.Task.Wait(10000));
                // Each install ends in exactly one event.
                Thread.Sleep(300);
                Assert.Equal(1, results);
                // Nothing may be left in _tmpdir once the install has ended, whatever the outcome.
                Assert.Empty(Directory.GetFileSystemEntries(_tmpdir));
                return done.Task.Result;
            }
            finally
            {
                _updater.InstallCompleted -= completed;
                _updater.InstallFailed -= failed;
            }
        }

        [Fact]
        public void ScanOnceReportsAvailableNotNeededOrFailed()
        {
            Offer(200);
            // SetVar adds channel=beta to the scan request, which the stub prints together with
            // the serial.
            Updater.SetVar("channel", "beta");
            var update = Assert.IsAssignableFrom<Update>(Scan(100));
            Assert.Equal(200, update.Version.MachineValue);
            Assert.Equal("1.200", update.Version.DisplayVersion);
            Assert.Equal(UpdateType.ZalsabexServer, update.Type);
            Assert.Equal(UpdatePriority.High, update.Priority);
            Assert.Equal("TestProduct", update.Product);
            Assert.False(update.IsDownloaded);
            Assert.True(Stub.Printed("serial=S1") && Stub.Printed("channel=beta"));

            // An installed version equal to the offered one gives UpdateNotNeeded.
            Assert.Equal("not needed", Scan(200));

            // Without a machineversion line the scan fails with the message couldn't get update
            // info.
            Offer(0);
            Assert.Equal("couldn't get update info", Assert.IsAssignableFrom<Exception>(Scan(100)).Message);
        }

        [Fact]
        public void ScanInBackgroundReportsEachVersionOnceUntilReset()
        {
            Offer(300);
            int count = 0;
            bool stop = false;
            UpdateAvailableDelegate available = u => Interlocked.Increment(ref count);
            _updater.UpdateAvailable += available;
            // ResetUpdate before starting clears any update remembered from earlier tests, so the
            // first background scan reports 300.
            _updater.ResetUpdate();
            try
            {
                // The callback fills in the scan parameters and returns !stop; finally sets stop,
                // so it returns false once the test is over.
                _updater.ScanInBackground((out string serial, out string userid, out string product, out string branding, out string branch, out Version version) =>
                {
                    serial = "S1";
                    userid = null;
                    product = "TestProduct";
                    branding = "brand";
                    branch = "stable";
                    version = new Version(100, "1.0", "stable");
                    return !stop;
                }, TimeSpan.FromMilliseconds(400));
                Assert.True(Stub.WaitFor(() => count >= 1));
                // Scans repeat every 400 ms, so this one-second wait spans more scans, none of
                // which may report the same version again.
                Thread.Sleep(1000);
                Assert.Equal(1, count);
                // After ResetUpdate the same version is reported once more, and only once.
                _updater.ResetUpdate();
                Assert.True(Stub.WaitFor(() => count >= 2));
                Thread.Sleep(500);
                Assert.Equal(2, count);
            }
            finally
            {
                stop = true;
                _updater.UpdateAvailable -= available;
            }
        }

        [Fact]
        public void DownloadUpdateStoresThePackageOrFails()
        {
            var bytes = new byte[300000];
            // A fixed seed gives the same 300000 bytes each run, and the saved file must match
            // them byte for byte.
            new Random(1).NextBytes(bytes);
            File.WriteAllBytes(Path.Combine(Stub.Data, "pkg.bin"), bytes);
            Offer(400);
            var progress = new List<int>();
            var update = Assert.IsAssignableFrom<Update>(Download((Update)Scan(100), progress));
            Assert.True(update.IsDownloaded);
            // The download is saved in _tmpdir under a name ending in __pkg.bin, and is deleted so
            // the folder ends up empty.
            var file = Assert.Single(Directory.GetFiles(_tmpdir, "*__pkg.bin"));
            Assert.Equal(bytes, File.ReadAllBytes(file));
            File.Delete(file);
            // The 100 percent report is waited for rather than read at once.
            Assert.True(Stub.WaitFor(() => { lock (progress) return progress.Contains(100); }));

            // A package name the stub doesn't have makes the download fail and leaves IsDownloaded
            // false.
            Offer(400, "ZalsabexServer", "absent.bin");
            var missing = (Update)Scan(100);
            Assert.IsAssignableFrom<Exception>(Download(missing));
            Assert.False(missing.IsDownloaded);
            foreach (var f in Directory.GetFiles(_tmpdir))
                File.Delete(f);
        }

        [Fact]
        public void InstallUpdateRunsThePackagesScript()
        {
            // For ZalsabexServer, Product/start.sh runs with three arguments: --update, the
            // downloaded package path inside _tmpdir, and the parent of the folder holding the
            // entry assembly.
            Assert.Null(Install("ZalsabexServer", "TestProduct/start.sh", "printf '%s\\n' \"$@\" > '" + _argsfile + "'"));
            var root = Path.GetDirectoryName(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location));
            var args = File.ReadAllLines(_argsfile);
            Assert.Equal(3, args.Length);
            Assert.Equal("--update", args[0]);
            Assert.StartsWith(_tmpdir + "/", args[1]);
            Assert.EndsWith("__package.tar", args[1]);
            Assert.Equal(root, args[2]);

            // For NAS the script is install at the package root, and its first argument is the
            // package path.
            Assert.Null(Install("NAS", "install", "echo \"nas $1\" > '" + _argsfile + "'"));
            Assert.Matches("^nas .*__package.tar$", File.ReadAllText(_argsfile).Trim());

            // A nonzero exit code fails the install, with the code in the message.
            Assert.Equal("update installer exited with 3", Install("NAS", "install", "exit 3").Message);
            // A script that can't be started fails the install, and only fails it.
            Assert.NotNull(Install("ZalsabexServer", "TestProduct/start.sh", "true", 0x1a4));
        }
    }
}

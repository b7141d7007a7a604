/*
 * Runs the updater executable through its command-line switches inside a disposable Host and
 * checks exit codes, console output, registry values and files left behind. Each test opens its
 * own Host in a using block. Updater runs the exe with an argument string and returns the exit
 * code along with the captured output. Run does the same for another program, such as
 * schtasks.exe. Within several tests the order matters: a manifest URL or a registered service is
 * set up, and then the same switch is run again so the test can see its gated result change.
 */
using System;
using System.IO;
using Xunit;

namespace BELNERIX.Tests
{
    /// <summary>BELNERIXUpdater's command line, run as the built exe with the Windows host stand-ins.</summary>
    public class UpdaterCommandTests
    {
        private const string TaskKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Schedule\TaskCache\Tree\BELNERIX Updater";

        [Fact]
        public void HelpAndBadArgumentsGiveTheirExitCodes()
        {
            using (var host = new Host())
            {
                string output;
                // --help returns 0 and prints the exit-code legend. An unknown switch returns 2
                // and prints the usage text again, which is why the --install-task line is found
                // in the output of the --bogus run.
                Assert.Equal(0, host.Updater("--help", out output));
                Assert.Contains("Exit codes: 0 no update needed", output);
                Assert.Equal(2, host.Updater("--bogus", out output));
                Assert.Contains("Unrecognised argument '--bogus'", output);
                Assert.Contains("--install-task [mins]", output);
                // --manifest with no value after it is treated as a bad argument and also returns
                // 2.
                Assert.Equal(2, host.Updater("--manifest", out output));
            }
        }

        [Fact]
        public void InstallTaskRegistersTheCheckAndUninstallRemovesIt()
        {
            using (var host = new Host())
            {
                string output;
                // The optional minutes value after --install-task becomes the repeat interval that
                // the schtasks query output shows below.
                Assert.Equal(0, host.Updater("--install-task 30", out output));
                Assert.Equal(0, host.Run("schtasks.exe", "/Query /TN \"BELNERIX Updater\"", out output));
                Assert.Contains("Repeat: Every:      30 Minute(s)", output);
                Assert.Contains("BELNERIXUpdater.exe\" --check", output);

                Assert.Equal(0, host.Updater("--uninstall-task", out output));
                // A non-zero exit from the query shows that the task no longer exists.
                Assert.NotEqual(0, host.Run("schtasks.exe", "/Query /TN \"BELNERIX Updater\"", out output));
                // schtasks fails when there is no task to delete.
                Assert.Equal(2, host.Updater("--uninstall-task", out output));
            }
        }

        [Fact]
        public void ConfigureRecoveryNeedsTheService()
        {
            using (var host = new Host())
            {
                string output;
                // With no registered service, recovery configuration fails with 2. After
                // RegisterService the same call succeeds and writes the failure-action string
                // under the service's registry key.
                Assert.Equal(2, host.Updater("--configure-recovery", out output));

                host.RegisterService(Path.Combine(Host.Bin, "BELNERIXUpdater.exe"));
                Assert.Equal(0, host.Updater("--configure-recovery", out output));
                Assert.Equal("reset= 86400 actions= restart/60000/restart/60000/restart/60000",
                    host.ReadRegistry(@"SYSTEM\CurrentControlSet\Services\QuaveRex", "FailureActions"));
            }
        }

        [Fact]
        public void CheckGatesBeforeAnythingIsInstalled()
        {
            using (var host = new Host())
            {
                string output;
                // With no manifest URL and nothing installed, --check exits 4 rather than 2.
                Assert.Equal(4, host.Updater("--check", out output));
                Assert.Contains("nothing to do", output);

                string manifest = Path.Combine(host.Folder, "manifest");
                Directory.CreateDirectory(manifest);
                File.WriteAllText(Path.Combine(manifest, "belnerix-update.json"),
                    "{\"version\":\"9.0.0.0\",\"package\":\"BELNERIXServiceSetup-9.0.0.msi\",\"sha256\":\"" + new string('a', 64) + "\"}");
                // Storing the manifest folder as the URL value lets --check find the manifest. The
                // result moves from exit 4 to 2, because the service is still not registered.
                host.SetRegistry(@"SOFTWARE\Talvolia\BELNERIXServiceSetup", "UPDATEMANIFESTURL", "string", manifest);
                Assert.Equal(2, host.Updater("--check", out output));
                Assert.Contains("not installed; refusing to update", output);

                // The service's binary is this 1.0.0 build, older than the 9.0.0 offered.
                host.RegisterService(Path.Combine(Host.Bin, "BELNERIXUpdater.exe"));
                // The dry run exits 0 and resolves the package name relative to the manifest
                // folder. It leaves LASTINSTALLEDVERSION unset, which shows that nothing was
                // installed.
                Assert.Equal(0, host.Updater("--dry-run --manifest \"" + manifest + "\"", out output));
                Assert.Contains("Dry run: would install 9.0.0.0 from " + Path.Combine(manifest, "BELNERIXServiceSetup-9.0.0.msi"), output);
                Assert.Null(host.ReadRegistry(@"SOFTWARE\Talvolia\BELNERIXServiceSetup", "LASTINSTALLEDVERSION"));

                // A sha256 value that is not 64 characters long makes the run fail with 2, even in
                // dry-run mode.
                File.WriteAllText(Path.Combine(manifest, "belnerix-update.json"), "{\"version\":\"9.0.0.0\",\"package\":\"p.msi\",\"sha256\":\"short\"}");
                Assert.Equal(2, host.Updater("--dry-run --manifest \"" + manifest + "\"", out output));
                Assert.Contains("manifest has no valid 64-character 'sha256'", output);
            }
        }

        [Fact]
        public void ACheckRerunsFromTheStagedCopyAndLogsEveryLine()
        {
            using (var host = new Host())
            {
                string staged = Path.Combine(Host.UpdaterLogDirectory, "run", "BELNERIXUpdater.exe");
                // Deleting the staged copy first means the existence check below proves that this
                // run created it.
                File.Delete(staged);
                host.RegisterService(Path.Combine(Host.Bin, "BELNERIXUpdater.exe"));
                string missing = Path.Combine(host.Folder, "no-such-manifest");

                string output;
                Assert.Equal(2, host.Updater("--check --manifest \"" + missing + "\"", out output));

                Assert.True(File.Exists(staged), "the updater was not staged into run/");
                // The log name is built from today's local date in yyyyMMdd form.
                string log = File.ReadAllText(Path.Combine(Host.UpdaterLogDirectory, "updater-" + DateTime.Now.ToString("yyyyMMdd") + ".log"));
                // The missing manifest folder gives exit 2, and the log records both the read
                // failure and the first counted failed attempt.
                Assert.Contains("Could not read the update manifest from " + missing, log);
                Assert.Contains("Recorded a failed manifest read (attempt 1)", log);
            }
        }
    }
}

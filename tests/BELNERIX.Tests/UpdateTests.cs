using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

namespace BELNERIX.Tests
{
    /// <summary>The whole update path of BELNERIXUpdater against real QuaveRex builds, through the Windows host stand-ins.
    /// A package is a zip of a build; 1.0.1 is the same source built with Version=1.0.1.</summary>
    public class UpdateTests
    {
        private const string ServiceKey = @"SYSTEM\CurrentControlSet\Services\QuaveRex";

        [Fact]
        public void InstallLaysDownTheBuildAndTheServiceStarts()
        {
            using (var host = new Host())
            {
                string install = Install(host);
                Assert.True(File.Exists(Path.Combine(install, "BELNERIXUpdater.exe")));
                Assert.Equal("\"" + Path.Combine(install, "QuaveRex.exe") + "\"", host.ReadRegistry(ServiceKey, "ImagePath"));
                Assert.Equal("SITE-TOKEN", host.ReadRegistry(InProcess.SetupKey, "SWOTAPITOKEN"));

                string output;
                Assert.Equal(0, host.Run("sc.exe", "start QuaveRex", out output));
                Assert.True(WaitForStartedVersion(host, "1.0.0.0"), "the service never wrote LASTSTARTEDVERSION 1.0.0.0");
            }
        }

        [Fact]
        public void CheckInstallsTheNewerBuildThenStaysUntilForced()
        {
            using (var host = new Host())
            {
                string install = Install(host);
                string output;
                host.Run("sc.exe", "start QuaveRex", out output);
                string package = Offer(host, Package(host, "1.0.1"), "1.0.1.0");

                Assert.Equal(1, host.Updater("--check", out output, Path.Combine(install, "BELNERIXUpdater.exe")));
                Assert.Contains("Update to 1.0.1.0 completed and verified healthy.", output);
                Assert.Equal("1.0.1.0", host.ReadRegistry(InProcess.SetupKey, "LASTSTARTEDVERSION"));
                Assert.Equal("1.0.1.0", host.ReadRegistry(InProcess.SetupKey, "LASTINSTALLEDVERSION"));
                string cached = host.ReadRegistry(InProcess.SetupKey, "LASTINSTALLEDPACKAGE");
                Assert.Equal(Path.Combine(Host.UpdaterLogDirectory, "packages", "BELNERIXServiceSetup-1.0.1.0.msi"), cached);
                Assert.Equal(Sha256(package), Sha256(cached));
                Assert.Equal("SITE-TOKEN", host.ReadRegistry(InProcess.SetupKey, "SWOTAPITOKEN"));
                Assert.NotNull(host.ReadRegistry(ServiceKey, "FailureActions"));
                Assert.Equal("1.0.1.0", FileVersionInfo.GetVersionInfo(Path.Combine(install, "QuaveRex.exe")).FileVersion);

                Assert.Equal(0, host.Updater("--check", out output, Path.Combine(install, "BELNERIXUpdater.exe")));
                Assert.Contains("Already up to date.", output);

                Assert.Equal(1, host.Updater("--check --force", out output, Path.Combine(install, "BELNERIXUpdater.exe")));
                Assert.Contains("Installing BELNERIXServiceSetup-1.0.1.0.msi", output);
            }
        }

        [Fact]
        public void FailedInstallsAndReadsBackOffAndAnUnsignedPackageIsRefused()
        {
            using (var host = new Host())
            {
                Install(host);
                string output;
                string package = Package(host, "1.0.1");
                Offer(host, package, "1.0.1.0", new string('0', 64));

                Assert.Equal(2, host.Updater("--check", out output));
                Assert.Contains("Package hash mismatch", output);
                Assert.Equal("1.0.1.0", host.ReadRegistry(InProcess.SetupKey, "LASTFAILEDVERSION"));
                Assert.Equal(0, host.Updater("--check", out output));
                Assert.Contains("Version 1.0.1.0 failed to install previously; not retrying", output);
                Assert.Equal(2, host.Updater("--check --force", out output));
                Assert.Contains("Package hash mismatch", output);

                Offer(host, package, "1.0.1.0");
                host.SetRegistry(InProcess.SetupKey, "UPDATECERTTHUMBPRINT", "string", "AB CD EF 01 23 45 67 89 AB CD EF 01 23 45 67 89 AB CD EF 01");
                Assert.Equal(2, host.Updater("--check --force", out output));
                Assert.Contains("Package is not signed by the expected certificate.", output);
                Assert.Null(host.ReadRegistry(InProcess.SetupKey, "LASTINSTALLEDVERSION"));

                File.WriteAllText(Path.Combine(host.Folder, "manifest", "belnerix-update.json"), "{ not json");
                Assert.Equal(2, host.Updater("--check", out output));
                Assert.Contains("Could not read the update manifest", output);
                Assert.False(string.IsNullOrEmpty(host.ReadRegistry(InProcess.SetupKey, "LASTFETCHFAILUTC")));
                Assert.Equal(0, host.Updater("--check", out output));
                Assert.Contains("The update manifest could not be read recently; not retrying", output);
            }
        }

        [Fact]
        public void ABuildThatCannotStartIsRolledBack()
        {
            using (var host = new Host())
            {
                string install = Install(host);
                string output;
                host.Run("sc.exe", "start QuaveRex", out output);
                // This updater cached the running build's package when it installed it.
                Directory.CreateDirectory(Path.Combine(Host.UpdaterLogDirectory, "packages"));
                File.Copy(Path.Combine(host.Folder, "BELNERIXServiceSetup-1.0.0.msi"),
                    Path.Combine(Host.UpdaterLogDirectory, "packages", "BELNERIXServiceSetup-1.0.0.0.msi"), true);
                Offer(host, Package(host, "1.0.0", broken: true), "1.0.2.0");

                Assert.Equal(3, host.Updater("--check", out output));
                Assert.Contains("Service did not start after the update.", output);
                Assert.Contains("Rolled back successfully", output);
                Assert.True(host.ServiceRunning());
                Assert.Equal("1.0.0.0", FileVersionInfo.GetVersionInfo(Path.Combine(install, "QuaveRex.exe")).FileVersion);
                Assert.Equal("1.0.2.0", host.ReadRegistry(InProcess.SetupKey, "LASTFAILEDVERSION"));
            }
        }

        [Fact]
        public void ACheckStartsAStoppedServiceOnlyWhenItStartsAutomatically()
        {
            using (var host = new Host())
            {
                Install(host);
                Offer(host, Package(host, "1.0.0"), "1.0.0.0");
                string output;

                host.SetRegistry(ServiceKey, "Start", "int", 3);
                Assert.Equal(0, host.Updater("--check", out output));
                Assert.False(host.ServiceRunning());

                host.SetRegistry(ServiceKey, "Start", "int", 2);
                Assert.Equal(0, host.Updater("--check", out output));
                Assert.Contains("The service is set to start automatically but was stopped; starting it.", output);
                Assert.Contains("Already up to date.", output);
                Assert.True(host.ServiceRunning());
            }
        }

        /// <summary>Installs the 1.0.0 package with the site's settings; the service is registered, not started.</summary>
        private static string Install(Host host)
        {
            string install = Path.Combine(host.Folder, "install");
            string package = Package(host, "1.0.0", folder: host.Folder);
            string output;
            Assert.Equal(0, host.Run("msiexec.exe", "/i \"" + package + "\" INSTALLFOLDER=\"" + install + "\" SWOTAPIBASEURL=http://127.0.0.1:9/ "
                + "SWOTAPITOKEN=SITE-TOKEN UPDATEMANIFESTURL=\"" + Path.Combine(host.Folder, "manifest") + "\" TRIGGERDURATION=600 /l*v \""
                + Path.Combine(host.Folder, "msi.log") + "\"", out output));
            return install;
        }

        /// <summary>Zips a build as BELNERIXServiceSetup-version.msi; a broken one has a service exe that cannot start.</summary>
        private static string Package(Host host, string version, bool broken = false, string folder = null)
        {
            folder = folder ?? Path.Combine(host.Folder, "manifest");
            Directory.CreateDirectory(folder);
            string source = Path.Combine(Host.Bin, "builds", version);
            if (broken)
            {
                string copy = Path.Combine(host.Folder, "broken");
                Directory.CreateDirectory(copy);
                foreach (string file in Directory.GetFiles(source))
                    File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
                File.WriteAllText(Path.Combine(copy, "QuaveRex.exe"), "not an assembly");
                source = copy;
            }
            string package = Path.Combine(folder, "BELNERIXServiceSetup-" + version + (broken ? "-broken" : "") + ".msi");
            ZipFile.CreateFromDirectory(source, package);
            return package;
        }

        private static string Offer(Host host, string package, string version, string sha256 = null)
        {
            File.WriteAllText(Path.Combine(host.Folder, "manifest", "belnerix-update.json"),
                "{\"version\":\"" + version + "\",\"package\":\"" + Path.GetFileName(package) + "\",\"sha256\":\"" + (sha256 ?? Sha256(package)) + "\"}");
            return package;
        }

        private static string Sha256(string file)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(file))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        private static bool WaitForStartedVersion(Host host, string version)
        {
            for (var waited = Stopwatch.StartNew(); waited.Elapsed.TotalSeconds < 60; Thread.Sleep(500))
                if (host.ReadRegistry(InProcess.SetupKey, "LASTSTARTEDVERSION") == version)
                    return true;
            return false;
        }
    }
}

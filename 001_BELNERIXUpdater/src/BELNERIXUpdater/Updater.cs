using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;
using System.Globalization;
using System.Threading;
using Microsoft.Win32;
using QuaveRex.Helper;

namespace BELNERIXUpdater
{
    internal class Updater
    {
        private const string RegistryPath = @"SOFTWARE\Talvolia\BELNERIXServiceSetup";
        private const string ServiceName = "QuaveRex";

        private static readonly TimeSpan DrainTimeout = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(90);
        private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(90);
        private static readonly TimeSpan HealthTimeout = TimeSpan.FromSeconds(150);
        private static readonly TimeSpan MsiTimeout = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan BaseFailureBackoff = TimeSpan.FromMinutes(15);
        private static readonly TimeSpan MaxFailureBackoff = TimeSpan.FromHours(8);
        private static readonly TimeSpan BaseFetchBackoff = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan MaxFetchBackoff = TimeSpan.FromHours(1);

        // Values under the setup key that the installer (re)writes and that must survive an update.
        private static readonly string[] InstallerManagedValues = new[]
        {
            "SWOTAPITOKEN",
            "SWOTAPIBASEURL",
            "UPDATEMANIFESTURL",
            "TRIGGERDURATION",
            "DATATRANSFERDURATION"
        };

        private sealed class SavedValue
        {
            /// <summary>
            /// The raw registry data, which is a string, string[], int, long or byte[].
            /// </summary>
            public object Value;
            public RegistryValueKind Kind;
        }

        /// <summary>
        /// Set when a timed-out msiexec could not be killed. It stops Apply from starting the
        /// service afterwards.
        /// </summary>
        private bool _installerAbandoned;

        private Dictionary<string, SavedValue> _savedConfig = new Dictionary<string, SavedValue>();

        public UpdateResult Run(UpdaterOptions options)
        {
            string manifestUrl = string.IsNullOrWhiteSpace(options.ManifestSource)
                ? ReadRegistry("UPDATEMANIFESTURL")
                : options.ManifestSource;

            if (string.IsNullOrWhiteSpace(manifestUrl))
            {
                UpdaterLog.Info("No UPDATEMANIFESTURL configured; nothing to do.");
                return UpdateResult.NotConfigured;
            }

            if (!ServiceControl.Exists(ServiceName))
            {
                UpdaterLog.Error("Service 'QuaveRex' is not installed; refusing to update.", null);
                return UpdateResult.Failed;
            }

            // The service is started before the backoff checks, so a stopped service is revived
            // even during backoff.
            if (!options.DryRun)
                EnsureServiceRunning();

            TimeSpan fetchRemaining;
            if (!options.Force && IsInFetchBackoff(out fetchRemaining))
            {
                UpdaterLog.Info("The update manifest could not be read recently; not retrying for another "
                    + Math.Round(fetchRemaining.TotalMinutes) + " minute(s). Use --force to override.");
                return UpdateResult.NoUpdateAvailable;
            }

            UpdateManifest manifest;
            string validationError;
            Version target;
            Version installed;
            TimeSpan backoffRemaining;
            string packagePath;
            string rollbackPackage;

            try
            {
                manifest = UpdateManifest.Load(manifestUrl);
            }
            catch (Exception ex)
            {
                UpdaterLog.Error("Could not read the update manifest from " + manifestUrl, ex);
                // Record the failure so an unreachable manifest is not re-fetched on every cycle.
                RecordFetchFailure();
                return UpdateResult.Failed;
            }

            if (!manifest.IsValid(out validationError))
            {
                UpdaterLog.Error("Update manifest rejected: " + validationError, null);
                RecordFetchFailure();
                return UpdateResult.Failed;
            }

            // A successful and valid read resets the fetch backoff completely.
            ClearFetchFailureRecord();

            // Version.Parse throws on a malformed string, and this line runs outside any try
            // block. It depends on IsValid having accepted the version.
            target    = Version.Parse(manifest.Version.Trim());
            installed = ServiceControl.GetInstalledVersion(ServiceName);

            UpdaterLog.Info("Installed version " + (installed == null ? "unknown" : installed.ToString())
                            + ", manifest offers " + target + ".");

            // An unknown installed version never counts as up to date, so the update always
            // proceeds.
            if (installed != null && target <= installed && !options.Force)
            {
                UpdaterLog.Info("Already up to date.");
                return UpdateResult.NoUpdateAvailable;
            }

            // Checked only after the up-to-date test, so a failed version that has since been
            // superseded on the machine is never reported as backing off.
            if (!options.Force && IsInFailureBackoff(target, out backoffRemaining))
            {
                UpdaterLog.Info("Version " + target + " failed to install previously; not retrying for another "
                    + Math.Round(backoffRemaining.TotalMinutes) + " minute(s). Use --force to override.");
                return UpdateResult.NoUpdateAvailable;
            }

            // The dry run comes after every gate, so it reports exactly what a real run would do.
            // It never downloads or records anything.
            if (options.DryRun)
            {
                UpdaterLog.Info("Dry run: would install " + target + " from " + manifest.ResolvedPackageLocation);
                return UpdateResult.NoUpdateAvailable;
            }

            try
            {
                packagePath = AcquirePackage(manifest, target);
            }
            catch (Exception ex)
            {
                UpdaterLog.Error("Could not obtain or verify the update package", ex);
                RecordFailure(target);
                return UpdateResult.Failed;
            }

            // Looked up before Apply, while the registry still describes the installed build. With
            // no installed version it is null, and rollback will not be possible.
            rollbackPackage = FindCachedPackage(installed);

            UpdateResult result = Apply(packagePath, rollbackPackage, target, installed);
            // Every other result counts as a failure of this target, including RolledBack, so a
            // rolled-back version is also held in backoff.
            if (result == UpdateResult.Updated)
                ClearFailureRecord();
            else
                RecordFailure(target);

            return result;
        }

        /// <summary>Stop, install, verify; roll back if anything after the uninstall fails.</summary>
        private UpdateResult Apply(string packagePath, string rollbackPackage, Version target, Version installed)
        {
            // Tracked so that drain is cleared only if this run set it.
            bool drainRequested = false;

            // Taken before anything modifies it, so the post-install check has a baseline --
            // see SnapshotConfig.
            SnapshotConfig();

            try
            {
                // 1. Ask the service to drain. Not fatal: if it cannot, we stop it anyway.
                UpdaterLog.Info("Requesting drain; waiting up to " + DrainTimeout.TotalSeconds
                                + "s for a clean boundary.");
                drainRequested = UpdateCoordinator.RequestDrain();
                if (drainRequested)
                {
                    // Either outcome continues to the stop. The wait only bounds how long work
                    // gets to finish.
                    if (UpdateCoordinator.WaitForIdle(DrainTimeout))
                        UpdaterLog.Info("Service reported idle.");
                    else
                        UpdaterLog.Warn("Service did not report idle in time; stopping anyway.");
                }
                else
                {
                    UpdaterLog.Warn("Drain coordination unavailable; stopping without waiting.");
                }

                // 2. Stop. If we cannot stop, do not touch files -- msiexec would fail mid-way
                //    and the MSI's rollback is the least reliable part of the stack.
                if (!ServiceControl.Stop(ServiceName, StopTimeout))
                {
                    UpdaterLog.Error("Could not stop the service; aborting before touching any files.", null);
                    return UpdateResult.Failed;
                }

                // 3. Install over the existing product.
                UpdaterLog.Info("Installing " + Path.GetFileName(packagePath) + " ...");
                int code;
                if (!RunMsi("/i \"" + packagePath + "\"", out code))
                {
                    UpdaterLog.Error("msiexec install failed with exit code " + code + ".", null);
                    // The MSI may have partly applied, so even an install failure goes through the
                    // uninstall-and-reinstall rollback.
                    return AttemptRollback(packagePath, rollbackPackage, installed);
                }

                // 4. Point the recovery policy at the new binary, then start.
                RestoreConfigIfChanged();

                // Recorded before the start succeeds. On a failed start, rollback overwrites this
                // only when the previous version is known.
                RecordInstalled(target, packagePath);
                ServiceControl.ConfigureRecovery(ServiceName);

                if (!ServiceControl.Start(ServiceName, StartTimeout))
                {
                    UpdaterLog.Error("Service did not start after the update.", null);
                    return AttemptRollback(packagePath, rollbackPackage, installed);
                }

                // 5. "Started" is not "healthy" -- the service could start and immediately crash.
                if (!WaitForHealthy(target, HealthTimeout))
                {
                    UpdaterLog.Error("Service started but never reported healthy at version " + target + ".", null);
                    return AttemptRollback(packagePath, rollbackPackage, installed);
                }

                UpdaterLog.Info("Update to " + target + " completed and verified healthy.");
                return UpdateResult.Updated;
            }
            catch (Exception ex)
            {
                UpdaterLog.Error("Unexpected failure while applying the update", ex);
                return AttemptRollback(packagePath, rollbackPackage, installed);
            }
            finally
            {
                // Cleared on every path, so a failed update never leaves the service drained.
                if (drainRequested)
                    UpdateCoordinator.ClearDrain();

                // Once more, at the very end: anything that ran between the two calls above
                // is covered, and an unrestored change is the failure that must not recur.
                RestoreConfigIfChanged();

                // Runs on every path. On the failure paths the rollback may itself have ended
                // with the service stopped, so check rather than assume.
                if (_installerAbandoned)
                {
                    // A stuck msiexec still holds the installer's global mutex, and the
                    // recovery policy restarts the service after every failure. Starting it
                    // here would put it straight into an install it cannot authorise --
                    // the 1753 loop that EnsureServiceRunning refuses to resume. Leave it
                    // stopped and let this site be handled by hand.
                    UpdaterLog.Error("An msiexec process could not be terminated and may still be running. "
                                     + "Leaving the service stopped rather than starting it under a live "
                                     + "install; this site needs manual attention.", null);
                }
                else if (ServiceControl.GetStatus(ServiceName) != ServiceControllerStatus.Running)
                {
                    UpdaterLog.Warn("Service is not running at the end of the update; attempting a final start.");
                    ServiceControl.Start(ServiceName, StartTimeout);
                }
            }
        }

        /// <summary>
        /// Start the service if it has been stopped while configured to start automatically.
        ///
        /// A service whose start type is not Automatic was taken down on purpose, so it is
        /// left alone entirely.
        ///
        /// An active Windows Installer transaction is a reason to back off, not to proceed:
        /// starting the service under a live install revives the install/rollback loop, so
        /// we retry at the next cycle instead.
        /// </summary>
        private void EnsureServiceRunning()
        {
            if (ServiceControl.GetStatus(ServiceName) != ServiceControllerStatus.Stopped)
                return;

            ServiceStartMode? startType = ServiceControl.GetStartType(ServiceName);
            if (startType != ServiceStartMode.Automatic)
                return;

            bool installerBusy;
            try
            {
                Mutex msiMutex;
                // TryOpenExisting returning true means some process has created the installer's
                // global mutex, so a transaction is in progress. The handle is opened only to test
                // for it and is released at once.
                installerBusy = Mutex.TryOpenExisting("Global\\_MSIExecute", out msiMutex);
                if (msiMutex != null)
                    msiMutex.Dispose();
            }
            catch (UnauthorizedAccessException)
            {
                // The mutex exists even though this account may not open it.
                installerBusy = true;
            }

            if (installerBusy)
            {
                UpdaterLog.Info("The service is stopped, but a Windows Installer transaction is running; "
                                + "not starting it now.");
                return;
            }

            UpdaterLog.Warn("The service is set to start automatically but was stopped; starting it.");
            if (!ServiceControl.Start(ServiceName, StartTimeout))
                UpdaterLog.Error("The service is stopped and could not be started. This site needs manual attention.", null);
        }

        private UpdateResult AttemptRollback(string failedPackage, string rollbackPackage, Version installed)
        {
            // A stuck msiexec still holds the installer: no further msiexec run and no start
            // under it. Apply's finally says why the site is left as it is.
            if (_installerAbandoned)
                return UpdateResult.Failed;

            // Without a cached earlier package there is no reinstall. The new build stays as it
            // is.
            if (string.IsNullOrEmpty(rollbackPackage) || !File.Exists(rollbackPackage))
            {
                // This is the first update applied to this site, so there is no earlier
                // build to return to -- only the clean install that was here before.
                // Logged as an error so the site does not simply sit on a failed build unnoticed.
                UpdaterLog.Error("No cached package for the previous version, so no rollback is possible. "
                                 + "Leaving the newly installed build in place for manual intervention. "
                                 + "This only happens on the first update of a site, before the updater "
                                 + "has cached a known-good package.", null);
                return UpdateResult.Failed;
            }

            UpdaterLog.Warn("Rolling back to " + Path.GetFileName(rollbackPackage) + " ...");

            int code;
            // Remove the failed version's files first; a bare reinstall on top of a
            // half-applied new version often leaves the old one broken.
            if (!RunMsi("/x \"" + failedPackage + "\"", out code))
                UpdaterLog.Error("Rollback uninstall failed with exit code " + code + ".", null);

            if (!RunMsi("/i \"" + rollbackPackage + "\"", out code))
            {
                UpdaterLog.Error("Rollback reinstall failed with exit code " + code
                                 + ". The site needs manual attention.", null);
                return UpdateResult.Failed;
            }

            // The failed install and uninstall may both have touched the settings, so they are
            // restored again before the rolled-back build starts.
            RestoreConfigIfChanged();
            ServiceControl.ConfigureRecovery(ServiceName);

            if (ServiceControl.Start(ServiceName, StartTimeout))
            {
                // LASTINSTALLEDVERSION and LASTINSTALLEDPACKAGE are updated only when the version
                // is known, so the tracking stays paired.
                if (installed != null)
                    RecordInstalled(installed, rollbackPackage);
                UpdaterLog.Warn("Rolled back successfully; the site is running the previous version.");
                return UpdateResult.RolledBack;
            }

            UpdaterLog.Error("Rollback completed but the service will not start. The site needs manual attention.", null);
            return UpdateResult.Failed;
        }

        // ---- package acquisition -------------------------------------------

        private string AcquirePackage(UpdateManifest manifest, Version target)
        {
            // Packages are cached next to the updater's logs, and the rollback lookup searches
            // this same folder.
            string packageDir = Path.Combine(UpdaterLog.LogDirectory, "packages");
            Directory.CreateDirectory(packageDir);

            // The file name carries the target version, so each version is cached side by side
            // with the others.
            string fileName  = "BELNERIXServiceSetup-" + target + Path.GetExtension(manifest.ResolvedPackageLocation);
            string finalPath = Path.Combine(packageDir, fileName);
            // The download lands under a ".part" name and only takes the final name after
            // verification. The cache and rollback lookups therefore never pick up an unverified
            // file.
            string partial   = finalPath + ".part";

            // Removes a partial file left behind by an interrupted earlier attempt.
            if (File.Exists(partial))
                File.Delete(partial);

            string source = manifest.ResolvedPackageLocation;
            UpdaterLog.Info("Fetching " + source);

            if (source.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                // This setting is process-wide and affects every later HTTPS call made by this
                // process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                using (WebClient client = new WebClient())
                {
                    client.Headers.Add("User-Agent", "BELNERIXUpdater");
                    client.DownloadFile(source, partial);
                }
            }
            else if (source.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Refusing to download an update package over plain HTTP.");
            }
            else
            {
                // Any other source, such as a local or UNC path, is copied straight into the
                // cache.
                File.Copy(source, partial, overwrite: true);
            }

            // 1. Hash -- mandatory.
            string actualHash   = ComputeSha256(partial);
            // ComputeSha256 produces lowercase hex, so the comparison ignores case to accept an
            // uppercase manifest hash.
            string expectedHash = manifest.Sha256.Trim();
            if (!string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase))
            {
                // A mismatching file is deleted before throwing, so it cannot be reused on the
                // next attempt.
                File.Delete(partial);
                throw new InvalidOperationException("Package hash mismatch. Expected " + expectedHash
                                                    + " but got " + actualHash + ".");
            }
            UpdaterLog.Info("SHA-256 verified.");

            // 2. Authenticode -- optional, but strongly recommended: a hash comparison alone
            //    does not protect the update path if the manifest is ever compromised.
            string expectedThumbprint = ReadRegistry("UPDATECERTTHUMBPRINT").Replace(" ", string.Empty);
            if (!string.IsNullOrEmpty(expectedThumbprint))
            {
                if (!VerifyAuthenticode(partial, expectedThumbprint))
                {
                    File.Delete(partial);
                    throw new InvalidOperationException("Package is not signed by the expected certificate.");
                }
                UpdaterLog.Info("Authenticode signature verified.");
            }
            else
            {
                UpdaterLog.Warn("UPDATECERTTHUMBPRINT is not set; skipping signature verification. "
                                + "Setting it is recommended so a compromised manifest alone cannot install code.");
            }

            // File.Move on .NET Framework does not overwrite, so an older file of the same version
            // has to go first.
            if (File.Exists(finalPath))
                File.Delete(finalPath);
            File.Move(partial, finalPath);

            return finalPath;
        }

        /// <summary>Verify the .msi carries a valid signature from the expected certificate.</summary>
        private static bool VerifyAuthenticode(string path, string expectedThumbprint)
        {
            try
            {
                // The signature must match the file's content: the certificate read below is only
                // the signer's, and a file altered after signing still carries it.
                int trust = WinVerifyTrustFile(path);
                if (trust != 0)
                {
                    UpdaterLog.Error("The package's signature does not match its content (WinVerifyTrust 0x"
                                     + trust.ToString("X8") + ").", null);
                    return false;
                }

                X509Certificate signer = X509Certificate.CreateFromSignedFile(path);
                using (X509Certificate2 cert = new X509Certificate2(signer))
                {
                    // The pinned thumbprint is checked before the chain, so a validly chained
                    // certificate from any other signer is still rejected.
                    if (!string.Equals(cert.Thumbprint, expectedThumbprint, StringComparison.OrdinalIgnoreCase))
                    {
                        UpdaterLog.Error("Signature thumbprint " + cert.Thumbprint
                                         + " does not match the expected " + expectedThumbprint + ".", null);
                        return false;
                    }

                    using (X509Chain chain = new X509Chain())
                    {
                        chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                        // Revocation is checked online for every certificate except the root.
                        chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
                        if (!chain.Build(cert))
                        {
                            // Chain failure is fatal only if at least one status is something
                            // other than "revocation unknown" or "offline". If those are the only
                            // problems, signing is accepted with a warning.
                            bool fatal = false;
                            foreach (X509ChainStatus status in chain.ChainStatus)
                            {
                                // Revocation lookups legitimately fail behind an offline proxy.
                                if (status.Status == X509ChainStatusFlags.RevocationStatusUnknown
                                    || status.Status == X509ChainStatusFlags.OfflineRevocation)
                                    continue;
                                UpdaterLog.Error("Certificate chain error: " + status.StatusInformation, null);
                                fatal = true;
                            }
                            if (fatal)
                                return false;
                            UpdaterLog.Warn("Certificate revocation status could not be checked; continuing.");
                        }
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one for an unsigned file, counts as a failed
                // verification.
                UpdaterLog.Error("Could not verify the package signature", ex);
                return false;
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public int StructSize;
            public string FilePath;
            public IntPtr File;
            public IntPtr KnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            public int StructSize;
            public IntPtr PolicyCallbackData;
            public IntPtr SipClientData;
            public int UiChoice;
            public int RevocationChecks;
            public int UnionChoice;
            public IntPtr FileInfo;
            public int StateAction;
            public IntPtr StateData;
            public IntPtr UrlReference;
            public int ProvFlags;
            public int UiContext;
            public IntPtr SignatureSettings;
        }

        // WINTRUST_ACTION_GENERIC_VERIFY_V2: the Authenticode policy.
        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr window, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WinTrustData data);

        /// <summary>0 when the file's signature is intact and trusted. Revocation is left to the
        /// chain check in VerifyAuthenticode.</summary>
        private static int WinVerifyTrustFile(string path)
        {
            WinTrustFileInfo file = new WinTrustFileInfo { StructSize = Marshal.SizeOf(typeof(WinTrustFileInfo)), FilePath = path };
            IntPtr filePointer = Marshal.AllocHGlobal(file.StructSize);
            try
            {
                Marshal.StructureToPtr(file, filePointer, false);
                // No UI, no revocation check, a file to verify.
                WinTrustData data = new WinTrustData
                {
                    StructSize = Marshal.SizeOf(typeof(WinTrustData)),
                    UiChoice = 2,
                    RevocationChecks = 0,
                    UnionChoice = 1,
                    FileInfo = filePointer
                };
                return WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data);
            }
            finally
            {
                Marshal.DestroyStructure(filePointer, typeof(WinTrustFileInfo));
                Marshal.FreeHGlobal(filePointer);
            }
        }

        private static string ComputeSha256(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(stream);
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        // ---- msiexec -------------------------------------------------------

        /// <summary>Run msiexec with arguments, writing a verbose per-run log, and report the exit code.</summary>
        private bool RunMsi(string arguments, out int exitCode)
        {
            // Stays at -1 when msiexec never started or was killed on timeout. The callers log
            // this value.
            exitCode = -1;
            string logFile = Path.Combine(UpdaterLog.LogDirectory,
                                          "msi-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + ".log");

            // /qn runs without UI, and /norestart with REBOOT=ReallySuppress keeps the machine
            // from rebooting mid-update. /l*v writes a verbose log per run.
            string full = arguments + " /qn /norestart REBOOT=ReallySuppress /l*v \"" + logFile + "\"";

            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("msiexec.exe", full);
                psi.UseShellExecute = false;
                psi.CreateNoWindow  = true;

                using (Process proc = Process.Start(psi))
                {
                    // With a 10-minute limit this is 600000 ms, well within int range.
                    if (!proc.WaitForExit((int)MsiTimeout.TotalMilliseconds))
                    {
                        UpdaterLog.Error("msiexec did not finish within " + MsiTimeout.TotalMinutes
                                         + " minutes; terminating it.", null);
                        try
                        {
                            proc.Kill();
                            // Allows up to 30 s for the killed process to exit. The result is not
                            // checked, and only a Kill that throws marks the installer as
                            // abandoned.
                            proc.WaitForExit(30000);
                            UpdaterLog.Warn("msiexec terminated. Verbose log: " + logFile);
                        }
                        catch (Exception killEx)
                        {
                            // The process may outlive us and still hold the installer's global
                            // mutex. Say so plainly; the caller must not start the service or
                            // reinstall while this is true.
                            _installerAbandoned = true;
                            UpdaterLog.Error("Could not terminate msiexec; it may still be running", killEx);
                        }
                        return false;
                    }

                    exitCode = proc.ExitCode;
                }

                // 3010 = success, reboot required (we suppress it).
                if (exitCode == 0 || exitCode == 3010)
                    return true;

                UpdaterLog.Error("msiexec exit code " + exitCode + ". Verbose log: " + logFile, null);
                return false;
            }
            catch (Exception ex)
            {
                UpdaterLog.Error("Could not run msiexec", ex);
                return false;
            }
        }

        /// <summary>
        /// Poll until the service has written the expected version -- which it does at the end of
        /// OnStart -- or the timeout elapses.
        /// </summary>
        private static bool WaitForHealthy(Version expected, TimeSpan timeout)
        {
            DateTime deadline = DateTime.UtcNow + timeout;
            while (DateTime.UtcNow < deadline)
            {
                ServiceControllerStatus? status = ServiceControl.GetStatus(ServiceName);
                // Only Stopped ends the wait early. StartPending and other transitional states
                // keep polling.
                if (status == ServiceControllerStatus.Stopped)
                {
                    UpdaterLog.Error("Service stopped again after starting.", null);
                    return false;
                }

                Version reported;
                // The versions must match exactly. A LASTSTARTEDVERSION left over from the
                // previous build never satisfies this.
                if (Version.TryParse(ReadRegistry("LASTSTARTEDVERSION"), out reported) && reported == expected)
                    return true;

                // At a 3 s interval the 150 s health timeout allows about 50 polls.
                Thread.Sleep(3000);
            }
            return false;
        }

        // ---- configuration protection ---------------------------------------

        /// <summary>
        /// Record the machine's configuration before the install runs.
        ///
        /// This is a baseline, not a desired state, and it must be taken before the MSI is
        /// applied: once the install has run, the values it laid down would be what gets
        /// "recorded" and the comparison afterwards would be comparing the installer with
        /// itself.
        ///
        /// Only values that are present are recorded, so this can only ever restore them; it
        /// cannot invent a token or a URL an operator never set.
        /// </summary>
        private void SnapshotConfig()
        {
            // Replaced on every run, so a later restore can never bring back values recorded
            // during an earlier update.
            _savedConfig = new Dictionary<string, SavedValue>();

            try
            {
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = hklm.OpenSubKey(RegistryPath))
                {
                    // If the key is absent there is nothing to protect. The snapshot stays empty
                    // and every restore becomes a no-op.
                    if (key == null)
                        return;

                    foreach (string name in InstallerManagedValues)
                    {
                        // Values are read unexpanded, so an ExpandString is saved and later
                        // written back with its variables intact rather than with the expanded
                        // text.
                        object value = key.GetValue(name, null,
                            RegistryValueOptions.DoNotExpandEnvironmentNames);
                        if (value == null)
                            continue;

                        // The value kind is saved along with the data, so a restore writes back
                        // the same type and not a string in place of a DWord.
                        _savedConfig[name] = new SavedValue
                        {
                            Value = value,
                            Kind  = key.GetValueKind(name)
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                UpdaterLog.Warn("Could not record the configuration before the install: " + ex.Message);
            }
        }

        /// <summary>
        /// Put back any of the recorded settings that the install removed or changed.
        ///
        /// An install that fails part-way can leave these values empty or different.
        /// <c>SWOTAPITOKEN</c> in particular lives on the portal, so nothing on this machine
        /// ever regenerates it.
        /// </summary>
        private void RestoreConfigIfChanged()
        {
            // An empty snapshot means nothing was present before the install, so nothing is ever
            // written here.
            if (_savedConfig.Count == 0)
                return;

            List<string> restored  = new List<string>();
            List<string> unrestorable = new List<string>();

            try
            {
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = hklm.CreateSubKey(RegistryPath))
                {
                    if (key == null)
                    {
                        UpdaterLog.Error("Could not open the configuration registry key to check it after the install.", null);
                        return;
                    }

                    foreach (KeyValuePair<string, SavedValue> kv in _savedConfig)
                    {
                        object current = key.GetValue(kv.Key, null, RegistryValueOptions.DoNotExpandEnvironmentNames);

                        // A value counts as intact only if it is present, has the same kind and
                        // has equal data. A change of type alone triggers a rewrite.
                        bool intact = current != null
                                      && key.GetValueKind(kv.Key) == kv.Value.Kind
                                      && SameValue(current, kv.Value.Value);

                        if (intact)
                            continue;

                        try
                        {
                            key.SetValue(kv.Key, kv.Value.Value, kv.Value.Kind);
                            restored.Add(kv.Key);
                        }
                        catch (Exception ex)
                        {
                            // One failed write does not stop the others. Each failure is collected
                            // and reported together after the loop.
                            unrestorable.Add(kv.Key + " (" + ex.Message + ")");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                UpdaterLog.Error("Could not check the configuration after the install", ex);
                return;
            }

            if (restored.Count > 0)
                UpdaterLog.Warn("The installer changed " + string.Join(", ", restored)
                                + "; the original value(s) have been restored.");

            if (unrestorable.Count > 0)
                UpdaterLog.Error("The installer changed configuration that could NOT be restored: "
                                 + string.Join(", ", unrestorable) + ". If SWOTAPITOKEN is among them, this "
                                 + "site cannot contact the API, report its version, or check for updates "
                                 + "until it is set by hand.", null);
        }

        private static bool SameValue(object a, object b)
        {
            // MultiString arrives from the registry as string[].
            Array ax = a as Array;
            Array bx = b as Array;
            if (ax != null || bx != null)
            {
                // Arrays are compared element by element, because object.Equals on two string[]
                // instances compares references and would always report a change.
                if (ax == null || bx == null || ax.Length != bx.Length) return false;
                for (int i = 0; i < ax.Length; i++)
                    if (!object.Equals(ax.GetValue(i), bx.GetValue(i))) return false;
                return true;
            }

            // Scalars are strings, boxed ints or longs, or byte[]. Only the byte[] case takes the
            // array branch above.
            return object.Equals(a, b);
        }

        // ---- failure tracking -----------------------------------------------

        /// <summary>
        /// Remember the build that ran after a successful update, so the next update has a
        /// known-good package to roll back to.
        ///
        /// Without this, the <c>.msi</c> that laid down the running build is gone by the time
        /// that build is superseded: msiexec extracts its working copy under the temp folder
        /// and deletes it when the transaction ends.
        /// </summary>
        private static void RecordInstalled(Version version, string packagePath)
        {
            WriteRegistry("LASTINSTALLEDVERSION", version.ToString());
            WriteRegistry("LASTINSTALLEDPACKAGE", packagePath);
            WriteRegistry("LASTINSTALLEDUTC", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        private static TimeSpan ComputeBackoff(int attempts, TimeSpan baseDelay, TimeSpan maxDelay)
        {
            // Zero or negative counts are treated as a single failure, so a record with a
            // timestamp always yields at least the base delay.
            if (attempts < 1) attempts = 1;
            TimeSpan delay = baseDelay;
            // Doubles the delay once per attempt beyond the first and stops doubling as soon as
            // the cap is reached, so large attempt counts cannot overflow the ticks. With a
            // 15-minute base: attempt 1 gives 15 min, 3 gives 60 min, 6 gives 480 min (the 8 h
            // cap), and 7 or more stay at 8 h. With a 5-minute base and a 1 h cap: attempt 4 gives
            // 40 min, and 5 gives 80 min, clamped to 60.
            for (int i = 1; i < attempts && delay < maxDelay; i++)
                delay = TimeSpan.FromTicks(delay.Ticks * 2);
            return delay > maxDelay ? maxDelay : delay;
        }

        private static bool IsInBackoff(string utcKey, string attemptsKey, TimeSpan baseDelay, TimeSpan maxDelay, out TimeSpan remaining)
        {
            remaining = TimeSpan.Zero;

            DateTime failedUtc;
            // A missing, empty or malformed timestamp means "not in backoff". The clear methods
            // rely on this: they write an empty timestamp or version rather than deleting the
            // value.
            if (!DateTime.TryParseExact(ReadRegistry(utcKey),
                    "yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out failedUtc))
                return false;

            int attempts;
            // An unreadable attempt count falls back to 1, so a valid timestamp still imposes the
            // base delay.
            if (!int.TryParse(ReadRegistry(attemptsKey), out attempts))
                attempts = 1;

            // The delay is measured from the last recorded failure, not from the first one.
            DateTime retryAt = failedUtc + ComputeBackoff(attempts, baseDelay, maxDelay);
            if (DateTime.UtcNow >= retryAt)
                return false;

            remaining = retryAt - DateTime.UtcNow;
            return true;
        }

        private static bool IsInFailureBackoff(Version target, out TimeSpan remaining)
        {
            remaining = TimeSpan.Zero;

            Version lastFailed;
            // Backoff applies only to the version that failed. A manifest offering any other
            // version is tried at once.
            if (!Version.TryParse(ReadRegistry("LASTFAILEDVERSION"), out lastFailed) || lastFailed != target)
                return false;

            return IsInBackoff("LASTFAILEDUTC", "LASTFAILEDATTEMPTS",
                BaseFailureBackoff, MaxFailureBackoff, out remaining);
        }

        private static bool IsInFetchBackoff(out TimeSpan remaining)
        {
            return IsInBackoff("LASTFETCHFAILUTC", "LASTFETCHFAILATTEMPTS",
                BaseFetchBackoff, MaxFetchBackoff, out remaining);
        }

        private static void RecordFetchFailure()
        {
            int attempts = 0;
            int.TryParse(ReadRegistry("LASTFETCHFAILATTEMPTS"), out attempts);
            attempts++;

            // Only the timestamp write decides whether the backoff took effect, because
            // IsInBackoff ignores the count when there is no timestamp.
            bool recorded = WriteRegistry("LASTFETCHFAILUTC", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            WriteRegistry("LASTFETCHFAILATTEMPTS", attempts.ToString(CultureInfo.InvariantCulture));

            // A silently unrecorded failure would retry immediately on every cycle, which
            // is the exception loop this exists to stop.
            if (recorded)
                UpdaterLog.Warn("Recorded a failed manifest read (attempt " + attempts
                                + "). The next check is delayed until the backoff expires.");
            else
                UpdaterLog.Error("Could not record the failed manifest read; the backoff is NOT in effect "
                                 + "and the manifest will be re-fetched on the next cycle. Check that the "
                                 + "updater is running elevated.", null);
        }

        private static void ClearFetchFailureRecord()
        {
            if (string.IsNullOrEmpty(ReadRegistry("LASTFETCHFAILUTC")))
                return;

            WriteRegistry("LASTFETCHFAILUTC", string.Empty);
            WriteRegistry("LASTFETCHFAILATTEMPTS", "0");
        }

        private static void RecordFailure(Version target)
        {
            int attempts = 0;
            Version lastFailed;
            // The count continues only for repeated failures of the same version. A different
            // target starts again at attempt 1.
            if (Version.TryParse(ReadRegistry("LASTFAILEDVERSION"), out lastFailed) && lastFailed == target)
                int.TryParse(ReadRegistry("LASTFAILEDATTEMPTS"), out attempts);

            attempts++;
            WriteRegistry("LASTFAILEDVERSION", target.ToString());
            // As with the fetch record, the timestamp is the value that arms the backoff, so its
            // write result is what gets reported.
            bool recorded = WriteRegistry("LASTFAILEDUTC", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            WriteRegistry("LASTFAILEDATTEMPTS", attempts.ToString(CultureInfo.InvariantCulture));

            // A silently unrecorded failure would retry on every cycle -- exactly the
            // loop this backoff exists to stop -- so say when the record did not persist.
            if (recorded)
                UpdaterLog.Warn("Recorded a failed install of " + target + " (attempt " + attempts
                                + "). It will not be retried until the backoff expires.");
            else
                UpdaterLog.Error("Could not record the failed install of " + target + "; the backoff is NOT in effect "
                                 + "and this version will be retried on the next cycle. Check that the updater is running elevated.", null);
        }

        private static void ClearFailureRecord()
        {
            if (string.IsNullOrEmpty(ReadRegistry("LASTFAILEDVERSION")))
                return;
            WriteRegistry("LASTFAILEDVERSION", string.Empty);
            WriteRegistry("LASTFAILEDATTEMPTS", "0");
        }

        /// <summary>The already-installed build's .msi, for a rollback.</summary>
        private static string FindCachedPackage(Version installed)
        {
            if (installed == null)
                return null;

            // First choice: the exact file this updater installed last, from this installer's
            // own tracking. Independent of the site's install directory and of what the MSI has
            // since done to its own working copies.
            string tracked = ReadRegistry("LASTINSTALLEDPACKAGE");
            Version trackedVersion;
            // The tracked package is trusted only if its recorded version is the one installed now
            // and the file still exists.
            if (Version.TryParse(ReadRegistry("LASTINSTALLEDVERSION"), out trackedVersion)
                && trackedVersion == installed
                && !string.IsNullOrEmpty(tracked) && File.Exists(tracked))
            {
                return tracked;
            }

            // Then the updater's own cache.
            string dir = Path.Combine(UpdaterLog.LogDirectory, "packages");
            // This fallback only matches .msi files. A package cached with another extension is
            // found only through the tracked path above.
            string byVersion = Path.Combine(dir, "BELNERIXServiceSetup-" + installed + ".msi");
            if (File.Exists(byVersion))
                return byVersion;

            return null;
        }

        // ---- registry helpers -----------------------------------------------

        private static string ReadRegistry(string name)
        {
            try
            {
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = hklm.OpenSubKey(RegistryPath))
                {
                    // Missing keys, missing values and non-string values all read as empty, and
                    // read errors do too.
                    string value = key?.GetValue(name) as string;
                    return value == null ? string.Empty : value.Trim();
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        private static bool WriteRegistry(string name, string value)
        {
            try
            {
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = hklm.CreateSubKey(RegistryPath))
                {
                    if (key == null)
                    {
                        UpdaterLog.Warn("Could not open the registry key to record '" + name + "'.");
                        return false;
                    }
                    // Always written as a string, so the backoff counters and versions are parsed
                    // back from text.
                    key.SetValue(name, value, RegistryValueKind.String);
                    return true;
                }
            }
            catch (Exception ex)
            {
                UpdaterLog.Warn("Could not record '" + name + "' in the registry: " + ex.Message);
                return false;
            }
        }
    }
}

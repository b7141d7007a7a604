using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Microsoft.Win32;

namespace QuaveRex
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private const string ServiceName = "QuaveRex";
        private const string EventSource = "TalvoliaBELNERIX";
        private const string KeptKey = "BelnerixServiceKept";
        private const string KeptPathKey = "BelnerixServiceKeptPath";

        private const uint ScManagerConnect = 0x0001;
        private const uint ServiceChangeConfig = 0x0002;
        private const uint ServiceNoChange = 0xFFFFFFFF;

        private IContainer components;
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "OpenSCManager")]
        private static extern IntPtr OpenSCManager(string machineName, string databaseName, uint desiredAccess);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "OpenService")]
        private static extern IntPtr OpenService(IntPtr manager, string serviceName, uint desiredAccess);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "ChangeServiceConfig")]
        private static extern bool ChangeServiceConfig(
            IntPtr service,
            uint serviceType,
            uint startType,
            uint errorControl,
            string binaryPathName,
            string loadOrderGroup,
            IntPtr tagId,
            string dependencies,
            string serviceStartName,
            string password,
            string displayName);

        [DllImport("advapi32.dll", SetLastError = true, EntryPoint = "CloseServiceHandle")]
        private static extern bool CloseServiceHandle(IntPtr handle);

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        // ------------------------------------------------------------------
        // Install / Rollback / Commit / Uninstall
        //
        // The "upgrading" parameter marks an uninstall that is part of an
        // upgrade; the registration is then left in place for the new version.
        // ------------------------------------------------------------------

        public override void Install(IDictionary stateSaver)
        {
            // An upgrade leaves the old service registered: keep it (account,
            // start type and recovery actions) and only point it at the new
            // folder.
            if (ServiceExists())
            {
                // Recorded so Commit and Rollback can tell this install did not register the
                // service and must leave its registration alone, bar the path Rollback restores.
                stateSaver[KeptKey] = true;
                PointServiceAtThisInstall(stateSaver);
                Report(
                    "Kept the existing " + ServiceName + " service and its settings (account, start type, recovery).",
                    EventLogEntryType.Information);
                return;
            }

            // Only a fresh registration reaches here, so the previous account passed in as
            // serviceaccount is reapplied on top of the LocalSystem default.
            base.Install(stateSaver);
            ReapplyPreviousAccount();
        }

        public override void Commit(IDictionary savedState)
        {
            // A kept service was not registered by this install, so there is
            // nothing to commit for it.
            if (WasKept(savedState))
            {
                return;
            }

            base.Commit(savedState);
        }

        public override void Rollback(IDictionary savedState)
        {
            if (WasKept(savedState))
            {
                // The kept registration was pointed at this install's folder; point it back.
                string previousPath = savedState[KeptPathKey] as string;
                if (previousPath != null)
                {
                    try
                    {
                        using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                        using (RegistryKey key = root.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + ServiceName, true))
                        {
                            key?.SetValue("ImagePath", previousPath, RegistryValueKind.ExpandString);
                        }
                    }
                    catch (Exception ex)
                    {
                        Report("Could not restore the path of " + ServiceName + ": " + ex.Message, EventLogEntryType.Warning);
                    }
                }
                return;
            }

            base.Rollback(savedState);
        }

        public override void Uninstall(IDictionary savedState)
        {
            // An upgrade removes the old version right before laying the new one
            // down. The new version keeps the existing registration, so it must
            // not be unregistered here; the service is only stopped.
            if (!string.IsNullOrEmpty(Parameter("upgrading")))
            {
                StopService();
                Report(
                    "Upgrade in progress: left the " + ServiceName + " service registered so it keeps its settings.",
                    EventLogEntryType.Information);
                return;
            }

            // A kept service was registered by an earlier install, so this install's saved state
            // holds nothing of the nested installers; they unregister it from an empty state.
            base.Uninstall(WasKept(savedState) ? null : savedState);
        }

        private static bool WasKept(IDictionary savedState)
        {
            // The kept flag is only ever written as boxed true by Install; a missing or null saved
            // state means this install registered the service itself.
            return savedState != null && savedState.Contains(KeptKey) && Equals(savedState[KeptKey], true);
        }

        private string Parameter(string name)
        {
            // Context is null when the installer is driven without an install context; an absent
            // or blank parameter comes back as an empty string, never null.
            string value = Context != null ? Context.Parameters[name] : null;
            return value == null ? string.Empty : value.Trim();
        }

        private static bool ServiceExists()
        {
            return ServiceController.GetServices()
                .Any(s => string.Equals(s.ServiceName, ServiceName, StringComparison.OrdinalIgnoreCase));
        }

        private static void StopService()
        {
            try
            {
                using (ServiceController controller = new ServiceController(ServiceName))
                {
                    if (controller.Status != ServiceControllerStatus.Stopped
                        && controller.Status != ServiceControllerStatus.StopPending)
                    {
                        controller.Stop();
                    }

                    // Also waits when a stop was already pending; after 60 seconds the timeout
                    // exception lands in the catch and the upgrade goes on with only a warning.
                    controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
                }
            }
            catch (Exception ex)
            {
                Report(
                    "Could not stop " + ServiceName + " before the upgrade: " + ex.Message,
                    EventLogEntryType.Warning);
            }
        }

        // The service keeps its own name and its settings across an upgrade, but its
        // registered binary path would still name the old folder. Point it at THIS
        // install's folder instead, so the settings survive while the code that runs
        // is the current version.
        private void PointServiceAtThisInstall(IDictionary stateSaver)
        {
            string assembly = Parameter("assemblypath");
            if (string.IsNullOrEmpty(assembly))
            {
                // Without CustomActionData there is nothing to point it at:
                // leave the registration exactly as it is.
                return;
            }

            // Quoted so that a folder containing spaces is read by the service control manager as
            // one path rather than a program plus arguments.
            string imagePath = "\"" + assembly + "\"";

            try
            {
                // The 64-bit view is opened explicitly so the Services key is the real one even
                // when this installer runs in a 32-bit process.
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = root.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + ServiceName, true))
                {
                    object current = key == null ? null : key.GetValue("ImagePath");
                    // The stored value may be quoted or padded; stripping both lets a path that
                    // already matches skip the write and the event log entry.
                    string currentPath = ((current as string) ?? string.Empty).Trim().Trim('"');

                    if (key == null || string.Equals(currentPath, assembly, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }

                    // Kept so that Rollback can point the service back at the folder it ran from.
                    stateSaver[KeptPathKey] = key.GetValue("ImagePath", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;

                    // Written as ExpandString, the same kind Windows uses for ImagePath, so
                    // environment-variable references elsewhere in the value keep working.
                    key.SetValue("ImagePath", imagePath, RegistryValueKind.ExpandString);

                    Report(
                        "The install folder changed; " + ServiceName + " now runs " + imagePath + ".",
                        EventLogEntryType.Information);
                }
            }
            catch (Exception ex)
            {
                Report(
                    "Could not update the path of " + ServiceName + ": " + ex.Message,
                    EventLogEntryType.Warning);
            }
        }

        private void ReapplyPreviousAccount()
        {
            string account = Parameter("serviceaccount");
            // LocalSystem is what InitializeComponent registers anyway, so there is nothing to
            // reapply.
            if (string.IsNullOrEmpty(account) || string.Equals(account, "LocalSystem", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Only built-in, virtual and managed accounts work with an empty password; any other
            // account would be rejected or fail at start, so the user is told instead.
            if (!NeedsNoPassword(account))
            {
                Report(
                    "" + ServiceName + " previously ran as '" + account + "'. Windows does not let an " +
                    "installer read a service password, so it now runs as LocalSystem. Set the account " +
                    "again in Services (Log On tab). Upgrades from this version onwards keep it.",
                    EventLogEntryType.Warning);
                return;
            }

            string error;
            if (SetServiceAccount(account, out error))
            {
                Report(
                    "" + ServiceName + " runs as '" + account + "' again, as it did before the upgrade.",
                    EventLogEntryType.Information);
            }
            else
            {
                Report(
                    "" + ServiceName + " previously ran as '" + account + "' but that could not be " +
                    "re-applied (" + error + "), so it now runs as LocalSystem. Set the account again " +
                    "in Services.",
                    EventLogEntryType.Warning);
            }
        }

        private static bool NeedsNoPassword(string account)
        {
            return string.Equals(account, @"NT AUTHORITY\LocalService", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(account, @"NT AUTHORITY\NetworkService", StringComparison.OrdinalIgnoreCase)
                   || account.StartsWith(@"NT SERVICE\", StringComparison.OrdinalIgnoreCase)
                   || account.EndsWith("$", StringComparison.Ordinal);
        }

        private static bool SetServiceAccount(string account, out string error)
        {
            error = null;
            IntPtr manager = IntPtr.Zero;
            IntPtr service = IntPtr.Zero;

            try
            {
                manager = OpenSCManager(null, null, ScManagerConnect);
                if (manager == IntPtr.Zero)
                {
                    error = "OpenSCManager error " + Marshal.GetLastWin32Error();
                    return false;
                }

                service = OpenService(manager, ServiceName, ServiceChangeConfig);
                if (service == IntPtr.Zero)
                {
                    error = "OpenService error " + Marshal.GetLastWin32Error();
                    return false;
                }

                // No change to type / start / path / dependencies; account changed; password cleared.
                bool ok = ChangeServiceConfig(
                    service,
                    ServiceNoChange, ServiceNoChange, ServiceNoChange,
                    null, null, IntPtr.Zero, null,
                    account,
                    string.Empty,
                    null);

                if (!ok)
                {
                    error = "ChangeServiceConfig error " + Marshal.GetLastWin32Error();
                    return false;
                }

                return true;
            }
            finally
            {
                // Handles are closed service first, then manager, and only if they were opened, so
                // an early failure releases exactly what it acquired.
                if (service != IntPtr.Zero) { CloseServiceHandle(service); }
                if (manager != IntPtr.Zero) { CloseServiceHandle(manager); }
            }
        }

        // ------------------------------------------------------------------
        // Writes to this service's own log (Event Viewer > Application >
        // source TalvoliaBELNERIX). Best-effort: it must never fail the install.
        // ------------------------------------------------------------------

        private static void Report(string message, EventLogEntryType type)
        {
            try
            {
                // Creating a source needs administrator rights and is only visible to later
                // writes; any failure here is swallowed so logging can never abort the install.
                if (!EventLog.SourceExists(EventSource))
                {
                    EventLog.CreateEventSource(EventSource, "Application");
                }

                EventLog.WriteEntry(EventSource, message, type);
            }
            catch
            {
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            serviceProcessInstaller1 = new ServiceProcessInstaller();
            serviceInstaller1 = new ServiceInstaller();

            serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            serviceProcessInstaller1.Password = null;
            serviceProcessInstaller1.Username = null;

            serviceInstaller1.Description = "Service to automate BELNERIX synchonization";
            serviceInstaller1.DisplayName = ServiceName;
            serviceInstaller1.ServiceName = ServiceName;
            serviceInstaller1.StartType = ServiceStartMode.Automatic;

            Installers.AddRange(new Installer[]
            {
                serviceProcessInstaller1,
                serviceInstaller1
            });
        }
    }
}

using System;
using System.IO;
using Microsoft.Win32;

namespace BELNERIX.Tests
{
    /// <summary>The registry that the service's classes see when a test calls them in this process.</summary>
    internal static class InProcess
    {
        public const string SetupKey = @"SOFTWARE\Talvolia\BELNERIXServiceSetup";

        static InProcess()
        {
            // Mono reads MONO_REGISTRY_PATH once, at the first registry access of the process.
            string registry = Path.Combine(Path.GetTempPath(), "belnerix-inprocess-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(registry);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
        }

        public static void SetSetup(string name, string value)
        {
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = hklm.CreateSubKey(SetupKey))
            {
                key.SetValue(name, value, RegistryValueKind.String);
            }
        }
    }
}

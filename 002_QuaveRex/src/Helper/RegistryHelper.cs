using Microsoft.Win32;
using QuaveRex.Model;
using System;

namespace QuaveRex.Helper
{
    /// <summary>Reads and writes install parameters under HKLM in the 64-bit
    /// registry view. A write without a declared kind writes a string value.</summary>
    public static class RegistryHelper
    {
        /// <summary>A missing key or value returns default(T) quietly; only a
        /// throw is logged.</summary>
        public static T ReadRegistryKey<T>(string keyName, string path)
        {
            try
            {
                // The 64-bit view makes a 32-bit process read the same keys as a 64-bit one, not
                // the WOW6432Node copies.
                using(RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using(RegistryKey subkey = hklm.OpenSubKey(path))
                {
                    // A missing path gives a null subkey, so the value reads as null and
                    // default(T) is returned without a log row.
                    object value = subkey?.GetValue(keyName);
                    // When the stored value cannot convert to T (for example text into int), the
                    // throw lands in the catch: it is logged and default(T) is returned.
                    return value == null ? default(T) : (T)Convert.ChangeType(value, typeof(T));
                }
            }
            catch(Exception ex)
            {
                SWLogHelper.AddLog((ClientInfo)null, 101, "Failed to read registry value '" + keyName + "' from " + path, DateTime.UtcNow, ex);
                return default(T);
            }
        }

        /// <summary>Creates the subkey as needed and writes the value with the
        /// given kind; false on failure (a throw is logged).</summary>
        public static bool WriteRegistryKey(string keyName, string path, object value,
            RegistryValueKind kind = RegistryValueKind.String)
        {
            try
            {
                using(RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using(RegistryKey subkey = hklm.CreateSubKey(path))
                {
                    if(subkey == null)
                    {
                        return false;
                    }
                    // The kind must fit the value. For example, DWord with a string value throws,
                    // which is logged and returns false.
                    subkey.SetValue(keyName, value, kind);
                    return true;
                }
            }
            catch(Exception ex)
            {
                SWLogHelper.AddLog((ClientInfo)null, 102, "Failed to write registry value '" + keyName + "' to " + path, DateTime.UtcNow, ex);
                return false;
            }
        }
    }
}

using System;
using Microsoft.Win32;

namespace Bramezo.Trip.TripSql.Install
{
    /// <summary>
    /// The registry hives the installer works in.
    /// </summary>
    enum Win32RegHive
    {
        ClassesRoot,
        LocalMachine
    }

    /// <summary>
    /// Reads and writes the 32-bit and the 64-bit view of the registry, whichever view this
    /// process runs in.
    /// </summary>
    static class Win32Registry
    {
        /// <summary>
        /// Returns the value as a string, or null when the key or the value is absent.
        /// </summary>
        public static string GetRegKey32(Win32RegHive hive, string key, string name)
        {
            return GetRegKey(hive, RegistryView.Registry32, key, name);
        }

        public static string GetRegKey64(Win32RegHive hive, string key, string name)
        {
            return GetRegKey(hive, RegistryView.Registry64, key, name);
        }

        /// <summary>
        /// A uint is written as a DWORD, anything else as a string.
        /// </summary>
        public static void SetRegKey32(Win32RegHive hive, string key, bool create, string name, object value)
        {
            SetRegKey(hive, RegistryView.Registry32, key, create, name, value);
        }

        public static void SetRegKey64(Win32RegHive hive, string key, bool create, string name, object value)
        {
            SetRegKey(hive, RegistryView.Registry64, key, create, name, value);
        }

        /// <summary>
        /// Deletes the subkey and everything below it; a subkey that is not there is left alone.
        /// </summary>
        public static void DelRegKey32(Win32RegHive hive, string parentKey, string subKey)
        {
            DelRegKey(hive, RegistryView.Registry32, parentKey, subKey);
        }

        public static void DelRegKey64(Win32RegHive hive, string parentKey, string subKey)
        {
            DelRegKey(hive, RegistryView.Registry64, parentKey, subKey);
        }

        /// <summary>
        /// Returns the names of the subkeys, or null when the key is absent.
        /// </summary>
        public static string[] GetRegSubKeys32(Win32RegHive hive, string key)
        {
            return GetRegSubKeys(hive, RegistryView.Registry32, key);
        }

        public static string[] GetRegSubKeys64(Win32RegHive hive, string key)
        {
            return GetRegSubKeys(hive, RegistryView.Registry64, key);
        }

        private static RegistryKey OpenBaseKey(Win32RegHive hive, RegistryView view)
        {
            return RegistryKey.OpenBaseKey(hive == Win32RegHive.ClassesRoot ? RegistryHive.ClassesRoot : RegistryHive.LocalMachine, view);
        }

        private static string GetRegKey(Win32RegHive hive, RegistryView view, string key, string name)
        {
            using (RegistryKey baseKey = OpenBaseKey(hive, view))
            using (RegistryKey regKey = baseKey.OpenSubKey(key))
            {
                object value = regKey == null ? null : regKey.GetValue(name);
                return value == null ? null : value.ToString();
            }
        }

        private static void SetRegKey(Win32RegHive hive, RegistryView view, string key, bool create, string name, object value)
        {
            using (RegistryKey baseKey = OpenBaseKey(hive, view))
            using (RegistryKey regKey = create ? baseKey.CreateSubKey(key) : baseKey.OpenSubKey(key, true))
            {
                if (value is uint)
                    regKey.SetValue(name, unchecked((int)(uint)value), RegistryValueKind.DWord);
                else
                    regKey.SetValue(name, value.ToString(), RegistryValueKind.String);
            }
        }

        private static void DelRegKey(Win32RegHive hive, RegistryView view, string parentKey, string subKey)
        {
            using (RegistryKey baseKey = OpenBaseKey(hive, view))
            using (RegistryKey regKey = baseKey.OpenSubKey(parentKey, true))
            {
                if (regKey != null)
                    regKey.DeleteSubKeyTree(subKey, false);
            }
        }

        private static string[] GetRegSubKeys(Win32RegHive hive, RegistryView view, string key)
        {
            using (RegistryKey baseKey = OpenBaseKey(hive, view))
            using (RegistryKey regKey = baseKey.OpenSubKey(key))
            {
                return regKey == null ? null : regKey.GetSubKeyNames();
            }
        }
    }
}

/*
 * Stores program settings as values under one registry key in the current user's hive, opened or
 * created once when the class is first used. In a name, each backslash-separated segment before
 * the last is a subkey, created if absent and closed after use, and the last is the value name.
 * Get writes the default back when a value is missing, so reading a setting also creates it.
 */
using System;
using Microsoft.Win32;

namespace BelmeVo
{
    public static class Settings
    {
        private static readonly object locker = new object();
        private static readonly RegistryKey Key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Corsair\\BelmeVo");

        public static void ClearDeviceTree()
        {
            try
            {
                // Removes the Devices subkey with every saved device; errors such as a missing
                // subkey are ignored.
                Key.DeleteSubKeyTree("Devices");
            }
            catch
            {

            }
        }

        public static void Set(String name, object value)
        {
            // value must not be null, because GetType is called on it.
            Type t = value.GetType();

            RegistryKey registry = Key;

            while (name.Contains("\\"))
            {
                int i = name.IndexOf('\\');
                string key = name.Substring(0, i);
                name = name.Substring(i + 1);

                RegistryKey parent = registry;
                registry = registry.CreateSubKey(key);
                // The shared root Key is never closed; only subkeys opened here are.
                if (parent != Key) parent.Close();
            }

            if (t == typeof(String))
            {
                lock (locker)
                {
                    registry.SetValue(name, value);
                }
            }
            else
            {
                lock (locker)
                {
                    // Non-string values are stored as ToString text in the current culture's
                    // format, which the double Get parses back with the same culture.
                    registry.SetValue(name, value.ToString());
                }
            }
            if (registry != Key) registry.Close();
        }
        
        public static void Unset(string name)
        {
            RegistryKey registry = Key;

            while (name.Contains("\\"))
            {
                int i = name.IndexOf('\\');
                string key = name.Substring(0, i);
                name = name.Substring(i + 1);

                RegistryKey parent = registry;
                // CreateSubKey opens or creates, so unsetting under a missing path creates the
                // empty subkeys.
                registry = registry.CreateSubKey(key);
                if (parent != Key) parent.Close();
            }

            // Passing false makes a missing value a no-op instead of an error.
            registry.DeleteValue(name, false);
            if (registry != Key) registry.Close();
        }

        public static String Get(String name, String def = "")
        {
            String result = def;
            RegistryKey registry = Key;

            while (name.Contains("\\"))
            {
                int i = name.IndexOf('\\');
                string key = name.Substring(0, i);
                name = name.Substring(i + 1);

                RegistryKey parent = registry;
                registry = registry.CreateSubKey(key);
                if (parent != Key) parent.Close();
            }

            lock (locker)
            {
                // A missing value is written as def and def is returned; an existing value is cast
                // to string, so a non-string registry value would throw.
                if (registry.GetValue(name) == null)
                {
                    registry.SetValue(name, def);
                }
                else
                {
                    result = (string)registry.GetValue(name, def);
                }
            }
            if (registry != Key) registry.Close();
            return result;
        }

        public static double Get(String name, double def = 0.0)
        {
            // Goes through the string overload, so a missing value is stored as def's text;
            // unparsable text gives def, e.g. abc with def 2.5 returns 2.5.
            String result = Get(name, def.ToString());

            double parsed = def;

            if (!double.TryParse(result, out parsed))
            {
                parsed = def;
            }

            return parsed;
        }
    }
}

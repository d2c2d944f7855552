/*
 * Reads and writes typed values under HKEY_LOCAL_MACHINE. Reads return the default when the key or
 * value is missing or of another type.
 */
using Microsoft.Win32;

namespace Obrotro.UpdateServices.UpdateAgent
{
    internal static class RegistryConfiguration
    {
        public static T GetSetting<T>(string keyName, string valueName, T defValue)
        {
            var subKey = Registry.LocalMachine.OpenSubKey(keyName);
            if (subKey != null)
            {
                object value = subKey.GetValue(valueName);
                subKey.Close();
                // The test needs an exact runtime type match: a DWORD comes back as int, so
                // GetSetting<long> returns defValue.
                if (value is T)
                {
                    return (T)value;
                }
            }
            return defValue;
        }
        public static void SetSetting<T>(string keyName, string valueName, T value)
        {
            // Opens the key for writing, or creates it if missing; SetValue picks the registry
            // kind from the runtime type of value.
            using (var subKey = Registry.LocalMachine.CreateSubKey(keyName, true))
            {
                subKey.SetValue(valueName, value);
            }
        }
    }
}

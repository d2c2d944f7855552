using System;
using Obrotro.UpdateServices.UpdateAgent.Model;
using Microsoft.Win32;

namespace Obrotro.UpdateServices.UpdateAgent
{
    static class VersionHelper
    {
        /// <summary>
        /// Gets the string registry key value setting.
        /// </summary>
        /// <param name="keyName">Name of the key.</param>
        /// <param name="valueName">Name of the value.</param>
        /// <returns></returns>
        public static string GetStringRegistryKeyValue(string keyName, string valueName)
        {
            using (RegistryKey setupKey = Registry.LocalMachine.OpenSubKey(keyName, false))
            {
                // Throws NullReferenceException when the key does not exist, and
                // InvalidCastException for a non-string value. Unlike GetRegistryKeyValue, there
                // is no fallback.
                return (string)setupKey.GetValue(valueName);
            }
        }

        /// <summary>
        /// Gets any supported type registry key value. If key/value can not be accessed, 
        /// or key/value/type is not matched, return defaultValue instead.
        /// </summary>
        /// <typeparam name="T">Type of the value.</typeparam>
        /// <param name="keyName">Name of the key.</param>
        /// <param name="valueName">Name of the value.</param>
        /// <param name="defaultValue">Default value to fallback</param>
        /// <returns>Value under the specified key of specified type</returns>
        public static T GetRegistryKeyValue<T>(string keyName, string valueName, T defaultValue)
        {
            try
            {
                // Registry.GetValue returns null when the key is missing, and defaultValue when
                // only the value is missing. The ?? covers the first case, and the cast throws for
                // a type mismatch, which the catch handles.
                return (T)(Registry.GetValue(keyName, valueName, defaultValue) ?? defaultValue);
            }
            catch (Exception ex)
            {
                CustomLogger.TraceError("Error fetching registry root "+keyName+" , value name "+ valueName + "  : " + ex.Message + " " + ex.StackTrace);
                // Registry value type is not as expected, or not exists. 
                // return default value.
                return defaultValue;
            }
        }

    }
}

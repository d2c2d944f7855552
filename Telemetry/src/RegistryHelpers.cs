/*
 * Reads, writes and deletes registry values addressed by one string of the form
 * HIVE:subkey[value]. Each public method builds a RegistryPathParser, which splits the string with
 * one regular expression and maps the hive name to Registry.LocalMachine or Registry.CurrentUser;
 * the method then opens the subkey, acts on it and disposes it. Reads on a missing key return the
 * supplied default, and typed reads cast the stored object, throwing on a kind mismatch. Two
 * writes go through settable static delegates that can be replaced.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Telemetry
{
    /// <summary>
    /// A helper class to wrap access to the commonly used registry values.
    /// A path should be of the form:
    /// 
    ///   "{HIVE}:{PATH}[{VALUE}]"
    ///   
    /// Where {HIVE} = {HKLM, HKCU} and {VALUE} is optional. If {VALUE} is omitted, the default
    /// value of the key is used.
    /// 
    /// NOTE: On deliberate choice of API design here --
    ///       This class could have been setup so that a "RegistryPath" type was made to work like:
    ///          new RegistryPath("{HIVE}:{PATH},[{VALUE}]").Set(value);
    ///       Instead what this gives is a simpler solution by providing:
    ///          RegistryHelpers.Set("{HIVE}:{PATH},[{VALUE}]", value);
    ///       It might be nice to eventually decompose into a "parser" so that the path based
    ///       construct still exists, but internally uses cached RegistryKeys. Then we
    ///       could provide the functionality for both designs.
    /// </summary>
    public static class RegistryHelpers
    {
        #region Path declarations
        /// <summary>
        /// The bracketless entries address a key, for IsRegistryPathExist or the key's default
        /// value; the bracketed ones name a value.
        /// </summary>
        public const string TelemetryPolicyRegistryPath = "HKLM:SOFTWARE\\Policies\\Obrotro\\AOT";
        /// <summary>
        /// Has no hive prefix, so it suits DeleteHKLMValue or Registry.LocalMachine directly, not
        /// the parser-based methods.
        /// </summary>
        public const string TelemetryPolicyRegistryParentPath = "SOFTWARE\\Policies\\Obrotro";
        public const string TelemetryPolicyRegistryAOTEnableFlag = @"HKLM:SOFTWARE\Policies\Obrotro\AOT[EnableAotDataCollection]";
        public const string TelemetryPolicyRegistryAOTLogServer = @"HKLM:SOFTWARE\Policies\Obrotro\AOT[AotDataStoreEndpoint]";
        public const string TelemetryLocalRegistryPath = "HKLM:SOFTWARE\\Obrotro\\Telemetry\\AOT";
        public const string TelemetryLocalRegistryAOTEnableFlag = @"HKLM:SOFTWARE\Obrotro\Telemetry\AOT[EnableAotDataCollection]";
        public const string TelemetryLocalRegistryAOTLogServer = @"HKLM:SOFTWARE\Obrotro\Telemetry\AOT[AotDataStoreEndpoint]";
        public const string TelemetryLocalRegistryAOTRole = @"HKLM:SOFTWARE\Obrotro\Telemetry\AOT[Role]";
        #endregion

        #region Public methods
        /// <summary>
        /// Checks only that the subkey opens for reading; any bracketed value name is ignored.
        /// </summary>
        public static bool IsRegistryPathExist(string path)
        {
            RegistryPathParser p = new RegistryPathParser(path);
            using (var key = p.Hive.OpenSubKey(p.Path))
            {
                return key != null;
            }
        }

        /// <summary>
        /// True only when the key exists and holds the named value; with no brackets it tests the
        /// key's default value.
        /// </summary>
        public static bool IsRegistryKeyExist(string path)
        {
            RegistryPathParser p = new RegistryPathParser(path);
            using (var key = p.Hive.OpenSubKey(p.Path))
            {
                if (key == null)
                {
                    return false;
                }
                return key.GetValue(p.ValueName) != null;
            }
        }

      public static T Get<T>(string path, T @default)
      {
         RegistryPathParser p = new RegistryPathParser(path);
         using (var key = p.Hive.OpenSubKey(p.Path))
         {
            if (key == null)
            {
               return @default;
            }
            // GetValue returns @default when the value is absent; the cast throws
            // InvalidCastException when the stored kind does not match T, for example a DWORD read
            // as string.
            return (T)key.GetValue(p.ValueName, @default);
         }
      }

      public static void Set<T>(string path, T value)
        {
            RegistryPathParser p = new RegistryPathParser(path);
            using (var key = p.Hive.OpenSubKey(p.Path, writable: true))
            {
                key.SetValue(p.ValueName, value);
            }
        }

        public static void ForceSet<T>(string path, T value)
        {
            RegistryPathParser p = new RegistryPathParser(path);
            // When the subkey is missing, CreateSubKey creates it, including any missing parent
            // keys, before the value is set.
            using (var key = p.Hive.OpenSubKey(p.Path, writable: true))
            {
                (key ?? p.Hive.CreateSubKey(p.Path)).SetValue(p.ValueName, value);
            }
        }

        /// <summary>
        /// A missing key or value gives default(T): null for strings, 0 for GetInt.
        /// </summary>
        public static T Get<T>(string path)
        {
            return Get<T>(path, default(T));
        }

        public static string GetString(string path)
        {
            // Any failure, including a cast mismatch or a path the pattern cannot match, returns
            // null instead of throwing; the two-argument overload does not catch.
            try
            {
                return Get<string>(path);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static string GetString(string path, string @default)
        {
            return Get<string>(path, @default);
        }

        public static void SetString(string path, string value)
        {
            Set(path, value);
        }

        /// <summary>
        /// Returns false on any exception, for example when the process cannot write to HKLM.
        /// </summary>
        public static bool ForceSetString(string path, string value)
        {
            try
            {
                ForceSet(path, value);
                return true;
            }
            catch
            {
                return false;
            }            
        }

        internal static string GetStringIndirect(string path)
        {
            // The first read yields another registry path, which is then read; if it is missing,
            // GetString(null) fails inside its try and returns null.
            return GetString(GetString(path));
        }

        public static int GetInt(string path)
        {
            return Get<int>(path);
        }

        public static void SetBinArray(string path, byte[] value)
        {
            RegistryPathParser p = new RegistryPathParser(path);
            using (var key = p.Hive.OpenSubKey(p.Path, writable: true))
            {
                RegistryKeySetBinaryValueAction(key, p.ValueName, value);
            }
        }

        /// <summary>
        /// Replacing this delegate changes how every SetBinArray call writes; the default stores
        /// the bytes as REG_BINARY.
        /// </summary>
        public static Action<RegistryKey, string, byte[]> RegistryKeySetBinaryValueAction { get; set; } =
                   (key, valueName, value) =>
                   {
                       key.SetValue(valueName, value, RegistryValueKind.Binary);
                   };       

        public static byte[] GetBinArray(string path, byte[] @default = null)
        {
            RegistryPathParser p = new RegistryPathParser(path);
            using (var key = p.Hive.OpenSubKey(p.Path))
            {
                if (key == null)
                {
                    return @default;
                }
                return (byte[])key.GetValue(p.ValueName, @default);
            }
        }

        public static void DeleteValue(string path, bool throwOnMissingValue)
        {
            RegistryPathParser p = new RegistryPathParser(path);
            using (var key = p.Hive.OpenSubKey(p.Path, writable: true))
            {
                if (key == null)
                {
                    return;
                }

                // A missing key returns silently whatever the flag; throwOnMissingValue only
                // governs a missing value on an existing key.
                key.DeleteValue(p.ValueName, throwOnMissingValue);
            }
        }

        /// <summary>
        /// Takes a bare subkey path under HKLM, not the HIVE:path[value] form, and calls the
        /// delegate only when the value is present.
        /// </summary>
        public static void DeleteHKLMValue(string path, string valueName)
        {
            var key = Registry.LocalMachine.OpenSubKey(path, true);
            if (key != null && key.GetValue(valueName) != null)
            {
                RegistryKeyDeleteValueAction(key, valueName);
            }
        }

        /// <summary>
        /// Replacing this delegate changes how DeleteHKLMValue removes a value.
        /// </summary>
        public static Action<RegistryKey, string> RegistryKeyDeleteValueAction { get; set; } =
           (key, valueName) =>
           {
               key.DeleteValue(valueName);
           };

      public static string[] GetMultiString(string path, string[] @default = null)
      {
         RegistryPathParser p = new RegistryPathParser(path);
         using (var key = p.Hive.OpenSubKey(p.Path))
         {
            if (key == null)
            {
               return @default;
            }
            // A value stored as a kind other than a string array makes this cast throw
            // InvalidCastException.
            return (string[])key.GetValue(p.ValueName, @default);
         }
      }
      #endregion

      #region Helper Classes
      private class RegistryPathParser
        {
            readonly Match _match;
            static Dictionary<string, RegistryKey> _hiveMap;
            static Regex _parser;

            /// <summary>
            /// Matching happens once here; Hive, Path and ValueName read the groups on each access.
            /// </summary>
            internal RegistryPathParser(string path)
            {
                _match = _parser.Match(path); 
            }

            /// <summary>
            /// Shared by all instances; the dictionary ignores case, but the pattern's [A-Z]+ only
            /// matches uppercase hive letters.
            /// </summary>
            static RegistryPathParser()
            {
                _hiveMap = new Dictionary<string, RegistryKey>(StringComparer.OrdinalIgnoreCase);
                // Example: HKLM:SOFTWARE\A\B[Role] gives hive HKLM, path SOFTWARE\A\B and name
                // Role; without brackets the name is empty, which addresses the key's default
                // value.
                _parser = new Regex(@"(?<hive>[A-Z]+)\:(?<path>[^\[]+)(\[(?<name>.*)\])?");
                _hiveMap.Add("HKLM", Registry.LocalMachine);
                _hiveMap.Add("HKCU", Registry.CurrentUser);
            }


            /// <summary>
            /// HKLM or HKCU
            /// </summary>
            internal RegistryKey Hive
            {
                // A path the pattern does not match leaves the hive group empty, so this lookup
                // throws KeyNotFoundException; so does any hive other than HKLM or HKCU.
                get { return _hiveMap[_match.Groups["hive"].Value]; }
            }


            // internal subkey:
            internal string Path
            {
                get { return _match.Groups["path"].Value; }
            }


            // The name of the value associated with subkey Path
            internal string ValueName
            {
                get { return _match.Groups["name"].Value; }
            } 
        }
        #endregion
    }
}

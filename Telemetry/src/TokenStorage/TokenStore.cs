/*
 * Keeps telemetry tokens in the registry under two hives. The upload grant token and the upload
 * token are plain strings under HKLM; the Scout token and its type are under HKCU, where the token
 * is encrypted with DPAPI for the current user. Each accessor opens its key through EnsureTokenKey
 * or EnsureScoutTokenKey, which create the key on first use, and disposes the key before
 * returning. GetUploadTokenPromoteIfNecessaryAsync links the two HKLM values by trading a stored
 * grant for an upload token through CisClient. Reading a missing string value returns null, except
 * for ScoutToken, which returns an empty string.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using Telemetry.Communication;
using System.Threading.Tasks;
using Microsoft.Win32;
using System;

namespace Telemetry.TokenStorage
{
    // Why two different registry paths to store UploadToken?
    // Uploads are performed by the TelemetryService which is a local service and thus has a different registry
    // space as the ScoutApp which is a normal user application and thus using the currentUser
    public static class TokenStore
    {
        const string SoftwareObrotroTelemetryTokensName = @"Software\Obrotro\Telemetry\Tokens";
        const string ScoutTokensName = @"Software\Obrotro\Telemetry\Scout\Tokens";

        const string UploadGrantTokenName = "UploadGrantToken";
        const string UploadTokenName = "UploadToken";
        const string ScoutUploadTokenName = "ScoutUploadToken";
        const string ScoutTokenTypeName = "ScoutTokenType";

        public static string UploadGrantToken
        {
            // RegistryKey.SetValue rejects null, so clearing the value goes through
            // DeleteUploadGrantToken instead.
            set
            {
                using (var tokenKey = EnsureTokenKey(true))
                {
                    tokenKey.SetValue(UploadGrantTokenName, value);
                }
            }

            get
            {
                using (var tokenKey = EnsureTokenKey (false))
                {
                    return (string)tokenKey.GetValue(UploadGrantTokenName);
                }
            }
        }

        public static string UploadToken
        {
            // Same as the grant setter: null is rejected by SetValue, and DeleteUploadToken
            // removes the value.
            set
            {
                using (var tokenKey = EnsureTokenKey (true))
                {
                    tokenKey.SetValue(UploadTokenName, value);
                }
            }

            get
            {
                using (var tokenKey = EnsureTokenKey(false))
                {
                    return (string)tokenKey.GetValue(UploadTokenName);
                }
            }
        }

        public static string ScoutToken
        {
            get
            {
                using (var scoutTokenKey = EnsureScoutTokenKey(false))
                {
                    var data = scoutTokenKey.GetValue(ScoutUploadTokenName) as byte[];
                    // A missing value reads as an empty token.
                    if (data == null)
                    {
                        return string.Empty;
                    }
                    // Unprotect succeeds only for the same Windows user who protected the bytes,
                    // because both calls use CurrentUser scope and no extra entropy.
                    var unprotectedToken = System.Security.Cryptography.ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
                    return System.Text.Encoding.UTF8.GetString(unprotectedToken);
                }
            }

            set
            {
                using (var scoutTokenKey = EnsureScoutTokenKey (true))
                {

                    // A null or empty value removes the stored bytes, so the getter then returns
                    // an empty string and ScoutTokenExists becomes false; storing "" therefore
                    // reads back as "".
                    if (string.IsNullOrEmpty(value))
                    {
                        // With the false flag, DeleteValue does nothing if the value does not exist.
                        scoutTokenKey.DeleteValue(ScoutUploadTokenName, false);
                    }
                    else
                    {
                        // The token is stored as DPAPI-protected UTF-8 bytes, a binary registry
                        // value, not as readable text.
                        byte[] tokenBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
                        scoutTokenKey.SetValue(ScoutUploadTokenName, tokenBytes);
                    }
                }
            }
        }

        public static bool ScoutTokenExists
        {
            get
            {
                using (var scoutTokenKey = EnsureScoutTokenKey(false))
                {
                    return scoutTokenKey.GetValue(ScoutUploadTokenName) != null;
                }
            }
        }

        public static int ScoutTokenType
        {
            get
            {
                using (var scoutTokenKey = EnsureScoutTokenKey(false))
                {
                    // A missing value reads as 0 through the default argument. The setter stores
                    // an int, so the cast holds for any value written through this class.
                    object tempVal = scoutTokenKey.GetValue(ScoutTokenTypeName, 0);
                    return (int)tempVal;
                }
            }

            set
            {
                using (var scoutTokenKey = EnsureScoutTokenKey(true))
                {
                    scoutTokenKey.SetValue(ScoutTokenTypeName, value);
                }
            }
        }

        public static void DeleteUploadGrantToken()
        {
            // The key is opened writable and created if absent, so this call can create an empty
            // key even when there was nothing to delete.
            using (var tokenKey = EnsureTokenKey (true))
            {
                tokenKey.DeleteValue(UploadGrantTokenName, false);
            }
        }

        public static void DeleteUploadToken()
        {
            using (var tokenKey = EnsureTokenKey (true))
            {
                tokenKey.DeleteValue(UploadTokenName, false);
            }
        }

        public static bool UploadGrantTokenExists
        {
            get
            {
                using (var tokenKey = EnsureTokenKey (false))
                {
                    return tokenKey.GetValue(UploadGrantTokenName) != null;
                }
            }
        }

        public static bool UploadTokenExists
        {
            get
            {
                using (var tokenKey = EnsureTokenKey (false))
                {
                    return tokenKey.GetValue(UploadTokenName) != null;
                }
            }
        }

        /// <summary>
        /// Exchanges a grant token for an upload token once and keeps the result. The grant is
        /// deleted only after the new token is saved, so a failed save keeps the grant.
        /// </summary>
        public static async Task<string> GetUploadTokenPromoteIfNecessaryAsync()
        {
            // Promotion runs only when there is no upload token yet and a grant exists. Otherwise
            // the stored upload token is returned unchanged, or null if neither exists. If
            // GetUploadTokenAsync throws, nothing is written and the grant remains for the next
            // call.
            if (!UploadTokenExists && UploadGrantTokenExists)
            {
                var client = new CisClient(null, null, false);
                var uploadToken = await client.GetUploadTokenAsync(UploadGrantToken);
                UploadToken = uploadToken;
                DeleteUploadGrantToken();
            }

            return UploadToken;
        }

        static RegistryKey EnsureTokenKey(bool writeable)
        {
            var tokenKey = Registry.LocalMachine.OpenSubKey(SoftwareObrotroTelemetryTokensName, writeable);
            // An existing key is returned directly, opened with the access the caller requested.
            if (tokenKey != null) 
            {
                return tokenKey;
            }

            // Mono has no registry ACLs (nor the service account), so there the key is made without them.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                tokenKey = Registry.LocalMachine.CreateSubKey(SoftwareObrotroTelemetryTokensName);
            }
            else
            {
                // On Windows the key is created with the ACL from CreateRegistrySecurity. That ACL
                // is applied only at creation, so a key that already exists keeps its current
                // rights.
                var tokenKeySecurity = CreateRegistrySecurity();
                tokenKey = Registry.LocalMachine.CreateSubKey(SoftwareObrotroTelemetryTokensName ,RegistryKeyPermissionCheck.Default, tokenKeySecurity);
            }
            // A writable request gets the freshly created key, which CreateSubKey returns with
            // write access.
            if (writeable) 
            {
                return tokenKey;
            }
            if (null == tokenKey)
            {
                throw new System.InvalidOperationException();
            }
            // For a read request the newly created key is closed and reopened read-only, so the
            // caller gets the access it asked for.
            tokenKey.Close();
            return Registry.LocalMachine.OpenSubKey(SoftwareObrotroTelemetryTokensName);
        }

        /// <summary>
        /// Follows the same open-or-create pattern as EnsureTokenKey, but under HKCU and with
        /// default rights, because this key belongs to the current user.
        /// </summary>
        static RegistryKey EnsureScoutTokenKey(bool writeable)
        {
            var scoutTokenKey = Registry.CurrentUser.OpenSubKey(ScoutTokensName, writeable);
            if (scoutTokenKey != null) 
            {
                return scoutTokenKey;
            }

            scoutTokenKey = Registry.CurrentUser.CreateSubKey(ScoutTokensName);
            if (writeable)
            {
                return scoutTokenKey;
            }
            if (null == scoutTokenKey)
            {
                throw new System.InvalidOperationException();
            }
            scoutTokenKey.Close();
            return Registry.CurrentUser.OpenSubKey(ScoutTokensName);
        }

        static RegistrySecurity CreateRegistrySecurity()
        {
            // since these tokens are global and will be shared across multiple telemetry service instances they need to allow 
            // writing as user NT SERVICE\ObrotroTelemetryService
            // to deal with non server installations, it's also necessary to allow this for SYSTEM and for ADMINISTRATORS so they don't get locked out 
            var registrySecurity = new RegistrySecurity();

            var writeRule = new RegistryAccessRule(@"NT SERVICE\ObrotroTelemetryService", RegistryRights.FullControl, AccessControlType.Allow);
            registrySecurity.AddAccessRule(writeRule);

            // "SY" and "BA" are SDDL aliases for LocalSystem and the built-in Administrators
            // group.
            var id = new SecurityIdentifier("SY");
            var sysAccessRule = new RegistryAccessRule (id, RegistryRights.FullControl, AccessControlType.Allow);
            registrySecurity.AddAccessRule(sysAccessRule);

            var admId = new SecurityIdentifier("BA");
            // Administrators get only Delete, which is enough to remove the key but not to read or
            // write the tokens.
            var admAccessRule = new RegistryAccessRule (admId, RegistryRights.Delete, AccessControlType.Allow);
            registrySecurity.AddAccessRule(admAccessRule);

            // Protecting the ACL and discarding inherited rules leaves exactly these three
            // entries, so rights from parent keys do not reach the tokens.
            registrySecurity.SetAccessRuleProtection (true, false);

            return registrySecurity;
        }
    }
}

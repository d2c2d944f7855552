using System.Security.Cryptography;
using System.Text;

namespace Obrotro.Xaxd.CdfCapture.Service.CaptureSessions
{
    /// <summary>
    /// Stands in for System.Security.Cryptography.DpapiDataProtector, which Mono's System.Security
    /// lacks (any method naming it fails to load). Same contract over ProtectedData: machine
    /// scope, the application name and purposes as the entropy.
    /// </summary>
    public sealed class DpapiDataProtector
    {
        private readonly byte[] _entropy;

        public DpapiDataProtector(string applicationName, string primaryPurpose, params string[] specificPurpose)
        {
            _entropy = Encoding.UTF8.GetBytes(applicationName + "." + primaryPurpose + "." + string.Join(".", specificPurpose ?? new string[0]));
        }

        public byte[] Protect(byte[] userData) => ProtectedData.Protect(userData, _entropy, DataProtectionScope.LocalMachine);

        public byte[] Unprotect(byte[] encryptedData) => ProtectedData.Unprotect(encryptedData, _entropy, DataProtectionScope.LocalMachine);
    }
}

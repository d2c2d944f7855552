/*
 * Records the current Windows identity, then has ACLChecker decide access into Allowed;
 * FillWindowIdentity must run first, as PipeServer does while impersonating the client.
 */
using System.Security.Principal;

namespace Telemetry.NamedPipeWrapper
{
    public class ClientInfo
    {
        public bool Allowed;
        WindowsIdentity currentWindowIdentity;

        public void FillWindowIdentity()
        {
            currentWindowIdentity = WindowsIdentity.GetCurrent();
        }

        public void Check()
        {
            var checker = new ACLChecker();
            Allowed = checker.AllowAccess(currentWindowIdentity);
        }
    }
}

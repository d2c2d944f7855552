using System.Security.Principal;

namespace Telemetry
{
    /// <summary>
    /// Only administrators and the system account may read AOT traces or use the service pipe.
    /// </summary>
    public class ACLChecker
    {
        public bool AllowAccess(WindowsIdentity identity)
        {
            if (identity == null)
            {
                return false;
            }
            return identity.IsSystem || new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}

namespace Telemetry.HeaderGeneration
{
    using System;
    using System.ComponentModel.Composition;
    using System.Net;
    using System.Runtime.InteropServices;
    using System.Text;

    [Export(typeof(IHeaderProvider))]
    public class EnvironmentHeaderProvider : IHeaderProvider
    {
        public bool GetIsRolePresent() => true;
        public void PopulateHeader(Header header, PackageContext context)
        {
            var hostname = Dns.GetHostName();
            header.Add("Environment.MachineName", hostname);
            // Resolving "localhost" yields the machine's fully qualified name.
            header.Add("Environment.Fqdn", Dns.GetHostEntry("localhost").HostName);

            var computerIdentifier = "";
            // The bare host name resolves to the local machine account. The host name with "$"
            // appended resolves to the computer's domain account. Each header is added only if its
            // lookup succeeds.
            if (Utility.TryGetSid(hostname, out computerIdentifier))
                header.Add("Environment.LocalSid", computerIdentifier);

            if (Utility.TryGetSid(hostname+"$", out computerIdentifier))
                header.Add("Environment.DomainSid", computerIdentifier);
        }
    }

    internal class Utility
    {
        private enum SID_NAME_USE : int
        {
            SidTypeUser = 1,
            SidTypeGroup = 2,
            SidTypeDomain = 3,
            SidTypeAlias = 4,
            SidTypeWellKnownGroup = 5,
            SidTypeDeletedAccount = 6,
            SidTypeInvalid = 7,
            SidTypeUnknown = 8,
            SidTypeComputer = 9
        }

        private const int NO_ERROR = 0;
        private const int ERROR_INSUFFICIENT_BUFFER = 122;
        private const int ERROR_INVALID_FLAGS = 1004;

        /// <summary>
        /// The LookupAccountName function retrieves the security identifier (SID) for an account and the name of the domain on
        /// which the account was found.LookupAccountName also retrieves the SidType and name of the domain on which the account
        /// was found. The LookupAccountName is a standard method for getting the SID for either local or remote accounts or for
        /// accounts on a computer that has not joined a domain.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool LookupAccountName(
            string lpSystemName,
            string lpAccountName,
            [MarshalAs(UnmanagedType.LPArray)] Byte[] Sid,
            ref UInt32 cbSid,
            StringBuilder ReferencedDomainName,
            ref UInt32 cchReferencedDomainName,
            out SID_NAME_USE peUse);

        /// <summary>
        /// This function converts a binary security identifier (SID) to a string format suitable for display, storage, or transmission.
        /// </summary>
        [DllImport("advapi32", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool ConvertSidToStringSid([MarshalAs(UnmanagedType.LPArray)] Byte[] pSID, out IntPtr ptrSid);

        /// <summary>
        /// Release memory
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr hMem);

        /// <summary>
        /// Try lookup the account name sid.
        /// </summary>
        /// <param name="accountName">The account name to look up.</param>
        /// <param name="sidString">The SID in string form, or empty on failure.</param>
        /// <returns>True if the SID was found.</returns>
        public static bool TryGetSid(string accountName, out string sidString)
        {
            // Two-call pattern. The first call, with a null SID buffer and zero length, fails and
            // reports the sizes needed. The second call uses buffers of those sizes.
            Byte[] sid = null;
            UInt32 sidLength = 0;
            var sb = new StringBuilder();
            UInt32 cbReferencedDomainName = (uint)sb.Capacity;
            SID_NAME_USE sidUse;

            Int32 error = NO_ERROR;

            if (!LookupAccountName(null, accountName, sid, ref sidLength, sb, ref cbReferencedDomainName, out sidUse))
            {
                // Retrieve error
                error = Marshal.GetLastWin32Error();

                // Both error codes are treated as the size-reporting failure. Any other error
                // skips straight to the failure result.
                if (error == ERROR_INSUFFICIENT_BUFFER || error == ERROR_INVALID_FLAGS)
                {
                    sid = new Byte[sidLength];
                    // cbReferencedDomainName is a character count, which matches StringBuilder
                    // capacity.
                    sb.EnsureCapacity((int)cbReferencedDomainName);

                    error = NO_ERROR;

                    if (!LookupAccountName(null, accountName, sid, ref sidLength, sb, ref cbReferencedDomainName, out sidUse))
                    {
                        // Retrieve error
                        error = Marshal.GetLastWin32Error();
                    }
                }
            }

            if (error == NO_ERROR)
            {
                // Convert the SID to a string
                IntPtr ptrSid;

                // The returned string is allocated by the system. It is copied first, then freed
                // with LocalFree.
                if (!ConvertSidToStringSid(sid, out ptrSid))
                {
                    // Retrieve error
                    error = Marshal.GetLastWin32Error();
                }
                else
                {
                    // Convert result
                    sidString = Marshal.PtrToStringAuto(ptrSid);

                    // Free memory
                    LocalFree(ptrSid);

                    return true;
                }
            }

            // On any failure the out value is an empty string, never null.
            sidString = string.Empty;
            return false;
        }

    }
}

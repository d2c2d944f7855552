using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Obrotro.GroupPolicy.Utilities;

/// <summary>
/// The advapi32 account and SID functions. They exist only on Windows; elsewhere each call throws
/// DllNotFoundException.
/// </summary>
internal static class NativeMethods
{
    [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    internal static extern bool LookupAccountSid(string lpSystemName, byte[] sid, StringBuilder lpName, ref int cchName, StringBuilder lpReferencedDomainName, ref int cchReferencedDomainName, out int peUse);

    [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    internal static extern bool LookupAccountName(string lpSystemName, string lpAccountName, byte[] sid, ref int cbSid, StringBuilder referencedDomainName, ref int cchReferencedDomainName, out int peUse);

    /// <summary>
    /// The SID buffer is allocated by Windows (LocalAlloc); free it with Marshal.FreeHGlobal.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    internal static extern bool ConvertStringSidToSid(string stringSid, out IntPtr sid);

    [DllImport("advapi32.dll", SetLastError = true)]
    internal static extern int GetLengthSid(IntPtr sid);

    /// <summary>
    /// The string buffer is allocated by Windows (LocalAlloc); free it with Marshal.FreeHGlobal.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    internal static extern bool ConvertSidToStringSid(byte[] sid, out IntPtr stringSid);
}

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Obrotro.Diagnostics.Tracing;

namespace Obrotro.GroupPolicy.Utilities;

/// <summary>
/// Implements a concrete helper (base) type that makes running Active Directory
/// (AD) lookup queries (namely: get account identity for SID, get SID for account
/// name and get DN path for an OU filter).
/// </summary>
public class NonUiProxies : IAdProxies
{
    private const string SourceFile = @"C:\tc\work\21f596d62ec5458b\GroupPolicy\GpUtilities\Utilities\NonUiProxies.cs";

    /// <summary>
    /// This is a helper method for obtaining the name (the NT account) from the SID
    /// (be aware that it does not try to retrieve any form of auxiliary data besides
    /// the key qualified account name, ergo no real name, e-mail or anything else.
    /// </summary>
    /// <remarks>
    /// This calls some Windows specific DLLs and functions and is not a portable
    /// functionality!
    /// </remarks>
    /// <param name="sid">The SID of the NT account.</param>
    /// <returns>The key attribute of the NT account: its login name.</returns>
    public string LookupAccountName(string sid)
    {
        Log.Tracer.TraceEntry(new TC(32, "LookupAccountName", SourceFile), sid ?? "");

        if (string.IsNullOrEmpty(sid))
        {
            return string.Empty;
        }

        var name = new StringBuilder();
        var domain = new StringBuilder();
        // ConvertSidToBytes throws on a malformed SID string, so bad input fails here before any
        // account lookup is attempted.
        var sidBytes = ConvertSidToBytes(sid);
        // Both counts start at the default StringBuilder capacity. If the buffers are too small,
        // Windows writes the required sizes back into these ref counts.
        var nameCount = name.Capacity;
        var domainCount = domain.Capacity;

        // try asking Windows with pre-set capacities - all will be fine in most cases
        if (NativeMethods.LookupAccountSid(null, sidBytes, name, ref nameCount, domain, ref domainCount, out var _))
        {
            Log.Tracer.TraceExit(new TC(47, "LookupAccountName", SourceFile), $"{domain}\\{name}");
            return domain + @"\" + name; // evaluates from left to right
        }

        // if it failed, then amend the name counters and retry
        var error = Marshal.GetLastWin32Error();
        // Only a too-small buffer leads to a retry; every other error code goes to
        // ThrowExceptionForHR.
        if (error != 0x7a /* ERROR_INSUFFICIENT_BUFFER */)
        {
            Marshal.ThrowExceptionForHR(error);
            Log.Tracer.TraceError(new TC(55, "LookupAccountName", SourceFile), $"{error}");
            return null;
        }

        // amend the counts and recapacitate the objects
        name.EnsureCapacity(nameCount);
        domain.EnsureCapacity(domainCount);

        if (NativeMethods.LookupAccountSid(null, sidBytes, name, ref nameCount, domain, ref domainCount, out var use))
        {
            Log.Tracer.TraceExit(new TC(63, "LookupAccountName", SourceFile), $"{domain}\\{name}");
            return domain + @"\" + name; // evaluates from left to right
        }

        error = Marshal.GetLastWin32Error();
        Marshal.ThrowExceptionForHR(error);
        Log.Tracer.TraceError(new TC(69, "LookupAccountName", SourceFile), $"{error}");
        return null;
    }

    /// <summary>
    /// This is a helper method for obtaining the SID (string) from the account
    /// name (could be qualified one). NULL stands for magnificent error (e.g.
    /// the account does not exist or we have no right to run such AD query);
    /// actually, throws a MarshalDirectiveException exception.
    /// </summary>
    /// <remarks>
    /// This calls some Windows specific DLLs and functions and is not a portable
    /// functionality!
    /// </remarks>
    /// <param name="name">The name of the account.</param>
    /// <returns>The SID of the NT account.</returns>
    public string LookupAccountSid(string name)
    {
        Log.Tracer.TraceEntry(new TC(75, "LookupAccountSid", SourceFile), name ?? "");

        var nameTrim = (name ?? string.Empty).Trim();
        if (nameTrim.IndexOfAny(new[] { '\\', '@' }) < 0 ||
            nameTrim.EndsWith(@"\", StringComparison.Ordinal) ||
            nameTrim.StartsWith("@", StringComparison.Ordinal))
        {
            // this is not a legit user name to begin with
            Log.Tracer.TraceExit(new TC(82, "LookupAccountSid", SourceFile), nameTrim ?? "");
            return null;
        }

        // With a zero-length SID buffer and a zero count, the first call can only report the sizes
        // it needs, so the retry below does the actual lookup.
        var sid = Array.Empty<byte>();
        var domain = new StringBuilder();
        var sidCount = sid.Length;
        var domainCount = domain.Capacity;

        // try asking Windows with pre-set capacities - all will be fine in most cases
        if (NativeMethods.LookupAccountName(null, nameTrim, sid, ref sidCount, domain, ref domainCount, out var _))
        {
            var sidString = ConvertSidToString(sid);
            Log.Tracer.TraceExit(new TC(93, "LookupAccountSid", SourceFile), sidString ?? "");
            return sidString;
        }

        // if it failed, then amend the name counters and retry
        var error = Marshal.GetLastWin32Error();
        if (error != 0x7a /* ERROR_INSUFFICIENT_BUFFER */)
        {
            Log.Tracer.TraceError(new TC(100, "LookupAccountSid", SourceFile), $"{error}");
            Marshal.ThrowExceptionForHR(error);
            return null;
        }

        // amend the counts and recapacitate the objects
        sid = new byte[sidCount];
        domain.EnsureCapacity(domainCount);
        if (NativeMethods.LookupAccountName(null, nameTrim, sid, ref sidCount, domain, ref domainCount, out var _))
        {
            var sidString = ConvertSidToString(sid);
            Log.Tracer.TraceExit(new TC(110, "LookupAccountSid", SourceFile), sidString ?? "");
            return sidString;
        }

        error = Marshal.GetLastWin32Error();
        Marshal.ThrowExceptionForHR(error);
        Log.Tracer.TraceError(new TC(116, "LookupAccountSid", SourceFile), $"{error}");
        return null;
    }

    /// <summary>
    /// Looks up the organizational unit.
    /// </summary>
    /// <param name="name">FQDN of the organizational unit.</param>
    /// <returns>The 'target scope' for the managed resource.</returns>
    public IList<string> LookupOrgUnit(string name)
    {
        Log.Tracer.TraceEntry(new TC(125, "LookupOrgUnit", SourceFile), name ?? "");

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            DirectorySearcher dirSearcher = null;

            try
            {
                // The name is escaped so LDAP matches it literally: ',' and '=' are
                // backslash-escaped, and '*', '(' and ')' become hex escapes. For example, "Sales
                // (EU)" becomes "Sales \28EU\29".
                dirSearcher = new DirectorySearcher
                {
                    Filter = $"(&(Name={name.Replace(",", "\\,").Replace("=", "\\=").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29")})(objectcategory=organizationalUnit))"
                };
                // Returns the ADsPath of every matching OU, or an empty list when nothing matches.
                // With no SearchRoot set, the search runs against the current user's domain.
                return dirSearcher.FindAll()
                    .Cast<SearchResult>()
                    .Select(r => r.Path)
                    .ToList();
            }
            finally
            {
                dirSearcher?.Dispose();
            }
        }

        // On a non-Windows platform no query is made and the result is always empty.
        return Array.Empty<string>();
    }

    #region Private methods

    /// <summary>
    /// Converts sid to a byte array.
    /// </summary>
    /// <param name="sid">The SID.</param>
    /// <returns>A byte[].</returns>
    private static byte[] ConvertSidToBytes(string sid)
    {
        Log.Tracer.TraceEntry(new TC(149, "ConvertSidToBytes", SourceFile), sid ?? "");

        var result = default(byte[]);
        var bytePtr = IntPtr.Zero;

        try
        {
            if (!NativeMethods.ConvertStringSidToSid(sid, out bytePtr))
            {
                var error = Marshal.GetLastWin32Error();
                Log.Tracer.TraceError(new TC(157, "ConvertSidToBytes", SourceFile), $"{error}");
                throw new Win32Exception(error);
            }

            // The length is read from the native SID, so the copy takes exactly the SID bytes. The
            // finally block frees the native buffer whether or not the copy succeeds.
            var length = NativeMethods.GetLengthSid(bytePtr);
            result = new byte[length];
            Marshal.Copy(bytePtr, result, 0, length);
        }
        finally
        {
            if (bytePtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(bytePtr);
            }
        }

        return result;
    }

    /// <summary>
    /// Converts sid to a string.
    /// </summary>
    /// <param name="sid">The SID.</param>
    /// <returns>The given data converted to a string.</returns>
    private static string ConvertSidToString(byte[] sid)
    {
        Log.Tracer.TraceEntry(new TC(177, "ConvertSidToString", SourceFile), "ConvertSidToString");

        var bytePtr = IntPtr.Zero;

        try
        {
            if (NativeMethods.ConvertSidToStringSid(sid, out bytePtr))
            {
                // The string is copied into managed memory before the finally block frees the
                // native buffer.
                return Marshal.PtrToStringAuto(bytePtr);
            }

            var error = Marshal.GetLastWin32Error();
            Log.Tracer.TraceError(new TC(186, "ConvertSidToString", SourceFile), $"{error}");
            Marshal.ThrowExceptionForHR(error);
            return Marshal.PtrToStringAuto(bytePtr);
        }
        finally
        {
            if (bytePtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(bytePtr);
            }
        }
    }

    #endregion Private methods
}

/*
 * Declares the winhttp.dll pieces needed to ask Windows which proxy serves a URL. WinHttpOpen
 * creates a session, WinHttpGetProxyForUrl takes WINHTTP_AUTOPROXY_OPTIONS describing
 * auto-detection or a configuration URL, and WinHttpCloseHandle closes the session. The answer
 * comes back in WINHTTP_PROXY_INFO as pointers to native strings.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.UpdateServices.UpdateAgent
{
    /// <summary>
    /// winhttp.dll, used to evaluate a PAC script. Off Windows the calls throw
    /// DllNotFoundException, which the callers catch (no proxy).
    /// </summary>
    internal static class WinHttp
    {
        /// <summary>
        /// Values mirror the native WINHTTP_ACCESS_TYPE constants, so they must not be renumbered.
        /// </summary>
        public enum AccessType
        {
            DefaultProxy = 0,
            NoProxy = 1,
            NamedProxy = 3,
            AutomaticProxy = 4
        }

        /// <summary>
        /// Declared as flags, so auto-detection and a configuration URL can be combined in one
        /// request.
        /// </summary>
        [Flags]
        public enum AutoProxyFlags
        {
            AutoDetect = 0x00000001,
            AutoProxyConfigUrl = 0x00000002
        }

        /// <summary>
        /// These codes are read with Marshal.GetLastWin32Error after a call returns false or a zero
        /// handle, which SetLastError = true makes possible.
        /// </summary>
        public enum ErrorCodes
        {
            Success = 0,
            OutOfHandles = 12001,
            Timeout = 12002,
            InternalError = 12004,
            InvalidUrl = 12005,
            UnrecognizedScheme = 12006,
            NameNotResolved = 12007,
            LoginFailure = 12015,
            OperationCancelled = 12017,
            IncorrectHandleType = 12018,
            CannotConnect = 12029,
            AutoProxyServiceError = 12178,
            BadAutoProxyScript = 12166,
            UnableToDownloadScript = 12167,
            AutodetectionFailed = 12180
        }

        /// <summary>
        /// Layout must match the native structure; the reserved fields are left zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WINHTTP_AUTOPROXY_OPTIONS
        {
            public AutoProxyFlags Flags;
            public int AutoDetectFlags;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string AutoConfigUrl;
            public IntPtr Reserved1;
            public int Reserved2;
            [MarshalAs(UnmanagedType.Bool)]
            public bool AutoLogonIfChallenged;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WINHTTP_PROXY_INFO
        {
            public AccessType AccessType;
            /// <summary>
            /// These are native wide strings, not managed ones, and must be converted with Marshal
            /// before use.
            /// </summary>
            public IntPtr Proxy;
            public IntPtr ProxyBypass;
        }

        [DllImport("winhttp.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr WinHttpOpen(string userAgent, AccessType accessType, string proxyName, string proxyBypass, int flags);

        [DllImport("winhttp.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool WinHttpGetProxyForUrl(IntPtr session, string url, ref WINHTTP_AUTOPROXY_OPTIONS autoProxyOptions, out WINHTTP_PROXY_INFO proxyInfo);

        [DllImport("winhttp.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool WinHttpCloseHandle(IntPtr handle);
    }
}

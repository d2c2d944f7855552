using System;
using System.Net;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// The machine's WinHTTP proxy settings. The proxy the system is configured with (under Mono
    /// the http_proxy/no_proxy variables) is what WebRequest.GetSystemWebProxy gives.
    /// </summary>
    public static partial class WinHttp
    {
        public static IWebProxy GetWebProxy()
        {
            return WebRequest.GetSystemWebProxy();
        }
    }
}

namespace Telemetry.HeaderGeneration
{
    using System;
    using System.Linq;
    using System.ComponentModel.Composition;
    using Microsoft.Win32;

    /// <summary>
    /// Class implementation for header catalog deciding which header provider types
    /// are enabled in a given context.
    /// </summary>
    public static class HeaderCatalog
    {
        /// <summary>
        /// Allows only the listed header provider types in CEIP context.
        /// </summary>
        /// <param name="hp">The header provider to check.</param>
        /// <returns>True if the provider's type is allowed.</returns>
        public static bool EnabledInCeip(IHeaderProvider hp)
        {
            Type[] ceipProviderTypes = new Type[]{
                typeof(TelemetryServiceHeaderProvider),
                typeof(XenDesktopVdaCollector),
                typeof(XenDesktopDdcCollector),
                typeof(XenDesktopStoreFrontCollector),
                typeof(XenDesktopSecurePrivateAccessCollector),
                typeof(XenDesktopFedAuthServiceCollector),

            };

            // Matches the exact runtime type only, so subclasses of the listed types are not
            // enabled.
            return ceipProviderTypes.Any(t => t == hp.GetType());
        }

        /// <summary>
        /// Allows the CEIP header provider types plus the listed additional types in call home context.
        /// </summary>
        /// <param name="hp">The header provider to check.</param>
        /// <returns>True if the provider's type is allowed.</returns>
        public static bool EnabledInCallHome(IHeaderProvider hp)
        {
            Type[] chProviderTypes = new Type[]{
                typeof(EnvironmentHeaderProvider),
            };

            // The call home set is the CEIP set plus EnvironmentHeaderProvider, so anything
            // enabled in CEIP is also enabled here.
            return EnabledInCeip(hp) || chProviderTypes.Any(t => t == hp.GetType());
        }
        
    }
}

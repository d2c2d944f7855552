namespace Telemetry.HeaderGeneration
{
    using System;
    using Microsoft.Win32;
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>
    /// Utility class for fastest-mechanism known to look up pre-existing product upgrade codes.
    /// </summary>
    public abstract class UpgradeCodeDetection : IHeaderProvider
    {
        /// <summary>
        /// Subclasses provide one or more UpgradeCode GUIDs for detection.
        /// </summary>
        protected abstract Guid[] UpgradeCodes { get; }

        /// <summary>
        /// Query the msi.dll for the presence of a given upgrade code.
        /// 
        /// If any part of the installed product has the upgrade code, its products will be enumerated.
        /// </summary>
        [DllImport("c:\\windows\\system32\\msi.dll", CharSet = CharSet.Unicode)]
        internal static extern UInt32 MsiEnumRelatedProducts(
           string LpUpgradeCode,
           UInt32 dwReserved,
           UInt32 iProductIndex,
           StringBuilder LpProductBuf
);

        /// <summary>
        /// A role counts as present if any upgrade code has at least one related product. Index 0
        /// only tests for existence.
        /// </summary>
        public virtual bool GetIsRolePresent()
        {
            // a product code GUID in braces is 38 characters plus the terminator
            var sb = new StringBuilder(39); 

            // upgrade codes to be checked for
            foreach (var uc in UpgradeCodes)
            {
                // returns 0 (ERROR_SUCCESS) if a related product is installed
                if (MsiEnumRelatedProducts(uc.ToString("B"), 0, 0, sb) == 0)
                {
                    return true;
                }
            }

            return false;
        }

        public abstract void PopulateHeader(Header header, PackageContext context);
    }

}

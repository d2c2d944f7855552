/*
 * Tells whether the current region is one of the listed EU member states by comparing its
 * two-letter ISO code.
 */
using System.Globalization;
using System.Linq;

namespace Obrotro.SuppTools.Utility
{
    public static class RegionUtility
    {
        private static readonly string[] EuRegions = { "AT", "BE", "BG", "HR", "CY", "CZ", "DK", "EE", "FI", "FR", "DE", "GR", "HU", "IE", "IT", "LV", "LT", "LU", "MT", "NL", "PL", "PT", "RO", "SK", "SI", "ES", "SE" };

        /// <summary>
        /// True when the current region is an EU member state.
        /// </summary>
        public static bool IsEuRegion()
        {
            try
            {
                // The code is compared in upper case, so a lowercase code still matches; any
                // exception while reading the region counts as not EU.
                return EuRegions.Contains(RegionInfo.CurrentRegion.TwoLetterISORegionName.ToUpperInvariant());
            }
            catch (System.Exception)
            {
                return false;
            }
        }
    }
}

namespace Obrotro.SuppTools.Logger
{
}

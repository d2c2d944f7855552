/*
 * Lists the installed Windows Installer products that share an upgrade code by calling msi.dll
 * through P/Invoke. EnumRelatedProducts asks for product codes by index, starting at 0, until the
 * API reports no more items. For each code it reads the name and version through GetProductInfo,
 * which retries once with a larger buffer when the first is too small.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Obrotro.Install
{
    public class Product
    {
        public string ProductCode { get; set; }
        public string ProductName { get; set; }
        public string ProductVersion { get; set; }
    }

    /// <summary>
    /// Installed MSI products, read through msi.dll. Off Windows the calls throw
    /// DllNotFoundException.
    /// </summary>
    public static class MsiSupport
    {
        private const int ErrorSuccess = 0;
        private const int ErrorNoMoreItems = 259;
        private const int ErrorMoreData = 234;

        /// <summary>
        /// The products installed with the upgrade code ("{GUID}").
        /// </summary>
        public static List<Product> EnumRelatedProducts(this string upgradeCode)
        {
            var products = new List<Product>();
            for (int index = 0; ; index++)
            {
                // 39 characters hold a braced GUID (38) plus the terminating null.
                var productCode = new StringBuilder(39);
                int result = MsiEnumRelatedProducts(upgradeCode, 0, index, productCode);
                if (result == ErrorNoMoreItems)
                {
                    return products;
                }
                // Any other error throws, and the products already found are lost.
                if (result != ErrorSuccess)
                {
                    throw new InvalidOperationException($"MsiEnumRelatedProducts failed with error {result}, UpgradeCode: {upgradeCode}");
                }
                products.Add(new Product
                {
                    ProductCode = productCode.ToString(),
                    ProductName = GetProductInfo(productCode.ToString(), "ProductName"),
                    ProductVersion = GetProductInfo(productCode.ToString(), "VersionString")
                });
            }
        }

        public static List<Product> EnumRelatedProducts(this Guid upgradeCode) => EnumRelatedProducts(upgradeCode.ToString("B"));

        private static string GetProductInfo(string productCode, string property)
        {
            int length = 256;
            var value = new StringBuilder(length);
            int result = MsiGetProductInfo(productCode, property, value, ref length);
            if (result == ErrorMoreData)
            {
                // On ErrorMoreData the call leaves the needed length in length, without the
                // terminator, hence the pre-increment; a 300-character value gets a 301-character
                // buffer.
                value = new StringBuilder(++length);
                result = MsiGetProductInfo(productCode, property, value, ref length);
            }
            // Failures return null instead of throwing, so callers must allow a null name or
            // version.
            return result == ErrorSuccess ? value.ToString() : null;
        }

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiEnumRelatedProducts(string upgradeCode, int reserved, int index, StringBuilder productCode);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiGetProductInfo(string product, string property, StringBuilder value, ref int length);
    }
}

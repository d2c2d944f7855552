/*
 * Holds static state shared across the CDC collection flow: an enabled flag stored in AppConfig,
 * plus in-memory session flags, a tool count and the selected tools.
 */
using Obrotro.SuppTools.Utility;
using ScoutUtil.Models;
using System.Collections.Generic;

namespace ScoutUtil.Utils
{
    public static class CdcContext
    {
        /// <summary>
        /// Each get and set goes straight to AppConfig, so this value is never cached here.
        /// </summary>
        public static bool IsCdcEnabled
        {
            get
            {
                return AppConfig.getBoolValue(AppConfig.enableCdcCollection, AppConfig.defaultEnableCdcCollection);
            }
            set
            {
                AppConfig.setValue(AppConfig.enableCdcCollection, value.ToString());
            }
        }

        public static bool IsCollectSessionStarted { get; set; } = true;

        public static int CollectToolsCount { get; set; } = 0;

        public static bool IsCdcCollectWithUISupported { get; set; } = false;

        public static List<RowToolData> SelectedTools { get; set; } = new List<RowToolData>();

    }
}

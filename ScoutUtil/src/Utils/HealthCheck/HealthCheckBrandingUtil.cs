/*
 * Selects the product branding shown by the health check UI: window and banner titles, two row
 * status strings, the help, feedback and bulk-import help links, and the log file name.
 * SetBrandings fills the four static properties from resources according to
 * GlobalContext.IsCloudHealthCheck, and it must run before they are read, since they stay null
 * until then. The URL getters check the same flag on each call, while GetLogPath reads a config
 * toggle instead.
 */
using ScoutUtil.Properties;

namespace ScoutUtil.Utils.HealthCheck
{
    public static class HealthCheckBrandingUtil
    {
        /// <summary>
        /// Null until SetBrandings has run; the setters are public, so other code can also
        /// overwrite them afterwards.
        /// </summary>
        public static string MainBannerTitle { get; set; }
        public static string WindowsTitle { get; set; }

        public static string StatusPing { get; set; }
        public static string StatusPS { get; set; }

        public static void SetBrandings()
        {
            // Cloud mode returns early after setting all four properties, so the default branding
            // below applies only when the flag is false.
            if (GlobalContext.IsCloudHealthCheck) {
                WindowsTitle = Resources.ObrotroCloudHealthCheck;
                MainBannerTitle = Resources.ObrotroCloudHealthCheck;
                StatusPing = Resources.RowStatusPing_CloudHealthCheck;
                StatusPS = Resources.RowStatusPS_CloudHealthCheck;
                return;
            }
            WindowsTitle = Resources.ObrotroScout;
            MainBannerTitle = Resources.ObrotroScout;
            StatusPing = Resources.RowStatusPing;
            StatusPS = Resources.RowStatusPS;
        }

        /// <summary>
        /// A config value under the help key wins in both modes; only the fallback default changes
        /// with the mode. The feedback and bulk-import getters below follow the same pattern.
        /// </summary>
        public static string GetHelpURL()
        {
            if (GlobalContext.IsCloudHealthCheck)
            {
                return AppConfig.getValue(AppConfig.helpURLKey, AppConfig.defaultCloudHealthCheckHelpURL);
            }
            return AppConfig.getValue(AppConfig.helpURLKey, AppConfig.defaultHelpURL);
        }


        public static string GetFeedbackURL()
        {
            if (GlobalContext.IsCloudHealthCheck)
            {
                return AppConfig.getValue(AppConfig.feedbackURLKey, AppConfig.defaultCloudHealthCheckFeedbackURL);
            }

            return AppConfig.getValue(AppConfig.feedbackURLKey, AppConfig.defaultFeedbackURL);
        }

        public static string GetBulkImportHelpURL()
        {
            if (GlobalContext.IsCloudHealthCheck)
            {
                return AppConfig.getValue(AppConfig.bulkImportHelpURLKey, AppConfig.defaultCloudHealthCheckBulkImportHelpURL);
            }

            return AppConfig.getValue(AppConfig.bulkImportHelpURLKey, AppConfig.defaultBulkImportHelpURL);
        }

        /// <summary>
        /// Example: with the toggle true the result is HealthCheckLogPath followed by
        /// \CloudHealthCheck.log, otherwise it is followed by \ScoutUI.log.
        /// </summary>
        public static string GetLogPath()
        {
            if (AppConfig.getBoolValue(AppConfig.showHealthCheckOnlyToggleKey, AppConfig.defaultShowHealthCheckOnlyToggleValue))
            {
                return HealthCheckConstants.HealthCheckLogPath + "\\CloudHealthCheck.log";
            }
            return HealthCheckConstants.HealthCheckLogPath + "\\ScoutUI.log";
        }
    }
}

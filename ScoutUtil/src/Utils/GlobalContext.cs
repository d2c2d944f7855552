/*
 * Holds process-wide session and UI state in static members: environment flags, cloud credentials,
 * the home page control, and the current page and selected flow. Reset returns the page and flow
 * to None and resets the upload and health-check contexts, but leaves the flags, credentials and
 * HomePage as they are.
 */
using System.Windows.Controls;
using ScoutUtil.Utils.HealthCheck;
using ScoutUtil.Utils.TelemetryService;

namespace ScoutUtil.Utils
{
    public static class GlobalContext
    {
        private static ScoutPage currentPage;
        private static FlowType selectedFlowType;

        public static bool IsOnDDC { get; set; }

        public static bool IsOnPVS { get; set; }

        public static bool IsOnStoreFront { get; set; }

        public static bool IsPVSSiteCollection { get; set; }

        public static bool ShowHealthCheckOnly { get; set; }

        public static string BearerToken { get; set; }

        public static string CustomerId { get; set; }

        public static bool IsCloudHealthCheck { get; set; }

        public static UserControl HomePage { get; set; }

        public static ScoutPage CurrentPage
        {
            get { return currentPage; }

            set { currentPage = value; }
        }

        public static FlowType SelectedFlowType
        {
            get { return selectedFlowType; }

            set { selectedFlowType = value; }
        }

        /// <summary>
        /// The flow and page go back to None before the two shared contexts are reset.
        /// </summary>
        public static void Reset()
        {
            GlobalContext.SelectedFlowType = FlowType.None;
            GlobalContext.CurrentPage = ScoutPage.None;
            UploadContext.Reset();
            HealthCheckContext.Reset();
        }
    }
}

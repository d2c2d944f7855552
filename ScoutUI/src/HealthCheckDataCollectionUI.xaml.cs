/*
 * Runs a health check on each selected machine on a background thread, at most
 * MAX_CONCURRENT_CHECKS at once, and updates each grid row through the Dispatcher when its check
 * starts and when its report arrives. Reports that come back are gathered into one shared
 * HealthCheckReport under a lock. That report is corrected and saved once, after every check has
 * ended. Only then are the summary text written and the report and home buttons enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ScoutUtil.Models;
using ScoutUtil.Utils;
using ScoutUtil.Utils.Common;
using ScoutUtil.Utils.HealthCheck;

namespace ScoutUI
{
    /// <summary>
    /// Runs the health check on every machine of HealthCheckContext.SelectedHealthCheckMachines,
    /// five at a time, each through HealthCheckScheduleUtil.CommandLineHealthCheck with the
    /// newest installed check scripts, and shows each machine's result as it arrives. The reports
    /// are saved together like a scheduled run's.
    /// </summary>
    public partial class HealthCheckDataCollectionUI : UserControl
    {
        private const int MAX_CONCURRENT_CHECKS = 5;
        private readonly UserControl backPage;
        private readonly HealthCheckReport summaryReport = new HealthCheckReport();

        public HealthCheckDataCollectionUI(UserControl page)
        {
            backPage = page;
            InitializeComponent();
            dataGrid.ItemsSource = HealthCheckContext.SelectedHealthCheckMachines;
            // Task.Run keeps the checks off the UI thread, so every row or control change inside
            // RunChecks has to go through Dispatcher.Invoke.
            Task.Run(() => RunChecks());
        }

        private void RunChecks()
        {
            // All machines share one script version and one timestamp taken from
            // HealthCheckStartTime, so the saved reports belong to the same run.
            string scriptVersion = HealthCheckUtil.GetNewestHealthCheckVersion();
            string timeStamp = HealthCheckContext.HealthCheckStartTime.ToLocalTime().ToString("yyyyMMddHHmmss");
            List<RowHealthCheckReviewData> rows = HealthCheckContext.SelectedHealthCheckMachines.ToList();
            Parallel.ForEach(rows, new ParallelOptions { MaxDegreeOfParallelism = MAX_CONCURRENT_CHECKS }, row =>
            {
                Dispatcher.Invoke(() => { row.IsChecking = true; row.statusText = "Checking..."; });
                HealthCheckMachineReport report;
                try
                {
                    report = HealthCheckScheduleUtil.CommandLineHealthCheck(new HealthCheckMachine { MachineFqdn = row.name, MachineType = row.type, ScriptVersion = scriptVersion }, timeStamp);
                }
                catch (Exception ex)
                {
                    Logging.Error("Health check failed on " + row.name + ": " + ex.Message, ex);
                    // A check that throws is logged and then treated like a missing report: it
                    // adds nothing to the summary, and its row shows the generic failure text.
                    report = null;
                }
                if (report != null)
                {
                    // Several loop bodies run at once, so the lock keeps their additions to the
                    // shared report from interleaving.
                    lock (summaryReport)
                    {
                        summaryReport.MachineReports.Add(report);
                    }
                }
                Dispatcher.Invoke(() => ShowResult(row, report));
            });
            // Parallel.ForEach returns only after every body has finished, so the summary holds
            // every report before it is corrected and saved.
            summaryReport.CorrectStatusCode();
            summaryReport.SaveCheckReportResult(null);
            Dispatcher.Invoke(() =>
            {
                // The failed count covers rows whose check threw, returned null, or gave a report
                // that is neither success nor failure; for example, 5 rows with 3 successes and 1
                // failure show 1 failed.
                statusText.Text = string.Format("Checked {0} machine(s): {1} without issues, {2} with issues, {3} failed.",
                    rows.Count,
                    summaryReport.MachineReports.Count(r => r.IsSuccess),
                    summaryReport.MachineReports.Count(r => r.IsFailure),
                    rows.Count - summaryReport.MachineReports.Count(r => r.IsSuccess || r.IsFailure));
                // Opening reports needs at least one report, because OnOpenReports takes the first
                // one.
                reportButton.IsEnabled = summaryReport.MachineReports.Count > 0;
                homeButton.IsEnabled = true;
            });
        }

        /// <summary>
        /// Runs on the UI thread; a null report, whether from a thrown check or a null result,
        /// falls through to the generic failure text.
        /// </summary>
        private static void ShowResult(RowHealthCheckReviewData row, HealthCheckMachineReport report)
        {
            row.IsChecking = false;
            if (report != null && report.IsSuccess)
            {
                row.statusText = "No issues found.";
                row.ForegroundColor = WindowTextColor.greenSuccess;
            }
            else if (report != null && report.IsFailure)
            {
                row.statusText = "Issues found. See the report.";
                row.isFail = true;
                row.ForegroundColor = WindowTextColor.redFailure;
            }
            else
            {
                row.statusText = ScoutUtil.Properties.Resources.OperationFailed;
                row.isFail = true;
                row.ForegroundColor = WindowTextColor.redFailure;
            }
        }

        private void OnOpenReports(object sender, RoutedEventArgs e)
        {
            // Opens only the first machine report's HtmlReportPath.
            PSUtils.ExploreFile(summaryReport.MachineReports.First().HtmlReportPath);
        }

        private void OnHome(object sender, RoutedEventArgs e)
        {
            Grid parent = (Grid)Parent;
            parent.Children.Clear();
            parent.Children.Add(new HomeUI());
        }
    }
}

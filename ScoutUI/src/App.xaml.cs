using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using ScoutUI.DialogControls;
using ScoutUtil.Utils;
using ScoutUtil.Utils.Common;
using ScoutUtil.Utils.HealthCheck;
using ScoutUtil.Utils.TelemetryService;
using ScoutUtil.Utils.UsageCollection;

namespace ScoutUI
{
    /// <summary>
    /// Scout's start: finds this machine's name and product roles, sets the process-wide context
    /// the pages read, and opens the main window on the home page.
    /// </summary>
    public partial class App : Application
    {
        public string localMachineFQDN;
        public InstallationType installationType;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // An error nothing handled leaves the program where it cannot go on: the exit dialog
            // says so, with the help link.
            DispatcherUnhandledException += (sender, args) =>
            {
                Logging.Error("ScoutUI cannot go on: " + args.Exception.Message, args.Exception);
                PopupDialogWindow.ShowMessageDialog(null, ScoutUtil.Properties.Resources.OperationFailed, args.Exception.Message);
            };
            Logging.Info("ScoutUI started.");

            localMachineFQDN = CommonUtil.getLocalMachineFQDN();
            string listOfDDCs = string.Empty;
            List<InstallationType> roles = PSUtils.GetMachineRoles(localMachineFQDN, true, ref listOfDDCs);
            GlobalContext.IsOnDDC = roles.Contains(InstallationType.XDDDC);
            GlobalContext.IsOnStoreFront = roles.Contains(InstallationType.StoreFront);
            GlobalContext.IsOnPVS = roles.Contains(InstallationType.PVS);
            if (GlobalContext.IsOnDDC)
                installationType = InstallationType.XDDDC;
            else if (GlobalContext.IsOnStoreFront)
                installationType = InstallationType.StoreFront;
            else if (GlobalContext.IsOnPVS)
                installationType = InstallationType.PVS;
            else if (roles.Count > 0)
                installationType = roles[0];
            else
                installationType = InstallationType.PackageInstallation;
            Logging.Info("Local machine " + localMachineFQDN + " installation type: " + installationType);

            // The health-check-only edition is the cloud health check (as the scheduled check reads it).
            GlobalContext.ShowHealthCheckOnly = AppConfig.getBoolValue(AppConfig.showHealthCheckOnlyToggleKey, AppConfig.defaultShowHealthCheckOnlyToggleValue);
            GlobalContext.IsCloudHealthCheck = GlobalContext.ShowHealthCheckOnly;
            GlobalContext.Reset();
            HealthCheckBrandingUtil.SetBrandings();
            // The CDC tools column needs the installed CDC tool, whose CDC.ps1 collects the tools
            // picked in Scout's UI.
            CdcContext.IsCdcCollectWithUISupported = File.Exists(CdcUtil.CdcScriptPath);

            MainWindow window = new MainWindow();
            MainWindow = window;
            window.Show();

            // Usage data is sent only after the user's choice, asked once, before collection
            // starts; a cancelled dialog leaves it off and asks again next time.
            if (string.IsNullOrEmpty(AppConfig.getValue(AppConfig.fullyGAToggleKey)))
            {
                SendUsageSetting consent = PopupDialogWindow.ShowSendUsageSetting(window);
                if (consent.ContinueClicked)
                {
                    AppConfig.setValue(AppConfig.fullyGAToggleKey, consent.IsChecked.ToString());
                }
            }
            UsageCollectionContext.InitCeipCollector("ScoutUI", Assembly.GetExecutingAssembly().GetName().Version.ToString());
        }
    }
}

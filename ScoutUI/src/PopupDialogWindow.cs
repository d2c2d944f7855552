/*
 * Each public method builds one dialog control, hosts it in a new modal window through the private
 * ShowDialog, and then reads the result from that control. Some return a single value, such as a
 * name or ContinueClicked. Others return the control itself so the caller can read several of its
 * properties. The result is read only after the window has closed.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using ScoutUI.DialogControls;
using ScoutUI.Pages;

namespace ScoutUI
{
    /// <summary>
    /// Shows a dialog control in a modal window over its owner and returns what the user chose.
    /// Each dialog control closes its own window (Window.GetWindow(this).Close()).
    /// </summary>
    public static class PopupDialogWindow
    {
        private static void ShowDialog(Window owner, UserControl content)
        {
            // The window fits itself to the control and cannot be resized. With no owner, it is
            // centred on the screen instead of over the owner.
            Window window = new Window
            {
                Content = content,
                Owner = owner,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false,
                Title = ScoutUtil.Properties.Resources.ObrotroScout
            };
            // ShowDialog blocks until the control closes the window, so callers read the control's
            // properties only after the user has finished.
            window.ShowDialog();
        }

        /// <summary>Returns the machine name accepted, or null when the user cancelled or closed the window.</summary>
        public static string ShowAddMachine(Window owner, List<string> knownMachines)
        {
            // Known names go into a case-insensitive set, so a list that holds "PC01" also makes
            // "pc01" count as known. Duplicate names in the list collapse into one entry.
            AddMachine dialog = new AddMachine(new HashSet<string>(knownMachines, StringComparer.OrdinalIgnoreCase));
            ShowDialog(owner, dialog);
            return dialog.MachineFQDN;
        }

        public static AddHealthCheckMachine ShowAddHealthCheckMachine(Window owner, List<string> knownMachineIdentities)
        {
            // The known identities use the same case-insensitive set as the machine names above.
            AddHealthCheckMachine dialog = new AddHealthCheckMachine(new HashSet<string>(knownMachineIdentities, StringComparer.OrdinalIgnoreCase));
            ShowDialog(owner, dialog);
            // The whole control is returned, so the caller can read any of its results.
            return dialog;
        }

        public static bool ShowRemoveMachineWarning(Window owner)
        {
            RemoveManualMachine dialog = new RemoveManualMachine();
            ShowDialog(owner, dialog);
            return dialog.ContinueClicked;
        }

        public static bool ShowContinueTracingWarning(Window owner)
        {
            ContinueTracing dialog = new ContinueTracing();
            ShowDialog(owner, dialog);
            return dialog.ContinueClicked;
        }

        /// <summary>The usage-data consent: ContinueClicked, and IsChecked for sending.</summary>
        public static SendUsageSetting ShowSendUsageSetting(Window owner)
        {
            SendUsageSetting dialog = new SendUsageSetting();
            ShowDialog(owner, dialog);
            return dialog;
        }

        /// <summary>The exit dialog: its Exit ends the program.</summary>
        public static void ShowMessageDialog(Window owner, string subTitle, string message)
        {
            MessageDialog dialog = new MessageDialog();
            // Both texts are set before the window opens, so they show from the first frame.
            dialog.MesageDialog_SubTitle.Text = subTitle;
            dialog.MesageDialog_Message.Text = message;
            ShowDialog(owner, dialog);
        }

        public static LoadCTLFile ShowLoadCTLFilePage(Window owner)
        {
            LoadCTLFile dialog = new LoadCTLFile();
            ShowDialog(owner, dialog);
            return dialog;
        }
    }
}

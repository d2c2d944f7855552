/*
 * Shows either a WPF Popup or a ToolTip and closes it automatically five seconds later. The
 * constructor picks which one to drive from the type of the object it is given. ShowTooltips opens
 * the control and starts a one-shot timer, and the timer handler closes whichever control exists
 * on the UI thread.
 */
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ScoutUtil.Utils
{
    public class ToolTipsUtil
    {
        private Timer tooltipTimer;
        private readonly ToolTip tooltip;
        private readonly Popup popup;
        private const int Duration = 5000;

        /// <summary>
        /// The argument is expected to be a Popup or a ToolTip; any other type leaves both fields
        /// null.
        /// </summary>
        public ToolTipsUtil(object tip)
        {
            if (tip is Popup)
            {
                popup = tip as Popup;
            }
            else
            {
                tooltip = tip as ToolTip;
            }
        }

        public void ShowTooltips(FrameworkElement element, string tips = "")
        {
            // popup tooltips
            if (popup != null)
            {
                popup.IsOpen = true;
            }

            // text base on parameters
            else
            {
                // Explicit text wins; otherwise the element's own ToolTip is used. With neither,
                // the method returns before opening anything or starting the timer.
                if (tips != null && tips.Length > 0)
                {
                    tooltip.Content = tips;
                }
                else
                {
                    if (element == null || element.ToolTip == null || element.ToolTip.ToString() == string.Empty)
                    {
                        return;
                    }

                    tooltip.Content = element.ToolTip;
                }

                tooltip.PlacementTarget = element;
                tooltip.Placement = PlacementMode.Bottom;
                tooltip.IsOpen = true;
            }

            // Show tooltips for 5 seconds
            tooltipTimer = new Timer(Duration);
            tooltipTimer.Elapsed += new ElapsedEventHandler(TooltipExecute);
            tooltipTimer.AutoReset = false;  
            tooltipTimer.Enabled = true;  
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so closing goes through the
        /// application dispatcher to reach the UI thread.
        /// </summary>
        private void TooltipExecute(object sender, ElapsedEventArgs e)
        {
            tooltipTimer.Stop();

            Application.Current.Dispatcher.Invoke(() =>
            {
                if (tooltip != null)
                {
                    tooltip.IsOpen = false;
                }

                if (popup != null)
                {
                    popup.IsOpen = false;
                }
            });
            
        }
    }
}

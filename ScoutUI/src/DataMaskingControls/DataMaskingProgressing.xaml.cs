/*
 * Progress panel for masking that exposes its progress bar's value as Value, so callers move the
 * bar by setting this property.
 */
using ScoutUI;
using ScoutUtil.Utils;
using ScoutUtil.Utils.Common;
using ScoutUtil.Utils.DataMasking;
using ScoutUtil.Utils.TelemetryService;
using System.Windows;
using System.Windows.Controls;

namespace ScoutUI.DataMaskingControls
{
    /// <summary>
    /// Interaction logic for DataMaskingProgressing.xaml
    /// </summary>
    public partial class DataMaskingProgressing : UserControl
    {
        /// <summary>
        /// Reads and writes pbStatus directly, so it must be used on the UI thread that owns the
        /// control.
        /// </summary>
        public double Value
        {
            get
            {

                return pbStatus.Value;
            }
            set
            {

                pbStatus.Value = value;
            }
        }

        public DataMaskingProgressing()
        {
            InitializeComponent();
        }

    }
}

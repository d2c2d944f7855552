using System.Windows.Controls;

namespace ScoutUI.DialogControls
{
    /// <summary>
    /// A turning ring shown while work runs in the background.
    /// </summary>
    public partial class ProgressSpinner : UserControl
    {
        public ProgressSpinner()
        {
            InitializeComponent();
        }
    }
}

/*
 * Shows proxy settings in place of another page inside the same Grid and restores that page when
 * the view model calls its OnDone callback. Keyboard focus wraps around the radio button list: Up
 * on the first button jumps to the last, and Down on the last jumps to the first.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Documents;
using ScoutUI.ViewModels;
using ScoutUtil.Utils;
using ScoutUtil.Utils.Common;
using System.Windows.Input;
using System.Windows.Media.Animation;
using ScoutUtil.Utils.UsageCollection;


namespace ScoutUI.Pages
{
    /// <summary>Interaction logic for ProxyPage.xaml</summary>
    public partial class ProxyPage : UserControl
    {
        private UserControl backPage;
        List<RadioButton> lstRadioButton;
        /// <summary>Initializes a new instance of the <see cref="ProxyPage" /> class.</summary>
        /// <param name="page">The original UserControl</param>
        public ProxyPage(UserControl page)
        {
            lstRadioButton = new List<RadioButton>();
            this.DataContext = new ProxyViewModel()
            {
                OnDone = ProxyDone
            };

            this.backPage = page;
            InitializeComponent();

            // Fills lstRadioButton with the RadioButtons found under RadioListContainer. The next
            // two lines need at least one button, and with a single button both handlers attach to
            // it.
            CommonUtil.FindVisualChild<RadioButton>(RadioListContainer, ref lstRadioButton);

            lstRadioButton[0].KeyDown += RadioBtnFirst_KeyDown;
            lstRadioButton[lstRadioButton.Count - 1].KeyDown += RadioBtnLast_KeyDown;
        }

        private void RadioBtnFirst_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Up)
            {
                lstRadioButton[lstRadioButton.Count - 1].Focus();
                // Marking the key handled stops the default arrow navigation from moving focus
                // again.
                e.Handled = true;
            }
           
        }
        
        private void RadioBtnLast_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down)
            {
                lstRadioButton[0].Focus();
                e.Handled = true;
            }
        }
        /// <summary>When OK button clicked or Esc key pressed, return to the original page</summary>
        public void ProxyDone()
        {
            // Assumes the page sits directly in a Grid; replacing the Grid's children puts the
            // saved page back.
            Grid parent = (Grid)this.Parent;
            parent.Children.Clear();
            parent.Children.Add(backPage);

            // Update usage metric w proxy setting
            UsageCollectionContext.OnElementClick("WithProxy");
        }
    }
}

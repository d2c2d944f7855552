using System.Windows;
using System.Windows.Controls;
using ScoutUI.ViewModels;
using ScoutUtil.Models;
using ScoutUtil.Utils;
using ScoutUtil.Utils.TelemetryService;

namespace ScoutUI
{
    /// <summary>
    /// Collects from (or applies the upload schedule to) every selected machine through
    /// DataCollectionViewModel, which starts as soon as it is built. Continue goes on to the
    /// collection's next steps, or home once a schedule is applied; Back returns to backPage.
    /// </summary>
    public partial class DataCollectionUI : UserControl
    {
        private readonly UserControl backPage;
        private readonly DataCollectionViewModel viewModel;

        public DataCollectionUI(UserControl page)
        {
            backPage = page;
            viewModel = new DataCollectionViewModel();
            viewModel.DoContinue = OnContinue;
            viewModel.DoBack = OnBack;
            DataContext = viewModel;
            InitializeComponent();
        }

        private void OnRowAction(object sender, RoutedEventArgs e)
        {
            viewModel.OnRowActionClick((RowData)((FrameworkElement)sender).DataContext);
        }

        private void OnContinue()
        {
            if (GlobalContext.SelectedFlowType == FlowType.Schedule)
            {
                SetParent(new HomeUI());
            }
            else
            {
                SetParent(new CollectionComplete(this));
            }
        }

        private void OnBack()
        {
            SetParent(backPage ?? new HomeUI());
        }

        private void SetParent(UserControl page)
        {
            Grid parent = (Grid)Parent;
            parent.Children.Clear();
            parent.Children.Add(page);
        }
    }
}

using System.Windows.Data;

// The machine lists' CollectionViewSource sits in DataGrid.Resources, where the markup compiler
// makes no field for its x:Name, so these pages read it from the resources by its key.
namespace ScoutUI
{
    public partial class MachineSelectionUI
    {
        private CollectionViewSource cvsMachineList => (CollectionViewSource)dataGrid.Resources["cvsMachineList"];
    }

    public partial class HealthCheckMachineSelectionUI
    {
        private CollectionViewSource cvsMachineList => (CollectionViewSource)dataGrid.Resources["cvsMachineList"];
    }
}

namespace ScoutUI.Pages
{
    public partial class HealthCheckScheduleSetting
    {
        private CollectionViewSource cvsMachineList => (CollectionViewSource)dataGrid.Resources["cvsMachineList"];
    }
}

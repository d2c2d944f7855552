/*
 * Holds the credential type chosen on the selection page and passes it to DoContinue when the
 * continue command runs. The page title is picked once in the constructor from the global flow
 * type: the schedule title for the Schedule flow, and the upload title for any other flow.
 */
using System;
using ScoutUtil.Utils.Common;
using ScoutUtil.Utils;
using ScoutUtil.Utils.TelemetryService;

namespace ScoutUI.ViewModels
{
    internal class UploadSelectionViewModel : BaseViewModel
    {
        private CredentialType _currentType;

        public Action<CredentialType> DoContinue;

        public CredentialType currentType
        {
            get { return _currentType; }
            set { _currentType = value; OnPropertyChanged("currentType"); }
        }

        public string TitleSelection { get; set; }

        public DelegateCommand ContinueCommand { get; private set; }

        public UploadSelectionViewModel()
        {
            ContinueCommand = new DelegateCommand();
            ContinueCommand.ExecuteAction = OnContinue;

            if (GlobalContext.SelectedFlowType == FlowType.Schedule)
            {
                TitleSelection = ScoutUtil.Properties.Resources.TitleScheduleSelection;
            }
            else
                TitleSelection = ScoutUtil.Properties.Resources.TitleUploadSelection;
        }

        private void OnContinue(Object Sender)
        {
            // DoContinue is called without a null check, so the view must assign it first.
            DoContinue(currentType);
        }
    }
}

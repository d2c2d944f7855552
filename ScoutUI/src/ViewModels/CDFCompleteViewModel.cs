using System;
using ScoutUtil.Utils.Common;
using ScoutUtil.Utils.TelemetryService;

namespace ScoutUI.ViewModels
{
    /// <summary>
    /// Asks whether the issue was reproduced while tracing. Continue records the answer, which
    /// names the CDF trace files, and starts the collection.
    /// </summary>
    internal class CDFCompleteViewModel : BaseViewModel
    {
        private CDFTraceType _cdfResultType = CDFTraceType.IssueDetected;

        public Action StartCollecting;

        public CDFTraceType CdfResultType
        {
            get { return _cdfResultType; }
            set { _cdfResultType = value; OnPropertyChanged("CdfResultType"); }
        }

        public DelegateCommand ContinueCommand { get; private set; }

        public CDFCompleteViewModel()
        {
            ContinueCommand = new DelegateCommand();
            ContinueCommand.ExecuteAction = OnContinue;
        }

        private void OnContinue(object sender)
        {
            UploadContext.CdfResultType = CdfResultType;
            StartCollecting();
        }
    }
}

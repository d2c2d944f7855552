/*
 * Backs the upload details form: upload name, case number, description and a data-masking choice,
 * with border brushes that turn red when a field fails validation. The constructor fills in the
 * default bundle name and sets both borders to blue. A submit checks the name first and then the
 * case number, and stops at the first failure. On success it copies the inputs into the shared
 * UploadContext, sets or clears the masking arguments, records usage clicks and calls OnSubmit.
 * CheckUploadName and CheckCaseNumber let the view recolor a single field on demand.
 */
using System;
using System.Windows.Media;
using ScoutUtil.Utils.Common;
using ScoutUtil.Utils.DataMasking;
using ScoutUtil.Utils.TelemetryService;
using ScoutUtil.Utils.UsageCollection;

namespace ScoutUI.ViewModels
{
    internal class UploadDetailsViewModel : BaseViewModel
    {
        private string _uploadName;
        private string _caseNumber;
        private string _description;
        private bool _isReauthorizeVisible;
        private bool _isDataMaskingChecked;
        public string StatusImageSrc = "../Images/Control/info.png";
        private Brush _uploadBorderBrush;
        private Brush _caseBorderBrush;
        
        /// <summary>
        /// Called without a null check at the end of a successful submit, so the view must assign
        /// it first.
        /// </summary>
        public Action OnSubmit;

        public string UploadName
        {
            get { return _uploadName; }
            set
            {
                _uploadName = value;
                OnPropertyChanged("UploadName");
            }
        }
        public string CaseNumber
        {
            get { return _caseNumber; }
            set
            {
                _caseNumber = value;
                OnPropertyChanged("CaseNumber");
            }
        }
        public string Description
        {
            get { return _description; }
            set
            {
                _description = value;
                OnPropertyChanged("Description");
            }
        }

        public bool isReauthorizeVisible
        {
            get { return _isReauthorizeVisible; }
            set { _isReauthorizeVisible = value; OnPropertyChanged("isReauthorizeVisible"); }
        }

        public bool IsDataMaskingChecked
        {
            get { return _isDataMaskingChecked; }
            set { _isDataMaskingChecked = value; OnPropertyChanged("IsDataMaskingChecked"); }
        }

        public Brush CaseBorderBrush
        {
            get { return _caseBorderBrush; }
            set { _caseBorderBrush = value; OnPropertyChanged("CaseBorderBrush"); }
        }

        public Brush UploadBorderBrush
        {
            get { return _uploadBorderBrush; }
            set { _uploadBorderBrush = value; OnPropertyChanged("UploadBorderBrush"); }
        }

        public DelegateCommand DetailsSubmitCommand { get; private set; }

        /// <summary>
        /// isTokenStored decides whether the reauthorize option is shown.
        /// </summary>
        public UploadDetailsViewModel(bool isTokenStored)
        {
            DetailsSubmitCommand = new DelegateCommand();
            DetailsSubmitCommand.ExecuteAction = DetailsSubmit;
            UploadName = UploadHeader.DefaultBundleName;
            isReauthorizeVisible = isTokenStored;
            UploadBorderBrush = ColorBrush.blueContinue;
            CaseBorderBrush = ColorBrush.blueContinue;
        }
        private void DetailsSubmit(object commandParam)
        {
            // The name is checked before the case number. If both are invalid, only the name
            // border turns red, and the case border stays as it was until the next submit or
            // CheckCaseNumber call.
            if (!CommonUtil.ValidateUploadName(UploadName))
            {
                UploadBorderBrush = ColorBrush.redFailure;
                return;
            }
            if (!CommonUtil.ValidateCaseNumber(CaseNumber))
            {
                CaseBorderBrush = ColorBrush.redFailure;
                return;
            }
            // Nothing is written to UploadContext unless both checks pass.
            UploadContext.userInput.uploadName = UploadName;
            UploadContext.userInput.serviceRequest = CaseNumber;
            UploadContext.userInput.description = Description;
            // Masking runs on the upload only when chosen, with the default replacer kinds.
            UploadContext.DataMaskingArguments = IsDataMaskingChecked ? new Arguments() : null;
            // The masking click is recorded before the general attach-case click.
            if (IsDataMaskingChecked)
            {
                UsageCollectionContext.OnElementClick("DataMaskingEnabled");
            }
            UsageCollectionContext.OnElementClick("AttachCase");
            OnSubmit();
        }

        /// <summary>
        /// Unlike DetailsSubmit, this also turns the border back to blue once the name becomes
        /// valid again.
        /// </summary>
        public void CheckUploadName()
        {
            if (CommonUtil.ValidateUploadName(UploadName))
            {
                UploadBorderBrush = ColorBrush.blueContinue;
            }
            else
                UploadBorderBrush = ColorBrush.redFailure;
        }
        /// <summary>
        /// Same pattern as CheckUploadName, applied to the case number and its own border.
        /// </summary>
        public void CheckCaseNumber()
        {
            if (CommonUtil.ValidateCaseNumber(CaseNumber))
            {
                CaseBorderBrush = ColorBrush.blueContinue;
            }
            else
                CaseBorderBrush = ColorBrush.redFailure;
        }
    }
}

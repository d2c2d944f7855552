using System;
using ScoutUtil.Utils.Common;
using ScoutUtil.Utils.TelemetryService;

namespace ScoutUI.ViewModels
{
    /// <summary>
    /// Takes the upload token the user pasted. Submit keeps a non-empty token and the credential
    /// type in UploadContext for the upload, then calls OnSubmit, which checks IsTokenValid.
    /// </summary>
    internal class CloudCredentialsViewModel : BaseViewModel
    {
        private readonly CredentialType credentialType;
        private string _token;

        public Action OnSubmit;

        public bool IsTokenValid { get; private set; }

        public string Token
        {
            get { return _token; }
            set { _token = value; OnPropertyChanged("Token"); }
        }

        public DelegateCommand SubmitCommand { get; private set; }

        public CloudCredentialsViewModel(CredentialType type)
        {
            credentialType = type;
            SubmitCommand = new DelegateCommand();
            SubmitCommand.ExecuteAction = Submit;
        }

        private void Submit(object sender)
        {
            IsTokenValid = !string.IsNullOrWhiteSpace(Token);
            if (IsTokenValid)
            {
                UploadContext.uploadToken = Token.Trim();
                UploadContext.credentialType = credentialType;
            }
            OnSubmit();
        }
    }
}

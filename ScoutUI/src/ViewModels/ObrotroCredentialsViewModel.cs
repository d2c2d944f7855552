using System;
using ScoutUtil.Utils.Common;
using ScoutUtil.Utils.TelemetryService;

namespace ScoutUI.ViewModels
{
    /// <summary>
    /// Takes an Obrotro account's user name and password. Submit has the page copy the password
    /// (a PasswordBox cannot be bound) into UploadContext.userInput, clears the box, and moves on.
    /// </summary>
    internal class ObrotroCredentialsViewModel : BaseViewModel
    {
        private string _userName;

        public Action GetPassword;
        public Action ClearPassword;
        public Action NextPage;

        public string UserName
        {
            get { return _userName; }
            set { _userName = value; OnPropertyChanged("UserName"); }
        }

        public DelegateCommand SubmitCommand { get; private set; }

        public ObrotroCredentialsViewModel()
        {
            SubmitCommand = new DelegateCommand();
            SubmitCommand.ExecuteAction = Submit;
        }

        private void Submit(object sender)
        {
            UploadContext.userInput.userName = UserName;
            GetPassword();
            ClearPassword();
            UploadContext.credentialType = CredentialType.Obrotro;
            NextPage();
        }
    }
}

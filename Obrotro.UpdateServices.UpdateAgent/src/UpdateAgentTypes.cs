namespace Obrotro.UpdateServices.UpdateAgent
{
    public static class UpdateAgentConstants
    {
        /// <summary>
        /// Event log source of the agent's events.
        /// </summary>
        public const string UpdateAgentServiceAppID = "Obrotro VDA Upgrade Agent Service";

        /// <summary>
        /// Common name of the certificate that signs the package metadata.
        /// </summary>
        public const string MetadataSigningCertificateName = "Obrotro Update Services";
    }

    /// <summary>
    /// Event ids of the agent's event log entries.
    /// </summary>
    public enum EventIds
    {
        Info = 1000,
        InstallationManagerStart = 1001,
        InstallationManagerStartError = 1002,
        ReportVersion_ApiCall_Info = 1100,
        ReportVersion_ApiCall_Wrn = 1101,
        ReportVersion_ApiCall_Err = 1102,
        RunUpdater_UpdateScheduled_Info = 1200,
        RunUpdater_MetadataValidation_Wrn = 1201,
        RunUpdater_CertificateValidationFailure_Wrn = 1202,
        RunUpdater_VdaInstallationSuccess_Info = 1203,
        RunUpdater_VdaInstallationFailure_Err = 1204,
        RunUpdater_VdaInstallationMetadataDownloadFailure_Wrn = 1205,
        RunUpdater_PluginUpdateSuccess_Info = 1206,
        RunUpdater_PluginUpdateError_Err = 1207,
        RunUpdater_PluginUpdateMetadataDownloadFailure_Wrn = 1208,
        DownloadStart = 1300,
        DownloadUsingDefaultPath = 1301,
        UsingCustomDownloadLocation = 1302,
        DownloadCustomLocation = 1303,
        DownloadCustomLocationFailed = 1304,
        DownloadFailed = 1305,
        DownloadFileNotFound = 1306,
        DownloadError = 1307,
        DownloadValidationFailed = 1308,
        PackageValidationFailed = 1309,
        PackageValidationError = 1310,
        ProxyInformation = 1400,
        InformationHostPortNumberInformation = 1401,
        InformationPacQueryReturnedDirectNoProxy = 1402,
        PacQueryReturnedProxyServerInformation = 1403,
        WarningSocks5ProtocolPrefix = 1404,
        WarningInvalidProxyAddressFormat = 1405,
        ErrorCDNEndpointEmpty = 1406,
        ErrorCDNEndpointRegistry = 1407,
        ErrorDestinationUrlEmpty = 1408,
        ErrorReadingProxyInformation = 1409,
        ErrorReadingProxySettings = 1410,
        ErrorHostPortParsing = 1411,
        ErrorWinHttpOpenFailed = 1412,
        ErrorWinHttpGetProxyForUrlFailed = 1413,
        ErrorReadingProxySettingsViaPac = 1414
    }

    /// <summary>
    /// Why a certificate was rejected.
    /// </summary>
    public enum CertificateValidationFailureType
    {
        /// <summary>The certificate is not the expected signer.</summary>
        Subject,
        /// <summary>The certificate does not chain to a trusted root, or its chain could not be checked.</summary>
        Chain,
        /// <summary>The file's Authenticode signature is missing or could not be verified.</summary>
        Signature
    }

    public interface IInstallManager
    {
        Model.UpgradeInfo UpgradeInfo { get; set; }
        string UpdateFile { get; set; }
        InstallManager.InstallManagerState State { get; set; }
        bool Reboot { get; set; }
        bool Resume { get; set; }
        string Error { get; set; }
        void Start();
        void Reset();
    }

    /// <summary>
    /// The install steps of one component type.
    /// </summary>
    public interface IInstallConfig
    {
        void OnDownloadAndValidate(IInstallManager manager);
        void OnInstall(IInstallManager manager);
        void OnReboot(IInstallManager manager);
        void OnResume(IInstallManager manager);
    }
}

# Module manifest for the License Server Check module (Obrotro.SmartChecks.LicenseServerCheck.dll).
@{
    RootModule = 'Obrotro.SmartChecks.LicenseServerCheck.dll'
    ModuleVersion = '0.2.0.0'
    GUID = '315494ed-221f-4185-823c-9eb5e1ab1952'
    CmdletsToExport = @('Invoke-LicenseServerCheck')
}

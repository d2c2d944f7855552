# Module manifest for the Telemetry module (TelemetryModule.Commands.dll).
@{
    RootModule = 'TelemetryModule.Commands.dll'
    ModuleVersion = '1.0'
    GUID = '5f0c3a52-7d4e-4c1b-9a6f-2e8d1b7c4a90'
    CmdletsToExport = @('Set-ObrotroCallHomeSchedule', 'Get-ObrotroCallHomeSchedule', 'Enable-ObrotroCallHome',
                        'Disable-ObrotroCallHome', 'Get-ObrotroCallHome', 'Start-ObrotroTrace', 'Start-ObrotroCallHomeUpload')
}

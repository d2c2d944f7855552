# Stands in for the vendor's CDC.ps1 (Collect Diagnostic Data: starts and stops a bundle of diagnostic tools).
# Forms: CDC.ps1 -ConfigFilePath <config> (validates it into CDCConfig.json beside this script),
# CDC.ps1 -ConfigFilePath <CDCConfig.json> -start, CDC.ps1 -stop. The PowerShell stand-in runs this text with the
# named arguments bound as $variables; the work is done by the cmdlet in stubs/CDC/CdcStandIn.cs.
Invoke-CdcStandIn -ScriptRoot $PSScriptRoot -ConfigFilePath $ConfigFilePath -start:$start -stop:$stop

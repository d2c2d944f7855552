# Stands in for the vendor's GetConfigSite.ps1 (site configuration through the Config SDK: licence server name, ports, product).
# The PowerShell stand-in runs this text with the named arguments bound as $variables; the
# answer comes from the cmdlet in stubs/LicenseServerScripts/LicensingStandIn.cs.
Get-LicensingStandInConfigSite

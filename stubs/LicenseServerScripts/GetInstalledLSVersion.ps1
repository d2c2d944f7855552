# Stands in for the vendor's GetInstalledLSVersion.ps1 (installed licence server version).
# The PowerShell stand-in runs this text with the named arguments bound as $variables; the
# answer comes from the cmdlet in stubs/LicenseServerScripts/LicensingStandIn.cs.
Get-LicensingStandInInstalledVersion -licenseServerFQDN $licenseServerFQDN

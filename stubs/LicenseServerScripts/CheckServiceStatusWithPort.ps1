# Stands in for the vendor's CheckServiceStatusWithPort.ps1 (services listening on the licence ports).
# The PowerShell stand-in runs this text with the named arguments bound as $variables; the
# answer comes from the cmdlet in stubs/LicenseServerScripts/LicensingStandIn.cs.
Test-LicensingStandInServicePort -licenseServerFQDN $licenseServerFQDN -webServicePort $webServicePort -licenseServerPort $licenseServerPort

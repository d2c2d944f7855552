# Stands in for the vendor's CheckVendorDaemonStatus.ps1 (state of the licence server's vendor daemon).
# The PowerShell stand-in runs this text with the named arguments bound as $variables; the
# answer comes from the cmdlet in stubs/LicenseServerScripts/LicensingStandIn.cs.
Test-LicensingStandInVendorDaemon -licenseServerFQDN $licenseServerFQDN -licenseServerPort $licenseServerPort

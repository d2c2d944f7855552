# Stands in for the vendor's CheckOptFile.ps1 (presence of the licence server's options file).
# The PowerShell stand-in runs this text with the named arguments bound as $variables; the
# answer comes from the cmdlet in stubs/LicenseServerScripts/LicensingStandIn.cs.
Test-LicensingStandInOptFile -licenseServerFQDN $licenseServerFQDN

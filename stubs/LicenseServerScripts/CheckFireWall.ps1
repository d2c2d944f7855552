# Stands in for the vendor's CheckFireWall.ps1 (Windows Firewall rules for the licence ports).
# The PowerShell stand-in runs this text with the named arguments bound as $variables; the
# answer comes from the cmdlet in stubs/LicenseServerScripts/LicensingStandIn.cs.
Test-LicensingStandInFireWall -licenseServerFQDN $licenseServerFQDN -webServicePort $webServicePort -licenseServerPort $licenseServerPort

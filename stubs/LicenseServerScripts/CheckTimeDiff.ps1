# Stands in for the vendor's CheckTimeDiff.ps1 (clock difference to the licence server, read through WMI).
# The PowerShell stand-in runs this text with the named arguments bound as $variables; the
# answer comes from the cmdlet in stubs/LicenseServerScripts/LicensingStandIn.cs.
Test-LicensingStandInTimeDiff -licenseServerFQDN $licenseServerFQDN

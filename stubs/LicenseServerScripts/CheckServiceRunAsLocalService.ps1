# Stands in for the vendor's CheckServiceRunAsLocalService.ps1 (account the licensing service runs as, read through WMI).
# The PowerShell stand-in runs this text with the named arguments bound as $variables; the
# answer comes from the cmdlet in stubs/LicenseServerScripts/LicensingStandIn.cs.
Test-LicensingStandInServiceAccount -licenseServerFQDN $licenseServerFQDN -serviceName $serviceName

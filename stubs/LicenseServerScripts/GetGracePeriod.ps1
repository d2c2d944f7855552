# Stands in for the vendor's GetGracePeriod.ps1 (site's licensing grace period through the Licensing SDK).
# The PowerShell stand-in runs this text with the named arguments bound as $variables; the
# answer comes from the cmdlet in stubs/LicenseServerScripts/LicensingStandIn.cs.
Get-LicensingStandInGracePeriod

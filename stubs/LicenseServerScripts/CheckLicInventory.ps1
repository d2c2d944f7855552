# Stands in for the vendor's CheckLicInventory.ps1 (licence inventory and certificate check through the Licensing SDK).
# The PowerShell stand-in runs this text with the named arguments bound as $variables; the
# answer comes from the cmdlet in stubs/LicenseServerScripts/LicensingStandIn.cs.
Get-LicensingStandInInventory -adminAddress $adminAddress -productCode $productCode -productEdition $productEdition -licenseMode $licenseMode

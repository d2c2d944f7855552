# Stands in for the licensing SDK that the vendor's licence-server scripts use: module manifest of the
# stand-in cmdlets (LicenseServerScripts.dll) that the stand-in *.ps1 scripts call.
@{
    RootModule = 'LicenseServerScripts.dll'
    ModuleVersion = '1.0'
    GUID = '3b1f6a0e-2c4d-4e8a-9f57-61d0c2b8e4a7'
}

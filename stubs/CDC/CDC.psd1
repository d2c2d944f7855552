# Stands in for the vendor's CDC tool: module manifest of the stand-in cmdlets (CDC.dll) that the stand-in CDC.ps1 calls.
@{
    RootModule = 'CDC.dll'
    ModuleVersion = '1.0'
    GUID = '9d2c4e71-5a3b-4f08-b6e2-0c7a1f3d8e54'
}

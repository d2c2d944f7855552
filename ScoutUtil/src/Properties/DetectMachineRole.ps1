# Prints the roles installed on this machine as "roles|ddcs|roles" (roles comma-separated; ddcs is
# the machine's ListOfDDCs for a VDA). Set $DetectConnector to look for a Cloud Connector too.
$DetectConnector = $false
$roles = @()
$uninstall = Get-ChildItem 'Registry::HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall' | ForEach-Object { $_.GetValue('DisplayName') }
if ($uninstall -match 'Delivery Controller') { $roles += 'DDC' }
if ($uninstall -match 'Virtual Delivery Agent') { $roles += 'VDA' }
if ($uninstall -match 'StoreFront') { $roles += 'SF' }
if ($uninstall -match 'Provisioning Server') { $roles += 'PVS' }
if ($uninstall -match 'Secure Private Access') { $roles += 'SPA' }
if ($uninstall -match 'Federated Authentication Service') { $roles += 'FAS' }
if ($DetectConnector -and ($uninstall -match 'Cloud Connector')) { $roles += 'Connector' }
$ddcs = (Get-ItemProperty 'Registry::HKLM\SOFTWARE\Obrotro\VirtualDesktopAgent' -Name ListOfDDCs -ErrorAction SilentlyContinue).ListOfDDCs
($roles -join ',') + '|' + $ddcs + '|' + ($roles -join ',')

# Starts the CDF trace session CDFCONTROL_TRACE_SESSION with the providers of every ctl file in
# __CTLLOCATIONS_PLACEHOLDER__ (a PowerShell array of paths), at most __MAXSIZE_PLACEHOLDER__ MB,
# stopping by itself after __MAXDURATION_PLaceHOLDER__ minutes. ScoutUI fills the three values
# before it runs the text, and reads success from the line "Started collection as trace item".
$maxSize = __MAXSIZE_PLACEHOLDER__
$maxDuration = __MAXDURATION_PLaceHOLDER__
$ctlLocations = __CTLLOCATIONS_PLACEHOLDER__
$folder = Join-Path $env:LOCALAPPDATA 'Obrotro\Scout\CDFTrace'
New-Item -ItemType Directory -Force -Path $folder | Out-Null
$providers = Join-Path $folder 'CDFControl.ctl'
$ctlLocations | Where-Object { $_ -and (Test-Path $_) } | ForEach-Object { Get-Content $_ } | Set-Content $providers
$output = Join-Path $folder 'CDFControl.etl'
logman create trace CDFCONTROL_TRACE_SESSION -ets -o $output -pf $providers -max $maxSize -rf ('{0}:00' -f $maxDuration)
if ($LASTEXITCODE -eq 0) { 'Started collection as trace item CDFCONTROL_TRACE_SESSION to ' + $output }

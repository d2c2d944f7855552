# Runs after each scheduled health check. JsonReportPath is the summary report of that run.
param([string]$JsonReportPath)
$report = Get-Content -Raw -Path $JsonReportPath | ConvertFrom-Json
Write-Output ("Scheduled health check status: " + $report.StatusCode)

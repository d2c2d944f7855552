# Stops the CDF trace session that StartTrace.ps1 started and removes its autosession entry.
# ScoutUI reads success from the line "logman delete autosession result is".
logman stop CDFCONTROL_TRACE_SESSION -ets
logman delete autosession\CDFCONTROL_TRACE_SESSION -ets
'logman delete autosession result is ' + $LASTEXITCODE

@echo off
rem VpnWatcher.bat <entry name> <protocol>: started by VpnHelper.ExecuteVpnWatcher after a connect.
rem Waits while the program in the folder above runs; when it ends, drops the connection it left.
setlocal
for %%I in ("%~dp0..") do set "APPDIR=%%~fI"
powershell -NoProfile -Command "while (Get-Process | Where-Object { $_.Path -and (Split-Path $_.Path) -eq $env:APPDIR }) { Start-Sleep -Seconds 2 }"
if /I "%~2"=="OpenVPN" (
    taskkill /F /IM ovpn.exe >nul 2>&1
) else (
    rasdial "%~1" /disconnect >nul 2>&1
)
endlocal

@echo off
rem ENABLE-DicomInbound.cmd: double-click launcher; asks for admin once and runs Enable-DicomInbound.ps1 beside it.
net session >nul 2>&1
if errorlevel 1 (
    powershell.exe -NoProfile -Command "Start-Process -FilePath '%~f0' -Verb RunAs"
    exit /b
)
powershell.exe -NoProfile -ExecutionPolicy Bypass -File "%~dp0Enable-DicomInbound.ps1"
pause

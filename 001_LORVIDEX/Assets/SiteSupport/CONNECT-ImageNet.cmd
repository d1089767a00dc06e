@echo off
rem CONNECT-ImageNet.cmd: runs Enable-ImageNetAccess.ps1 (beside this file) as administrator, passing on its arguments (OTHERPC thatPC, KEEP).
powershell -NoProfile -ExecutionPolicy Bypass -Command "Start-Process powershell -Verb RunAs -ArgumentList '-NoProfile -ExecutionPolicy Bypass -File \"%~dp0Enable-ImageNetAccess.ps1\" %*'"
if errorlevel 1 pause

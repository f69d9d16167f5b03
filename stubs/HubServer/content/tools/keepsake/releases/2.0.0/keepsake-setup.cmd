@echo off
rem Stands in for a tool installer (Keepsake 2.0.0): records the tool for this user in the uninstall
rem list, the way a setup program does; run with /uninstall it removes that record again.
set "key=HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\EvnomexKeepsake"
if /i "%~1"=="/uninstall" (reg delete "%key%" /f >nul & exit /b 0)
set "dest=%LOCALAPPDATA%\Keepsake"
if not exist "%dest%" mkdir "%dest%"
copy /y "%~f0" "%dest%\setup.cmd" >nul
reg add "%key%" /f /v DisplayName /d "Keepsake" >nul
reg add "%key%" /f /v Publisher /d "Evnomex stand-in" >nul
reg add "%key%" /f /v DisplayVersion /d "2.0.0" >nul
reg add "%key%" /f /v InstallLocation /d "%dest%" >nul
reg add "%key%" /f /v UninstallString /d "\"%dest%\setup.cmd\" /uninstall" >nul

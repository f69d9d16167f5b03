@echo off
rem Stands in for a portable tool (Harbor Log 1.1.0): runs until it is closed.
cd /d "%~dp0"
if not exist logbook mkdir logbook
echo %date% %time% Harbor Log 1.1.0 opened %* >> logbook\entries.log
echo Harbor Log 1.1.0 is running; close it to quit.
:wait
ping -n 2 127.0.0.1 >nul
goto wait

@echo off
rem Stands in for a game build (Skyreach Online 2.3.0): runs until it is closed.
cd /d "%~dp0"
if not exist saves mkdir saves
echo %date% %time% Skyreach Online 2.3.0 started %* >> saves\sessions.log
echo Skyreach Online 2.3.0 is running; close it to quit.
:wait
ping -n 2 127.0.0.1 >nul
goto wait

@echo off
rem Stands in for a game build (Skyreach Online 2.3.0): runs the stand-in game (stubs/StandInGame) until it is closed.
cd /d "%~dp0"
if not exist saves mkdir saves
echo %date% %time% Skyreach Online 2.3.0 started %* >> saves\sessions.log
dotnet stand-in\StandInGame.dll "Skyreach Online 2.3.0" %*

@echo off
rem Stands in for a game build (Lantern Keep 1.1.0): runs the stand-in game (stubs/StandInGame) until it is closed.
cd /d "%~dp0"
if not exist saves mkdir saves
echo %date% %time% Lantern Keep 1.1.0 started %* >> saves\sessions.log
dotnet stand-in\StandInGame.dll "Lantern Keep 1.1.0" %*

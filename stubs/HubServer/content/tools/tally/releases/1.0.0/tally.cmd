@echo off
rem Stands in for a single-file tool (Tally 1.0.0): runs until it is closed.
:wait
ping -n 2 127.0.0.1 >nul
goto wait

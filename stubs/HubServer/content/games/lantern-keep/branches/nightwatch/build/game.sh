#!/bin/sh
# Stands in for a game build (Lantern Keep 1.1.0): runs the stand-in game (stubs/StandInGame) until it is closed.
cd "$(dirname "$0")" || exit 1
mkdir -p saves
echo "$(date -u +%Y-%m-%dT%H:%M:%SZ) Lantern Keep 1.1.0 started $*" >> saves/sessions.log
exec dotnet stand-in/StandInGame.dll "Lantern Keep 1.1.0" "$@"

#!/bin/sh
# Stands in for a game build (Skyreach Online 2.3.0): runs until it is closed.
cd "$(dirname "$0")" || exit 1
mkdir -p saves
echo "$(date -u +%Y-%m-%dT%H:%M:%SZ) Skyreach Online 2.3.0 started $*" >> saves/sessions.log
echo "Skyreach Online 2.3.0 is running; close it to quit."
trap 'exit 0' INT TERM HUP
while :; do sleep 1 & wait $!; done

#!/bin/sh
# Stands in for a game build (Lantern Keep 1.1.0): runs until it is closed.
cd "$(dirname "$0")" || exit 1
mkdir -p saves
echo "$(date -u +%Y-%m-%dT%H:%M:%SZ) Lantern Keep 1.1.0 started $*" >> saves/sessions.log
echo "Lantern Keep 1.1.0 is running; close it to quit."
trap 'exit 0' INT TERM HUP
while :; do sleep 1 & wait $!; done

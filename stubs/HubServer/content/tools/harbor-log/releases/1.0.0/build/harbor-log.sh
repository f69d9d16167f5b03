#!/bin/sh
# Stands in for a portable tool (Harbor Log 1.0.0): runs until it is closed.
cd "$(dirname "$0")" || exit 1
mkdir -p logbook
echo "$(date -u +%Y-%m-%dT%H:%M:%SZ) Harbor Log 1.0.0 opened $*" >> logbook/entries.log
echo "Harbor Log 1.0.0 is running; close it to quit."
trap 'exit 0' INT TERM HUP
while :; do sleep 1 & wait $!; done

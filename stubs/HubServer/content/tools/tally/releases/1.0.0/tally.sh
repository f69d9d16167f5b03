#!/bin/sh
# Stands in for a single-file tool (Tally 1.0.0): counts the seconds it runs until it is closed.
n=0
trap 'echo "Tally counted $n seconds."; exit 0' INT TERM HUP
while :; do sleep 1 & wait $!; n=$((n + 1)); done

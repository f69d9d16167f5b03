#!/bin/sh
# Stands in for a game controller, which these machines lack: writes Linux joystick events (8 bytes: time,
# value, type, number, as /dev/input/js* gives them) into a file the launcher reads as a joystick device.
# Usage: stubs/pad.sh [-d device] button...   buttons: up down left right a b x y lb rb select start
# The device defaults to /dev/input/js0 (created as a regular file); each button is pressed and released.
device=/dev/input/js0
if [ "$1" = "-d" ]; then device=$2; shift 2; fi
mkdir -p "$(dirname "$device")" && touch "$device"
event() { printf "\000\000\000\000\\$(printf %03o "$1")\\$(printf %03o "$2")\\$(printf %03o "$3")\\$(printf %03o "$4")" >> "$device"; }
for name in "$@"; do
  case $name in
    a) b=0;; b) b=1;; x) b=2;; y) b=3;; lb) b=4;; rb) b=5;; select) b=6;; start) b=7;;
    # The D-pad as the hat axes 6 (left -, right +) and 7 (up -, down +): 32767 is ff 7f, -32767 is 01 80.
    up|down|left|right)
      case $name in up) a=7 lo=1 hi=128;; down) a=7 lo=255 hi=127;; left) a=6 lo=1 hi=128;; right) a=6 lo=255 hi=127;; esac
      event "$lo" "$hi" 2 "$a"; sleep 0.05; event 0 0 2 "$a"; sleep 0.1; continue;;
    *) echo "unknown button: $name" >&2; exit 1;;
  esac
  event 1 0 1 "$b"; sleep 0.05; event 0 0 1 "$b"; sleep 0.1
done

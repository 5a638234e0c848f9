#!/usr/bin/env bash
# Runs the monitor test (net48, on Mono) on two screens side by side. Xvfb puts all its screens at
# (0,0), so a Xephyr nested in the X display that xvfb-run gives lays them out with -origin: the
# primary, 800x600, right of a 640x480 one.
set -euo pipefail
cd "$(dirname "$0")"

display_file=$(mktemp)
Xephyr -displayfd 3 +xinerama -origin 640,0 -screen 800x600 -origin 0,0 -screen 640x480 3>"$display_file" &
xephyr=$!
trap 'kill $xephyr; rm -f "$display_file"' EXIT
for _ in $(seq 100); do
  [ -s "$display_file" ] && break
  sleep 0.1
done

DISPLAY=":$(cat "$display_file")" mono bin/Debug/net48/FoxDesk.DisplayTests.exe

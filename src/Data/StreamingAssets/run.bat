#!/bin/sh
# Stand-in for StreamingAssets/run.bat: starts the simulator bridge (simconnect_ws) with the
# program's arguments (METAR token, then "traffic" or "true" for the facility-download modes), in
# the streaming assets folder the program starts it from. The bridge is $SIM_BRIDGE_EXE, else
# SimBridge/simconnect_ws or simconnect_ws beside this script.
dir=$(dirname "$0")
exe=${SIM_BRIDGE_EXE:-}
[ -z "$exe" ] && [ -x "$dir/SimBridge/simconnect_ws" ] && exe="$dir/SimBridge/simconnect_ws"
[ -z "$exe" ] && [ -x "$dir/simconnect_ws" ] && exe="$dir/simconnect_ws"
if [ -z "$exe" ]; then
    echo "run.bat: simconnect_ws not found (set SIM_BRIDGE_EXE)" >&2
    exit 1
fi
exec "$exe" "$@"

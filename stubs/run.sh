#!/usr/bin/env bash
# Starts the three stand-in servers on 127.0.0.1 and the app on the device stand-in (see README).
# The device's data folder is $SELVARO_DEVICE_DIR (default: a folder under the temp dir); on its first start
# the app is pointed at the stand-ins through its own Preferences DISCOVERYURL, SERVERURL and NLPURL.
set -euo pipefail
cd "$(dirname "$0")/.."
export SELVARO_DEVICE_DIR="${SELVARO_DEVICE_DIR:-${TMPDIR:-/tmp}/selvaro-device}"
for p in IdentityServer BackendServer NlpServer Device; do dotnet build -v q --nologo "stubs/$p" >/dev/null; done
mkdir -p "$SELVARO_DEVICE_DIR"
[ -f "$SELVARO_DEVICE_DIR/preferences.json" ] || printf '{"":{"DISCOVERYURL":"http://127.0.0.1:5101","SERVERURL":"http://127.0.0.1:5102/SelvaroWs","NLPURL":"http://127.0.0.1:5103/api"}}' > "$SELVARO_DEVICE_DIR/preferences.json"
pids=()
trap 'kill "${pids[@]}" 2>/dev/null' EXIT
for p in IdentityServer BackendServer NlpServer; do dotnet run --no-build --project "stubs/$p" & pids+=($!); done
sleep 3
dotnet run --no-build --project stubs/Device -- "$@"

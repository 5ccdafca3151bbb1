#!/usr/bin/env bash
# Starts the server and the host with the FileMoving (-fm), FileMovingRulesManagement (-fmrm) and
# file service stand-in (-fis) services on a fresh working home made from src/Config and src/Data.
# Type one JSON message a line; end the input (Ctrl-D) to stop.
set -euo pipefail
export MONGO_PORT=27017
source "$(dirname "$0")/start-mongo.sh"
dotnet build "$root/stubs/ServiceHost" -nologo -v q >&2
export SKYLINE_HOME=${SKYLINE_HOME:-$(mktemp -d)}
cp -r "$root/src/Config" "$root/src/Data" "$SKYLINE_HOME/"
echo "Working home: $SKYLINE_HOME" >&2
cd "$SKYLINE_HOME"
dotnet "$root/stubs/ServiceHost/bin/Debug/net10.0/ServiceHost.dll" -fm -fmrm -fis

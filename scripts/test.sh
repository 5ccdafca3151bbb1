#!/usr/bin/env bash
# Builds everything and runs the tests against a MongoDB-compatible server that this script
# starts on 127.0.0.1:$MONGO_PORT (default 27118) and stops after.
set -euo pipefail
export MONGO_PORT=${MONGO_PORT:-27118}
source "$(dirname "$0")/start-mongo.sh"
dotnet test "$root/FileMoving.sln" "$@"

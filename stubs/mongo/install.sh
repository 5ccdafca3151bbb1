#!/usr/bin/env bash
# Installs CongoDB, the MongoDB wire-compatible server of @push.rocks/smartmongo 2.2.0: the
# dependencies it needs from package.json, then the package itself unpacked by hand, since its
# full dependency tree does not resolve on the registry.
set -euo pipefail
cd "$(dirname "$0")"
[ -f node_modules/@push.rocks/smartmongo/dist_ts/congodb/index.js ] && exit 0
npm install --no-audit --no-fund
tgz=$(npm pack @push.rocks/smartmongo@2.2.0 --silent | tail -n 1)
mkdir -p node_modules/@push.rocks/smartmongo
tar xzf "$tgz" -C node_modules/@push.rocks/smartmongo --strip-components=1
rm "$tgz"

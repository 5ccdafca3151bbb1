# Sourced by the start and test scripts: installs and starts the MongoDB-compatible server on
# 127.0.0.1:$MONGO_PORT, stops it when the calling script exits, and waits until it listens.
root=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
bash "$root/stubs/mongo/install.sh" >&2
node "$root/stubs/mongo/server.mjs" >&2 &
mongo_pid=$!
trap 'kill $mongo_pid 2>/dev/null' EXIT
for _ in $(seq 1 100); do
  (exec 3<>"/dev/tcp/127.0.0.1/$MONGO_PORT") 2>/dev/null && break
  sleep 0.1
done

#!/usr/bin/env bash
# Stops the content server and the SMTP sink that start.sh started (by the pids it recorded, nothing else).
set -uo pipefail
STATE="${CONTENT_SERVER_STATE:-/tmp/midafen-content-server}"
for name in server smtp; do
  pidfile="$STATE/$name.pid"
  [ -f "$pidfile" ] || continue
  pid="$(cat "$pidfile")"
  if kill -0 "$pid" 2>/dev/null; then
    kill "$pid" && echo "stop.sh: stopped $name (pid $pid)"
    for _ in $(seq 1 20); do kill -0 "$pid" 2>/dev/null || break; sleep 0.25; done
  fi
  rm -f "$pidfile"
done

#!/usr/bin/env bash
# Starts the content server (build + background run) unless https://feeds.example/feed/ already answers, and the
# SMTP sink (python3 -m smtpd DebuggingServer on 127.0.0.1:2525) unless that port is taken. Runs setup-hosts.sh
# first when run as root. Logs and pid files: $CONTENT_SERVER_STATE (default /tmp/midafen-content-server).
set -euo pipefail

HERE="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
STATE="${CONTENT_SERVER_STATE:-/tmp/midafen-content-server}"
mkdir -p "$STATE"

if [ "$(id -u)" = "0" ]; then
  "$HERE/setup-hosts.sh"
else
  echo "start.sh: not root, setup-hosts.sh skipped" >&2
fi

answering() {
  curl -sf --max-time 3 -o /dev/null https://feeds.example/feed/
}

port_in_use() {
  (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null
}

if answering; then
  echo "start.sh: content server already answering"
else
  echo "start.sh: building the content server"
  dotnet build "$HERE/ContentServer.csproj" -c Release -nologo -v q -o "$HERE/bin/server" > "$STATE/build.log" 2>&1 || {
    cat "$STATE/build.log" >&2
    exit 1
  }
  CONTENT_ROOT="${CONTENT_ROOT:-$HERE/content}" \
    setsid nohup dotnet "$HERE/bin/server/ContentServer.dll" >> "$STATE/server.log" 2>&1 < /dev/null &
  echo $! > "$STATE/server.pid"
  for _ in $(seq 1 120); do
    if answering; then break; fi
    if ! kill -0 "$(cat "$STATE/server.pid")" 2>/dev/null; then
      echo "start.sh: content server exited; see $STATE/server.log" >&2
      tail -20 "$STATE/server.log" >&2
      exit 1
    fi
    sleep 0.5
  done
  if ! answering; then
    echo "start.sh: content server not answering on https://feeds.example/feed/; see $STATE/server.log" >&2
    exit 1
  fi
  echo "start.sh: content server started (pid $(cat "$STATE/server.pid"), log $STATE/server.log)"
fi

if port_in_use 2525; then
  echo "start.sh: port 2525 already in use (SMTP sink assumed running)"
else
  setsid nohup python3 -u -W ignore -m smtpd -n -c DebuggingServer 127.0.0.1:2525 >> "$STATE/smtp.log" 2>&1 < /dev/null &
  echo $! > "$STATE/smtp.pid"
  for _ in $(seq 1 40); do
    if port_in_use 2525; then break; fi
    sleep 0.25
  done
  if port_in_use 2525; then
    echo "start.sh: SMTP sink started on 127.0.0.1:2525 (pid $(cat "$STATE/smtp.pid"), log $STATE/smtp.log)"
  else
    echo "start.sh: SMTP sink did not start; see $STATE/smtp.log" >&2
    exit 1
  fi
fi

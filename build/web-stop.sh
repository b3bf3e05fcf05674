#!/usr/bin/env bash
# Stops what build/web-start.sh started: the engine, nginx, fastcgi-mono-server4 and MariaDB
# (only if the start started it), each by the process id that the start wrote under run/.
set -uo pipefail
cd "$(dirname "$0")/.."
run="$(pwd)/run"
if [ -f "$run/agent.pid" ]; then   # the agent (PSVAgent4s), started last
  pid=$(cat "$run/agent.pid")
  kill "$pid" 2>/dev/null && while kill -0 "$pid" 2>/dev/null; do sleep 0.5; done
  rm -f "$run/agent.pid"
fi
if [ -f "$run/nginx/nginx.pid" ]; then
  nginx -c "$run/nginx/nginx.conf" -s stop 2>/dev/null || kill "$(cat "$run/nginx/nginx.pid")" 2>/dev/null
fi
if [ -f "$run/engine.pid" ]; then   # the engine, by its process id
  pid=$(cat "$run/engine.pid")
  kill "$pid" 2>/dev/null && while kill -0 "$pid" 2>/dev/null; do sleep 0.5; done
  rm -f "$run/engine.pid"
fi
for p in fastcgi mariadb; do
  if [ -f "$run/$p.pid" ]; then
    pid=$(cat "$run/$p.pid")
    kill "$pid" 2>/dev/null && while kill -0 "$pid" 2>/dev/null; do sleep 0.5; done
    rm -f "$run/$p.pid"
  fi
done
echo "stopped"

#!/usr/bin/env bash
# Installs what the build and the tests need (Debian packages, NuGet restore), builds every
# project and runs the tests under Mono. Usage: bash build/test.sh [extra dotnet build args]
set -euo pipefail
cd "$(dirname "$0")/.."
need=()
command -v mono >/dev/null || need+=(mono-complete)
command -v gcc >/dev/null || need+=(gcc)
[ -n "${DISPLAY:-}" ] || command -v Xvfb >/dev/null || need+=(xvfb)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi
export MONO_IOMAP=all
export WEB_URL=${WEB_URL:-http://127.0.0.1:${WEB_PORT:-8080}/}   # the web tests request the application that web-start.sh started
# Windows Forms (PkgMgr's test) needs an X display: a virtual one when there is none
if [ -z "${DISPLAY:-}" ]; then
  dfile=$(mktemp)
  Xvfb -displayfd 1 -screen 0 1024x768x24 -nolisten tcp >"$dfile" 2>/dev/null &
  xvfb=$!
  trap 'kill $xvfb; rm -f "$dfile"' EXIT
  for _ in $(seq 50); do [ -s "$dfile" ] && break; sleep 0.1; done
  export DISPLAY=":$(head -n1 "$dfile")"
fi
dotnet build PrintFleet.sln -nologo -v:q -clp:NoSummary "$@"
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
mono "$runner" tests/bin/Debug/net48/Tests.dll -noshadow

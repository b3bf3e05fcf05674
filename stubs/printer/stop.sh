#!/usr/bin/env bash
# Printer stand-in: stops what stubs/printer/start.sh started (its snmpsimd processes and the
# port-9100 listener), each by the process id that the start wrote under run/printer/.
here="$(cd "$(dirname "$0")" && pwd)"
state="$here/../../run/printer"
for f in "$state"/*.pid; do
  [ -f "$f" ] || continue
  kill "$(cat "$f")" 2>/dev/null
  rm -f "$f"
done
echo "printers stopped"

#!/usr/bin/env bash
# Printer stand-in: starts two printers on this machine, each on its own loopback address: a
# monochrome one (mono.snmprec) and a colour one (colour.snmprec), each answering SNMP v1/v2c
# (community "public" to read, "private" to write) on <address>:161 through Debian's snmpsim (one
# snmpsimd a printer; the objects marked writecache take a set, e.g. a new toner level), and a
# raw print port <address>:9100 (port9100.py) that answers PJL and keeps what it receives in
# run/printer/<address>.9100. Stop them with stubs/printer/stop.sh.
# Usage: bash stubs/printer/start.sh [mono address] [colour address]
#        (or PRINTER_ADDRESSES="<mono> <colour>"; default 127.0.0.10 127.0.0.11; as root, for port 161)
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
state="$(cd "$here/../.." && pwd)/run/printer"
read -r -a addrs <<< "${*:-${PRINTER_ADDRESSES:-127.0.0.10 127.0.0.11}}"
[ ${#addrs[@]} -eq 2 ] || { echo "two addresses: mono, colour"; exit 1; }
command -v snmpsimd >/dev/null || { apt-get update -qq; DEBIAN_FRONTEND=noninteractive apt-get install -y -qq snmpsim >/dev/null; }
bash "$here/stop.sh" >/dev/null
mkdir -p "$state"
i=0
for data in mono colour; do
  a=${addrs[$i]}; i=$((i + 1))
  # a community is a data file's name (a set through either is seen by both); the simulator runs
  # as nobody and indexes into its cache
  rm -rf "${state:?}/$a"
  mkdir -p "$state/$a/data" "$state/$a/cache"
  cp "$here/$data.snmprec" "$state/$a/data/public.snmprec"
  cp "$here/$data.snmprec" "$state/$a/data/private.snmprec"
  chown -R nobody:nogroup "$state/$a"
  setsid snmpsimd --data-dir="$state/$a/data" --cache-dir="$state/$a/cache" \
    --agent-udpv4-endpoint="$a:161" --process-user=nobody --process-group=nogroup \
    --logging-method=file:"$state/$a/snmpsimd.log" </dev/null >/dev/null 2>&1 &
  echo $! > "$state/$a.snmp.pid"
done
setsid python3 "$here/port9100.py" "$state" "${addrs[@]}" </dev/null >"$state/port9100.log" 2>&1 &
echo $! > "$state/port9100.pid"
# ready when each printer answers an SNMP v1 get of its general reset object (prtGeneralReset)
for a in "${addrs[@]}"; do
  ok=
  for _ in $(seq 40); do
    if python3 "$here/port9100.py" --ask "$a"; then ok=1; break; fi
    sleep 0.5
  done
  [ -n "$ok" ] || { echo "printer $a does not answer: see $state/$a/snmpsimd.log"; exit 1; }
done
echo "printers: mono ${addrs[0]}, colour ${addrs[1]} (SNMP community public, private to set; port 9100 kept in run/printer/<address>.9100)"

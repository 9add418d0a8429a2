#!/usr/bin/env bash
# Starts the API on http://127.0.0.1:5080 with the stand-ins it needs: MariaDB with the stand-in
# databases, the world server's SOAP console stand-in (commands logged to .stubs/soap-commands.log),
# the sample client data files (stubs/dbc/out, which EvdaNix:Dbc:RootPath points at), and the
# ZarinPal payment gateway stand-in on 127.0.0.1:7879 (every verification unpaid).
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
"$root/stubs/db/start.sh"
mkdir -p "$root/.stubs"
python3 "$root/stubs/dbc/make_dbc.py" >/dev/null
# Each stand-in's pid is kept under .stubs/, so a second run ends only the one this checkout started.
restart() {
  local pidfile="$root/.stubs/$1.pid" pid; shift
  if [ -f "$pidfile" ] && pid="$(cat "$pidfile")" && kill "$pid" 2>/dev/null; then
    while kill -0 "$pid" 2>/dev/null; do sleep 0.1; done
  fi
  # From a subshell, so the API this script becomes (which never reaps it) is not its parent.
  (nohup python3 "$@" >/dev/null 2>&1 & echo $! >"$pidfile")
}
restart soap "$root/stubs/soap/soap_server.py" --port 7878 --log "$root/.stubs/soap-commands.log"
restart zarinpal "$root/stubs/zarinpal/zarinpal_server.py" --port 7879
cd "$root/src"
exec dotnet run --urls "${URLS:-http://127.0.0.1:5080}"

#!/bin/bash
# Starts the till the way a shop does, but against the stand-ins in stubs/: the receipt printer queues on
# CUPS, the portal stand-in on https://localhost:$PORT (default 8443), and Chromium behind the WebView2
# stand-in. The store is $ALMEREX_DATA_DIR (default /tmp/till-store); a pos.json pointing at the portal
# stand-in is written there unless one exists. Runs under Xvfb unless $DISPLAY is set. Extra arguments go
# to the till (e.g. --startup).
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
port=${PORT:-8443}
export ALMEREX_DATA_DIR=${ALMEREX_DATA_DIR:-/tmp/till-store}
mkdir -p "$ALMEREX_DATA_DIR"
[ -f "$ALMEREX_DATA_DIR/pos.json" ] ||
  printf '{ "BaseUrl": "https://localhost:%s", "BusinessName": "Salon Aurora" }\n' "$port" > "$ALMEREX_DATA_DIR/pos.json"

dotnet build "$root/PosShell.slnx" -nologo -v q
"$root/stubs/cups/receipt-printer.sh"
dotnet "$root/stubs/Portal/bin/Debug/net10.0/Portal.dll" --port "$port" --users "$root/stubs/Portal/users.json" \
  > "$ALMEREX_DATA_DIR/portal.log" 2>&1 &
portal=$!
trap 'kill $portal' EXIT
till=("mono" "$root/src/bin/Debug/net48/PosShell.exe" "$@")
if [ -n "${DISPLAY:-}" ]; then "${till[@]}"; else xvfb-run -a -s "-screen 0 1920x1080x24" "${till[@]}"; fi

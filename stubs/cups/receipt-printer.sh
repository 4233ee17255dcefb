#!/bin/bash
# A local receipt printer queue for running the till: starts CUPS if needed and adds two raw queues
# whose jobs are appended to files in DIR (default /tmp/till-printers): MUNBYN_ITP80_Receipt, a
# receipt printer, and Office_Laser, which is not one. Safe to run again. Needs root.
set -euo pipefail
[ "$(id -u)" = 0 ] || exec sudo "$0" "$@"
dir=$(realpath -m "${1:-/tmp/till-printers}")
mkdir -p "$dir" && chmod 755 "$dir"

if ! lpstat -r 2>/dev/null | grep -qx 'scheduler is running'; then
  mkdir -p /run/cups && cupsd
  for _ in $(seq 50); do lpstat -r | grep -qx 'scheduler is running' && break; sleep 0.2; done
  lpstat -r | grep -qx 'scheduler is running' || { echo "cupsd did not start" >&2; exit 1; }
fi

# Backend: appends each job (stdin, or the file in argv[6]) to the path in its capture:/path URI.
cat > /usr/lib/cups/backend/capture <<'SH'
#!/bin/sh
[ $# -eq 0 ] && { echo 'file capture "Unknown" "Append jobs to a file"'; exit 0; }
umask 022
if [ $# -ge 6 ]; then cat -- "$6"; else cat; fi >> "${DEVICE_URI#capture:}" || exit 1
SH
chmod 700 /usr/lib/cups/backend/capture

for q in MUNBYN_ITP80_Receipt Office_Laser; do
  touch "$dir/$q.out" && chmod 644 "$dir/$q.out"
  lpadmin -p "$q" -E -v "capture:$dir/$q.out"
  cupsenable "$q" && cupsaccept "$q"
done

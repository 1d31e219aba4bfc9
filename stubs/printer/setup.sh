#!/bin/sh
# Stand-in printers for KC Kasir (run as root; idempotent): installs Debian's CUPS, starts cupsd
# without systemd, and adds four queues whose jobs are saved as files under /var/spool/kc-printers/<queue>/.
# Also puts the rundll32.exe stand-in (printer preferences window) on PATH.
set -e
here=$(cd "$(dirname "$0")" && pwd)
need=""
for p in cups cups-client cups-bsd cups-filters libcups2-dev gcc x11-utils libx11-dev; do
  dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"
done
if [ -n "$need" ]; then apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need; fi

install -m 755 "$here/kcfile" /usr/lib/cups/backend/kcfile
install -m 755 "$here/rundll32.exe" /usr/local/bin/rundll32.exe

if ! lpstat -r >/dev/null 2>&1 || lpstat -r | grep -q "not running"; then
  mkdir -p /run/cups
  cupsd
  for i in $(seq 50); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 0.2; done
fi

for ppd in "$here"/ppd/*.ppd; do
  q=$(basename "$ppd" .ppd)
  mkdir -p "/var/spool/kc-printers/$q"
  chown lp:lp /var/spool/kc-printers "/var/spool/kc-printers/$q"
  chmod 755 /var/spool/kc-printers "/var/spool/kc-printers/$q"
  # A queue that already exists is redefined the same way, so reruns change nothing.
  lpadmin -p "$q" -E -v "kcfile:/var/spool/kc-printers/$q" -P "$ppd" -D "$(echo "$q" | tr _ ' ')" -L "KC Kasir test machine" 2>/dev/null
  cupsenable "$q"; cupsaccept "$q"
done
# Mono's PrinterSettings mixes up the paper sizes of the system default printer with those of the
# printer read before it, and with no default it does so for the first queue: a receipt printer,
# which has no numbered forms, is made the default so that only harmless forms can leak.
lpadmin -d KC_Thermal_80
lpstat -v | grep kc-printers

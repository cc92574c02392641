#!/usr/bin/env bash
# Starts a CUPS scheduler of its own (Debian's cupsd, as root) with one queue, "PDF", on the cups-pdf
# backend, so that File ▸ Print can be checked: with CUPS_SERVER set as printed below, the app's lp/lpstat
# route lists "PDF" and each job comes out as a PDF in ~/PDF of the user who printed (root: /root/PDF).
# Needs the packages cups, cups-client, printer-driver-cups-pdf. Usage: tests/print-queue.sh [DIR]
# (default /tmp/obrevia-cups); stop it with: kill "$(cat DIR/cupsd.pid)".
set -euo pipefail
dir=${1:-/tmp/obrevia-cups}
mkdir -p "$dir"/{spool,tmp,cache,state,log}
# The filters run as lp: the spool and temporary folders are set up as Debian's own.
chgrp lp "$dir"/spool "$dir"/tmp && chmod 0710 "$dir"/spool && chmod 1770 "$dir"/tmp
cat > "$dir/cupsd.conf" <<EOF
Listen $dir/cups.sock
LogLevel warn
WebInterface No
Browsing No
DefaultAuthType None
<Location />
  Order allow,deny
  Allow all
</Location>
<Policy default>
  <Limit All>
    Order deny,allow
  </Limit>
</Policy>
EOF
cat > "$dir/cups-files.conf" <<EOF
ServerRoot $dir
RequestRoot $dir/spool
CacheDir $dir/cache
StateDir $dir/state
TempDir $dir/tmp
AccessLog $dir/log/access_log
ErrorLog $dir/log/error_log
PageLog $dir/log/page_log
SystemGroup root
FileDevice No
EOF
cupsd -f -c "$dir/cupsd.conf" -s "$dir/cups-files.conf" >"$dir/log/cupsd.out" 2>&1 &
echo $! > "$dir/cupsd.pid"
export CUPS_SERVER=$dir/cups.sock
for _ in $(seq 50); do lpstat -r >/dev/null 2>&1 && break; sleep 0.1; done
lpadmin -p PDF -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd 2>/dev/null
lpadmin -d PDF
echo "CUPS_SERVER=$CUPS_SERVER"

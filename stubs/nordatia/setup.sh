#!/usr/bin/env bash
# Stands in for the maker's server nordatia.net: makes its certificate, points the name at 127.0.0.1, has Mono trust it, starts it.
# Keeps what it receives in /tmp/nordatia/reports and serves the files in /tmp/nordatia/www. Run as root.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
dir=/tmp/nordatia
mkdir -p "$dir/reports" "$dir/www"
if [ ! -f "$dir/nordatia.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=nordatia.net" \
    -addext "subjectAltName=DNS:nordatia.net" -keyout "$dir/nordatia.key" -out "$dir/nordatia.crt" 2>/dev/null
fi
grep -q "^127.0.0.1 nordatia.net$" /etc/hosts || echo "127.0.0.1 nordatia.net" >> /etc/hosts
cp "$dir/nordatia.crt" /usr/local/share/ca-certificates/nordatia.crt
update-ca-certificates >/dev/null 2>&1
cert-sync /etc/ssl/certs/ca-certificates.crt >/dev/null
"$here/stop.sh"
nohup python3 "$here/server.py" "$dir/nordatia.crt" "$dir/nordatia.key" "$dir/www" "$dir/reports" >"$dir/server.log" 2>&1 &
echo $! > "$dir/server.pid"
sleep 1
kill -0 "$(cat "$dir/server.pid")"
echo "nordatia.net stand-in on 127.0.0.1:443: reports kept in $dir/reports, files served from $dir/www, log $dir/server.log"

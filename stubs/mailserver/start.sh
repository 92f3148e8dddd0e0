#!/bin/bash
# Starts the stand-in mail servers in the background on 127.0.0.1: dovecot (IMAP, POP3, LMTP) and smtp.py (SMTP
# with AUTH, delivering through dovecot's LMTP), and prints their ports. Run as root.
# Usage: start.sh DATA_DIR    (mail in DATA_DIR/mail/<user>/Maildir, logs DATA_DIR/dovecot.log and smtp.log)
# Ports can be moved with IMAP_PORT, POP3_PORT, SMTP_PORT.
set -e
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$1"
data=$(cd "$1" && pwd)
IMAP_PORT=${IMAP_PORT:-10143} POP3_PORT=${POP3_PORT:-10110} SMTP_PORT=${SMTP_PORT:-10587}
mkdir -p "$data/mail" "$data/state"
chown mail:mail "$data/mail"
chmod o+x "$data"  # dovecot's login and mail processes run as other users and must reach their sockets and maildirs
sed -e "s|@DATA@|$data|g" -e "s|@HERE@|$here|g" -e "s|@IMAP_PORT@|$IMAP_PORT|g" -e "s|@POP3_PORT@|$POP3_PORT|g" \
	"$here/dovecot.conf" > "$data/dovecot.conf"
/usr/sbin/dovecot -c "$data/dovecot.conf" </dev/null >/dev/null 2>&1
nohup /usr/bin/python3 "$here/smtp.py" "$SMTP_PORT" "$here/users" "$data/run/lmtp" >> "$data/smtp.log" 2>&1 &
echo $! > "$data/smtp.pid"
for port in $IMAP_PORT $POP3_PORT $SMTP_PORT; do
	for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && continue 2; sleep 0.2; done
	echo "nothing listens on 127.0.0.1:$port; see $data/*.log" >&2; exit 1
done
echo "IMAP 127.0.0.1:$IMAP_PORT"
echo "POP3 127.0.0.1:$POP3_PORT"
echo "SMTP 127.0.0.1:$SMTP_PORT"

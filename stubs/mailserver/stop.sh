#!/bin/bash
# Stops the stand-in mail servers (dovecot's master with its children, and smtp.py) that start.sh started with
# the same DATA_DIR. Usage: stop.sh DATA_DIR
pids=$(cat "$1/run/master.pid" "$1/smtp.pid" 2>/dev/null)
kill $pids 2>/dev/null
for pid in $pids; do
	for i in $(seq 50); do kill -0 $pid 2>/dev/null || continue 2; sleep 0.2; done
	echo "process $pid is still running" >&2; exit 1
done
rm -f "$1/smtp.pid"

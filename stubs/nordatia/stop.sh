#!/usr/bin/env bash
# Stands in for the maker's server nordatia.net: stops the stand-in that setup.sh started.
pid=/tmp/nordatia/server.pid
if [ -f "$pid" ]; then kill "$(cat "$pid")" 2>/dev/null || true; rm -f "$pid"; fi

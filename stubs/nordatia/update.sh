#!/usr/bin/env bash
# Stands in for the maker's update downloads on nordatia.net: zips the project's own build (src/bin/Debug/net48)
# as the portable copy of VERSION and writes the update manifest that Updater (src/UpdateInfo.cs) reads, both into
# /tmp/nordatia/www/downloads, which server.py serves. Usage: update.sh [VERSION] [--wrong-hash]
# (--wrong-hash writes a checksum the zip doesn't have, so the download must be refused). There is no Windows
# installer here, so "url" names the same zip.
set -euo pipefail
build="$(cd "$(dirname "$0")/../../src/bin/Debug/net48" && pwd)"
version="${1:-2.0}"
out=/tmp/nordatia/www/downloads
zip="TalkMail-Portable-$version.zip"
mkdir -p "$out"
tmp="$(mktemp -d)"
cp -r "$build" "$tmp/TalkMail"
rm -rf "$tmp/TalkMail/TalkMail Data"
touch "$tmp/TalkMail/portable.txt"   # what makes a copy portable (Settings.Portable)
rm -f "$out/$zip"
(cd "$tmp" && zip -qr "$out/$zip" TalkMail)
rm -rf "$tmp"
sum="$(sha256sum "$out/$zip" | cut -d' ' -f1)"
if [ "${2:-}" = --wrong-hash ]; then sum="$(echo wrong | sha256sum | cut -d' ' -f1)"; fi
size="$(stat -c %s "$out/$zip")"
url="https://nordatia.net/downloads/$zip"
cat > "$out/talkmail-update.json" <<JSON
{
  "version": "$version",
  "released": "$(date +%F)",
  "headline": "TalkMail $version, built from this project's own output.",
  "notes": ["The portable copy is a zip of src/bin/Debug/net48."],
  "url": "$url", "sha256": "$sum", "size": $size,
  "portableUrl": "$url", "portableSha256": "$sum", "portableSize": $size
}
JSON
echo "$out/talkmail-update.json: TalkMail $version, $url ($size bytes, sha256 $sum)"

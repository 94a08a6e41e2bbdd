#!/usr/bin/env bash
# Stand-in for the game's patch mirror (the real server cannot be had here).
# Writes DIR/manifest.txt ("<md5> <size> <path>" for every file under DIR, plus "delete <path>" for
# each extra argument), then serves DIR over HTTP on 127.0.0.1:PORT.
# Usage: stubs/patch-mirror.sh DIR PORT [DELETED_PATH...]
set -euo pipefail
dir=$1 port=$2
shift 2
cd "$dir"
manifest=$(find . -type f ! -path ./manifest.txt -printf '%P\n' | sort | while IFS= read -r f; do
  echo "$(md5sum < "$f" | cut -d' ' -f1) $(stat -c %s "$f") $f"
done)
for d in "$@"; do manifest+=$'\n'"delete $d"; done
printf '%s\n' "$manifest" > manifest.txt
exec python3 -m http.server "$port" --bind 127.0.0.1

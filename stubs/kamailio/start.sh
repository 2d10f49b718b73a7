#!/bin/sh
# Starts Debian's kamailio with this folder's config as the PBX on 127.0.0.1:5080 (UDP and TCP).
# Usage: start.sh [-b] [DIR]   -b: in the background (pid in DIR/kamailio.pid); DIR: runtime folder
# (default: a new temporary folder). Stop a background one with: kill $(cat DIR/kamailio.pid)
set -e
HERE=$(cd "$(dirname "$0")" && pwd)
BG=no
if [ "$1" = "-b" ]; then BG=yes; shift; fi
DIR=${1:-$(mktemp -d "${TMPDIR:-/tmp}/kamailio.XXXXXX")}
mkdir -p "$DIR/db"
DIR=$(cd "$DIR" && pwd)
cp "$HERE/db/version" "$HERE/db/subscriber" "$DIR/db/"
set -- -f "$HERE/kamailio.cfg" -A "DBURL=\"text://$DIR/db\"" -P "$DIR/kamailio.pid" -Y "$DIR" -E -m 32 -M 8
if [ "$BG" = yes ]; then
    kamailio "$@" -DD >"$DIR/kamailio.log" 2>&1 &
    i=0
    while [ ! -s "$DIR/kamailio.pid" ] && [ $i -lt 50 ]; do sleep 0.2; i=$((i+1)); done
    [ -s "$DIR/kamailio.pid" ] || { cat "$DIR/kamailio.log"; exit 1; }
    echo "kamailio em 127.0.0.1:5080, pid $(cat "$DIR/kamailio.pid"), log $DIR/kamailio.log"
else
    exec kamailio "$@" -DD
fi

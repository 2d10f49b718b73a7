#!/bin/sh
# Starts Debian's kamailio with this folder's config as the PBX on 127.0.0.1:5080 (UDP and TCP) and 127.0.0.1:5081
# (TLS, with a self-signed certificate made here by openssl in DIR).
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
[ -s "$DIR/tls.crt" ] || openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj /CN=127.0.0.1 \
    -keyout "$DIR/tls.key" -out "$DIR/tls.crt" 2>/dev/null
set -- -f "$HERE/kamailio.cfg" -A "DBURL=\"text://$DIR/db\"" -A "TLSCRT=\"$DIR/tls.crt\"" -A "TLSKEY=\"$DIR/tls.key\"" -P "$DIR/kamailio.pid" -Y "$DIR" -E -m 32 -M 8
if [ "$BG" = yes ]; then
    kamailio "$@" -DD >"$DIR/kamailio.log" 2>&1 &
    i=0
    while [ ! -s "$DIR/kamailio.pid" ] && [ $i -lt 50 ]; do sleep 0.2; i=$((i+1)); done
    [ -s "$DIR/kamailio.pid" ] || { cat "$DIR/kamailio.log"; exit 1; }
    echo "kamailio em 127.0.0.1:5080 (TLS: 5081), pid $(cat "$DIR/kamailio.pid"), log $DIR/kamailio.log"
else
    exec kamailio "$@" -DD
fi

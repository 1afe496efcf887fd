#!/usr/bin/env bash
# Stops what run/start.sh started for ZALRORIO_PORT (8080).
port=${ZALRORIO_PORT:-8080}
state=/tmp/zalrorio-$port
[ -f "$state/nginx.pid" ] && nginx -c "$state/nginx.conf" -s stop 2>/dev/null
for p in fastcgi standin; do
	[ -f "$state/$p.pid" ] && kill "$(cat "$state/$p.pid")" 2>/dev/null
	rm -f "$state/$p.pid"
done
exit 0

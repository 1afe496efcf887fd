#!/usr/bin/env bash
# The test command. Starts what the tests talk to, runs them, stops it all:
#   127.0.0.1:8080  the program (run/start.sh), cluster server role, its stand-in on 14330
#   127.0.0.1:8091  a second instance, cluster client of 127.0.0.1:8090 (a cluster server with its stand-in on 14332)
#   127.0.0.1:14331 a stand-in for the tests that drive the program's classes in-process
# ZALRORIO_TEST_OFFSET (0) moves every port, so that several checkouts can run their tests at once.
set -euo pipefail
o=${ZALRORIO_TEST_OFFSET:-0}
root=$(cd "$(dirname "$0")/.." && pwd)
cd "$root"
stop_all() {
	for p in 8080 8090 8091; do ZALRORIO_PORT=$((p + o)) run/stop.sh; done
	[ -f $tmp/standin.pid ] && kill "$(cat $tmp/standin.pid)" 2>/dev/null
	true
}
trap stop_all EXIT

tmp=/tmp/zalrorio-tests-$o
ZALRORIO_PORT=$((8080 + o)) ZALRORIO_DB_PORT=$((14330 + o)) ZALRORIO_SMTP_PORT=$((2525 + o)) ZALRORIO_CLUSTER_SERVER=True run/start.sh
ZALRORIO_PORT=$((8090 + o)) ZALRORIO_DB_PORT=$((14332 + o)) ZALRORIO_CLUSTER_SERVER=True run/start.sh
ZALRORIO_PORT=$((8091 + o)) ZALRORIO_CLUSTER_SERVER_URL=http://127.0.0.1:$((8090 + o))/ChatNLBService.ashx run/start.sh

mkdir -p $tmp
nohup dotnet stubs/SqlServerStandIn/bin/Debug/net10.0/SqlServerStandIn.dll --port $((14331 + o)) >$tmp/standin.log 2>&1 &
echo $! >$tmp/standin.pid
for i in $(seq 1 60); do (exec 3<>/dev/tcp/127.0.0.1/$((14331 + o))) 2>/dev/null && break; sleep 0.5; done

dotnet test tests/ZalroRio.Tests/ZalroRio.Tests.csproj

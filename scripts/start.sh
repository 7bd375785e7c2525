#!/bin/bash
# Starts the whole server on 127.0.0.1:8080: MariaDB with the schema, the EMS stand-in on
# 127.0.0.1:8091, fastcgi-mono-server4 on 127.0.0.1:9000 and nginx. Logs go to /tmp/queueserver-*.log.
set -e
cd "$(dirname "$0")/.."
ROOT="$PWD"
scripts/db.sh
dotnet build src/QueueServer/QueueServer.csproj -nologo -v q
# Only what these scripts started (their pids are kept under /tmp) is ended before starting again.
for name in ems mono nginx; do
    [ -f /tmp/queueserver-$name.pid ] && kill "$(cat /tmp/queueserver-$name.pid)" 2>/dev/null || true
done
sleep 1
nohup python3 stubs/ems/ems_server.py 8091 > /tmp/queueserver-ems.log 2>&1 &
echo $! > /tmp/queueserver-ems.pid
MONO_IOMAP=all nohup fastcgi-mono-server4 /applications=/:"$ROOT/src/QueueServer" /socket=tcp:127.0.0.1:9000 > /tmp/queueserver-mono.log 2>&1 &
echo $! > /tmp/queueserver-mono.pid
nginx -c "$ROOT/conf/nginx.conf" -p "$ROOT/src/QueueServer"
for i in $(seq 60); do curl -sf http://127.0.0.1:8080/api/Table/version >/dev/null && break; sleep 1; done
echo "QueueServer: http://127.0.0.1:8080/api/Table/version -> $(curl -s http://127.0.0.1:8080/api/Table/version)"

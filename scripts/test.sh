#!/bin/bash
# Builds QueueServer and runs its tests: starts MariaDB and loads the schema first, and the EMS
# stand-in that the Program tests post to.
set -e
cd "$(dirname "$0")/.."
scripts/db.sh
# Only the EMS stand-in that these scripts started (its pid is kept under /tmp) is ended.
[ -f /tmp/queueserver-ems.pid ] && kill "$(cat /tmp/queueserver-ems.pid)" 2>/dev/null && sleep 1 || true
nohup python3 stubs/ems/ems_server.py 8091 > /tmp/queueserver-ems.log 2>&1 &
echo $! > /tmp/queueserver-ems.pid
trap 'kill "$(cat /tmp/queueserver-ems.pid)" 2>/dev/null || true' EXIT
MONO_IOMAP=all dotnet test tests/QueueServer.Tests

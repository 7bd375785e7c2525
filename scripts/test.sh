#!/bin/bash
# Builds QueueServer and runs its tests: starts MariaDB and loads the schema first, and the EMS
# stand-in that the Program tests post to.
set -e
cd "$(dirname "$0")/.."
scripts/db.sh
pkill -f ems_server.py || true
nohup python3 stubs/ems/ems_server.py 8091 > /tmp/queueserver-ems.log 2>&1 &
trap 'pkill -f ems_server.py || true' EXIT
MONO_IOMAP=all dotnet test tests/QueueServer.Tests

#!/bin/bash
# Starts MariaDB with conf/mariadb.cnf when it is not running (restarts it when that file changed)
# and loads the schema and the school records' stand-in stubs/sias.sql (they only add what is missing).
set -e
cd "$(dirname "$0")/.."
CNF=/etc/mysql/mariadb.conf.d/99-queueserver.cnf
if ! cmp -s conf/mariadb.cnf "$CNF"; then
    cp conf/mariadb.cnf "$CNF"
    service mariadb stop >/dev/null 2>&1 || true
fi
mysqladmin ping >/dev/null 2>&1 || service mariadb start >/dev/null
for i in $(seq 30); do mysqladmin ping >/dev/null 2>&1 && break; sleep 1; done
mysql < src/QueueServer/App_Data/schema.sql
mysql < stubs/sias.sql

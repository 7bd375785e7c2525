#!/bin/bash
# Starts MariaDB when it is not running and loads the schema (it only adds what is missing).
set -e
cd "$(dirname "$0")/.."
mysqladmin ping >/dev/null 2>&1 || service mariadb start >/dev/null
for i in $(seq 30); do mysqladmin ping >/dev/null 2>&1 && break; sleep 1; done
mysql < src/QueueServer/App_Data/schema.sql

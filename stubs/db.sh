#!/usr/bin/env bash
# Brings up the server database stand-in: installs MariaDB from Debian's packages where it is
# missing, starts it where it is not running, and loads stubs/serverdb.sql into plazadb and plazatestdb.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mysqld_safe >/dev/null; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi
if ! mysqladmin ping --silent >/dev/null 2>&1; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
  (mysqld_safe >/dev/null 2>&1 &)
  for _ in $(seq 60); do mysqladmin ping --silent >/dev/null 2>&1 && break; sleep 1; done
fi
mysql -u root < serverdb.sql
# The tests' own copy, so that they leave plazadb to the service and its user.
sed s/plazadb/plazatestdb/ serverdb.sql | mysql -u root
echo "server database stand-in ready on localhost:3306"

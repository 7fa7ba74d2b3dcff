#!/usr/bin/env bash
# Stand-in for SQL Server: MariaDB (Debian's mariadb-server) in MSSQL mode on 127.0.0.1:3306.
# Installs it when missing, starts it, creates the databases and the user that the settings name
# (appsettings.json of the example and the tests) and applies the schema src/DB/Schema.sql to each.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
schema="$here/../src/DB/Schema.sql"
if ! command -v mariadbd >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi
if ! mariadb-admin ping --silent >/dev/null 2>&1; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
  setsid nohup mariadbd --user=mysql --bind-address=127.0.0.1 --port=3306 --sql-mode=MSSQL >/tmp/mariadb.log 2>&1 < /dev/null &
  for _ in $(seq 60); do mariadb-admin ping --silent >/dev/null 2>&1 && break; sleep 1; done
fi
mariadb -e "SET GLOBAL sql_mode = 'MSSQL';
  CREATE USER IF NOT EXISTS 'galrevan'@'127.0.0.1' IDENTIFIED BY 'galrevan';
  CREATE USER IF NOT EXISTS 'galrevan'@'localhost' IDENTIFIED BY 'galrevan';
  GRANT ALL ON \`galrevan\_pm%\`.* TO 'galrevan'@'127.0.0.1';
  GRANT ALL ON \`galrevan\_pm%\`.* TO 'galrevan'@'localhost';"
for db in galrevan_pm galrevan_pm_app; do
  mariadb -e "CREATE DATABASE IF NOT EXISTS $db"
  mariadb --init-command="SET SESSION sql_mode = 'MSSQL'" "$db" < "$schema"
done
echo "MariaDB (SQL Server stand-in) is up on 127.0.0.1:3306 with galrevan_pm and galrevan_pm_app"

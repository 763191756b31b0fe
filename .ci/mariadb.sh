#!/usr/bin/env bash
# Starts Debian's MariaDB on this machine (the task store's database; SQL Server can't be had):
# installs it if missing, starts mariadbd in the background (no systemd here), waits until it
# answers, lets it take 1000 connections, then makes database EvviriaWebReader and user
# evviria/evviria on localhost and 127.0.0.1. Safe to run again.
set -euo pipefail

if ! command -v mariadbd >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server mariadb-client >/dev/null
fi

if ! mariadb-admin --user=root ping >/dev/null 2>&1; then
  install -d -o mysql -g mysql /run/mysqld
  [ -d /var/lib/mysql/mysql ] || mariadb-install-db --user=mysql --datadir=/var/lib/mysql >/dev/null
  setsid mysqld_safe --user=mysql --bind-address=127.0.0.1 </dev/null >/var/log/mariadb-start.log 2>&1 &
  for _ in $(seq 60); do
    mariadb-admin --user=root ping >/dev/null 2>&1 && break
    sleep 1
  done
  mariadb-admin --user=root ping >/dev/null || { echo "MariaDB did not start" >&2; tail -20 /var/log/mariadb-start.log >&2; exit 1; }
fi

# The reader's connection string asks for min pool size=100 per process (SQL Server style);
# MariaDB's default of 151 connections would run out with two processes.
mariadb --user=root <<'SQL'
SET GLOBAL max_connections = 1000;
CREATE DATABASE IF NOT EXISTS EvviriaWebReader CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'evviria'@'localhost' IDENTIFIED BY 'evviria';
CREATE USER IF NOT EXISTS 'evviria'@'127.0.0.1' IDENTIFIED BY 'evviria';
ALTER USER 'evviria'@'localhost' IDENTIFIED BY 'evviria';
ALTER USER 'evviria'@'127.0.0.1' IDENTIFIED BY 'evviria';
GRANT ALL PRIVILEGES ON EvviriaWebReader.* TO 'evviria'@'localhost', 'evviria'@'127.0.0.1';
SQL
echo "MariaDB is up: database EvviriaWebReader, user evviria on 127.0.0.1:3306"

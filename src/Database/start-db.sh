#!/usr/bin/env bash
# Installs Debian's MariaDB when it is missing, starts it on 127.0.0.1, creates the dbo database
# and the user that StoredProcedure connects as, and loads schema.sql into a clean dbo database.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)

if ! command -v mariadbd >/dev/null 2>&1; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server
fi

if ! mariadb-admin ping --silent >/dev/null 2>&1; then
  mkdir -p /run/mysqld
  chown mysql:mysql /run/mysqld
  (mariadbd-safe --bind-address=127.0.0.1 >/dev/null 2>&1 &)
  for _ in $(seq 1 60); do
    mariadb-admin ping --silent >/dev/null 2>&1 && break
    sleep 1
  done
fi

mariadb -u root <<'SQL'
DROP DATABASE IF EXISTS dbo;
CREATE DATABASE dbo;
CREATE USER IF NOT EXISTS 'vbecs'@'127.0.0.1' IDENTIFIED BY 'vbecs';
GRANT ALL PRIVILEGES ON dbo.* TO 'vbecs'@'127.0.0.1';
SQL
mariadb -u root dbo < "$here/schema.sql"
echo "MariaDB is running on 127.0.0.1:3306 with a clean dbo database."

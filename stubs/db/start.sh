#!/usr/bin/env bash
# Stand-in for the game emulator's MySQL servers: installs MariaDB from Debian's packages when it
# is missing, starts it on 127.0.0.1 (port DB_PORT, default 3306) with its data under .stubs/,
# and creates the auth database and a characters and a world database per expansion, each from
# the stand-in layouts beside this script. Safe to run again: tables are created only if missing.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
root="$(cd "$here/../.." && pwd)"
port="${DB_PORT:-3306}"
data="$root/.stubs/mariadb"
sock="$data/mysqld.sock"

if ! command -v mariadbd >/dev/null; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -q && apt-get install -y -q mariadb-server mariadb-client
fi

sql() { mariadb --protocol=socket -S "$sock" -uroot "$@"; }

if ! sql -e "SELECT 1" >/dev/null 2>&1; then
  mkdir -p "$data"
  [ -d "$data/mysql" ] || mariadb-install-db --user=root --datadir="$data" --auth-root-authentication-method=socket >/dev/null
  nohup mariadbd --user=root --datadir="$data" --socket="$sock" --pid-file="$data/mysqld.pid" \
    --bind-address=127.0.0.1 --port="$port" --skip-name-resolve >"$data/server.log" 2>&1 &
  for _ in $(seq 1 60); do sql -e "SELECT 1" >/dev/null 2>&1 && break; sleep 1; done
fi

sql -e "CREATE USER IF NOT EXISTS 'evdanix'@'127.0.0.1' IDENTIFIED BY 'evdanix';
        GRANT ALL PRIVILEGES ON *.* TO 'evdanix'@'127.0.0.1'; FLUSH PRIVILEGES;"

for prefix in ${DB_PREFIXES:-evdanix}; do
  sql -e "CREATE DATABASE IF NOT EXISTS \`${prefix}_auth\`"
  sql "${prefix}_auth" < "$here/auth.sql"
  for exp in tbc wotlk cata mop legion; do
    for kind in characters world; do
      sql -e "CREATE DATABASE IF NOT EXISTS \`${prefix}_${exp}_${kind}\`"
      sql "${prefix}_${exp}_${kind}" < "$here/$kind.sql"
    done
  done
done
echo "MariaDB is up on 127.0.0.1:$port"

#!/usr/bin/env bash
# Starts the stand-in database on this machine, unless it already answers: a MariaDB of its own
# (data dir and socket in a temp dir, TCP on 127.0.0.1:3307, names case-insensitive as on the
# ERP's Oracle database), then loads intex.sql into it anew.
set -e
here=$(cd "$(dirname "$0")" && pwd)
client="--no-defaults -h127.0.0.1 -P3307 -uroot"
if ! mariadb-admin $client ping >/dev/null 2>&1; then
  dir=$(mktemp -d)
  mariadb-install-db --no-defaults --user=root --datadir="$dir/data" --auth-root-authentication-method=normal >"$dir/install.log"
  mariadbd --no-defaults --user=root --datadir="$dir/data" --socket="$dir/sock" --pid-file="$dir/pid" \
    --bind-address=127.0.0.1 --port=3307 --lower-case-table-names=1 >"$dir/server.log" 2>&1 &
  for i in $(seq 60); do mariadb-admin $client ping >/dev/null 2>&1 && break; sleep 1; done
fi
mariadb $client < "$here/intex.sql"

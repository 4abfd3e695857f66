#!/usr/bin/env bash
# Builds and runs every test: installs the Debian packages the tests need, starts the local servers
# on 127.0.0.1 (stopped at the end), then `dotnet test`.
# Usage: bash scripts/test.sh [solution-or-test-project]   (default: Security.sln)
set -euo pipefail
cd "$(dirname "$0")/.."
root=$(pwd)

packages=(postgresql unixodbc odbc-postgresql odbc-mariadb mariadb-server slapd ldap-utils)
missing=()
for p in "${packages[@]}"; do
  dpkg -s "$p" >/dev/null 2>&1 || missing+=("$p")
done
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi

work=$(mktemp -d /tmp/security-tests.XXXXXX)
chmod 755 "$work"
pids=()
cleanup() {
  for p in "${pids[@]}"; do kill "$p" 2>/dev/null || true; done
  [ -n "${pgbin:-}" ] && runuser -u postgres -- "$pgbin/pg_ctl" -D "$work/pg" -m fast stop >/dev/null 2>&1 || true
  rm -rf "$work"
}
trap cleanup EXIT

free_port() { python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1",0)); print(s.getsockname()[1])'; }

# PostgreSQL: user postgres, trust authentication
pgbin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -1)
export TEST_PG_PORT=$(free_port)
mkdir -p "$work/pg" "$work/pgsock"; chown postgres "$work/pg" "$work/pgsock"
runuser -u postgres -- "$pgbin/initdb" -D "$work/pg" -A trust -U postgres >/dev/null
runuser -u postgres -- "$pgbin/pg_ctl" -D "$work/pg" -l "$work/pg/log" -w \
  -o "-c listen_addresses=127.0.0.1 -p $TEST_PG_PORT -k $work/pgsock" start >/dev/null
export TEST_PG_CONNECTION="Host=127.0.0.1;Port=$TEST_PG_PORT;Username=postgres;Database=postgres"

# MariaDB: user root without password over TCP
export TEST_MARIADB_PORT=$(free_port)
mkdir -p "$work/maria"; chown mysql "$work/maria"
mariadb-install-db --user=mysql --datadir="$work/maria" --auth-root-authentication-method=normal >/dev/null 2>&1
mariadbd --user=mysql --datadir="$work/maria" --port="$TEST_MARIADB_PORT" --bind-address=127.0.0.1 \
  --socket="$work/maria/maria.sock" >"$work/maria.log" 2>&1 &
pids+=($!)
for i in $(seq 1 60); do
  mariadb --socket="$work/maria/maria.sock" -uroot -e 'select 1' >/dev/null 2>&1 && break; sleep 0.5
done
export TEST_MARIADB_SOCKET="$work/maria/maria.sock"

# unixODBC: drivers by name ("PostgreSQL Unicode", "MariaDB Unicode"), no DSN
mkdir -p "$work/odbc"; cp /etc/odbcinst.ini "$work/odbc/"; : > "$work/odbc/odbc.ini"
export ODBCSYSINI="$work/odbc"
export TEST_ODBC_PG="Driver={PostgreSQL Unicode};Server=127.0.0.1;Port=$TEST_PG_PORT;Database=postgres;Uid=postgres;Pwd=x;"
export TEST_ODBC_MARIADB="Driver={MariaDB Unicode};Server=127.0.0.1;Port=$TEST_MARIADB_PORT;Uid=root;Pwd=;"

# slapd: 002's example directory (dc=example,dc=org, memberof overlay), anonymous reads
export TEST_LDAP_PORT=$(free_port)
mkdir -p "$work/ldap"
sed "s|@WORK@|$work/ldap|g" 002_RepositoryUserDirectoryConnector/ldap/slapd.conf > "$work/slapd.conf"
slapd -f "$work/slapd.conf" -h "ldap://127.0.0.1:$TEST_LDAP_PORT/"
for i in $(seq 1 40); do ldapsearch -x -H "ldap://127.0.0.1:$TEST_LDAP_PORT/" -b "" -s base >/dev/null 2>&1 && break; sleep 0.25; done
pids+=($(cat "$work/ldap/slapd.pid"))
ldapadd -x -H "ldap://127.0.0.1:$TEST_LDAP_PORT/" -D cn=admin,dc=example,dc=org -w secret \
  -f 002_RepositoryUserDirectoryConnector/ldap/example.ldif >/dev/null

export TEST_WORK="$work"
export PROTECTEDDATA_KEYS="$work/protecteddata-keys"
export GALTAREN_MASTER_KEY_FILE="$work/master.key"
dotnet test "${1:-Security.sln}"

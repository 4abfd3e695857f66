#!/usr/bin/env bash
# Runs the example host against a local server that this script starts on 127.0.0.1 for the run and
# stops at the end (a temporary folder, a spare port):
#   bash examples/UdcHost/run.sh odbc [user ...]   PostgreSQL with 008's example tables, connector ODBC
#   bash examples/UdcHost/run.sh ldap [user ...]   slapd with 002's example directory, AdvancedLDAP
# Further "Setting=Value" arguments go to the host too (e.g. "Use optimized query=true").
# Needs the Debian packages that scripts/test.sh installs.
set -euo pipefail
cd "$(dirname "$0")/../.."
work=$(mktemp -d /tmp/udchost.XXXXXX); chmod 755 "$work"
port=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1",0)); print(s.getsockname()[1])')
mode=${1:-}; shift || true
case "$mode" in
  odbc)
    pgbin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -1)
    trap 'runuser -u postgres -- "$pgbin/pg_ctl" -D "$work/pg" -m fast stop >/dev/null; rm -rf "$work"' EXIT
    mkdir -p "$work/pg"; chown postgres "$work/pg"
    runuser -u postgres -- "$pgbin/initdb" -D "$work/pg" -A trust -U postgres >/dev/null
    runuser -u postgres -- "$pgbin/pg_ctl" -D "$work/pg" -l "$work/pg/log" -w \
      -o "-c listen_addresses=127.0.0.1 -p $port -k $work/pg" start >/dev/null
    PGOPTIONS=--client-min-messages=warning psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -p "$port" -U postgres -f 008_RepositoryUserDirectoryConnector/sql/example-tables.sql
    dotnet run --project examples/UdcHost -- ODBC \
      "Connection string part 1=Driver={PostgreSQL Unicode};Server=127.0.0.1;Port=$port;Database=postgres;Uid=postgres;" \
      "Connection string part 2 (secret)=Pwd=x;" "User directory name=example" "Users table=udc_users" "Attributes table=udc_attributes" "$@" ;;
  ldap)
    trap 'kill "$(cat "$work/slapd.pid")" 2>/dev/null; rm -rf "$work"' EXIT
    sed "s|@WORK@|$work|g" 002_RepositoryUserDirectoryConnector/ldap/slapd.conf > "$work/slapd.conf"
    slapd -f "$work/slapd.conf" -h "ldap://127.0.0.1:$port/"
    for i in $(seq 1 40); do ldapsearch -x -H "ldap://127.0.0.1:$port/" -b "" -s base >/dev/null 2>&1 && break; sleep 0.25; done
    ldapadd -x -H "ldap://127.0.0.1:$port/" -D cn=admin,dc=example,dc=org -w secret \
      -f 002_RepositoryUserDirectoryConnector/ldap/example.ldif >/dev/null
    dotnet run --project examples/UdcHost -- AdvancedLDAP "Host=127.0.0.1:$port" "Base DN=dc=example,dc=org" \
      "User directory name=example" "Attribute name of account=uid" "Attribute name of display name=cn" \
      "Attribute value of node type identifying a group=groupOfNames" "$@" ;;
  *) rmdir "$work"; echo "usage: bash examples/UdcHost/run.sh odbc|ldap [user ...]" >&2; exit 2 ;;
esac

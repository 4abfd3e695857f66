#!/usr/bin/env bash
# Starts 004_GaltaRen on this machine: builds it, makes a self-signed certificate for its HTTPS port
# (in the build output's certs/, where appsettings.json points), starts a local PostgreSQL for
# pg_setup (user postgres, trust authentication, port $GALTAREN_PG_PORT, default 55432, data in
# $GALTAREN_DIR, default /tmp/galtaren) and runs the service in the foreground on https://localhost:$GALTAREN_PORT
# (default 8443). The QRS and Obrefen it talks to: bash scripts/start-standins.sh.
# Usage: bash scripts/start-galtaren.sh [extra settings, e.g. --Swagger:Enable=false]
set -euo pipefail
cd "$(dirname "$0")/.."
dir=${GALTAREN_DIR:-/tmp/galtaren}
port=${GALTAREN_PORT:-8443}
pgport=${GALTAREN_PG_PORT:-55432}
out=004_GaltaRen/bin/Debug/net10.0
mkdir -p "$dir"

dotnet build -v q 004_GaltaRen/GaltaRen.csproj >/dev/null

mkdir -p "$out/certs"
if [ ! -f "$out/certs/galtaren.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -keyout "$out/certs/galtaren.key" -out "$out/certs/galtaren.pem" \
    -days 365 -subj "/CN=localhost" -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" 2>/dev/null
fi

dpkg -s postgresql >/dev/null 2>&1 || { apt-get update -qq; DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null; }
pgbin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -1)
if [ ! -f "$dir/pg/PG_VERSION" ]; then
  mkdir -p "$dir/pg"; chown postgres "$dir/pg"
  runuser -u postgres -- "$pgbin/initdb" -D "$dir/pg" -A trust -U postgres >/dev/null
fi
runuser -u postgres -- "$pgbin/pg_ctl" -D "$dir/pg" status >/dev/null 2>&1 ||
  runuser -u postgres -- "$pgbin/pg_ctl" -D "$dir/pg" -l "$dir/pg/log" -w \
    -o "-c listen_addresses=localhost -p $pgport -k $dir/pg" start >/dev/null
echo "PostgreSQL for pg_setup: localhost:$pgport, user postgres (any password), database postgres"

export PROTECTEDDATA_KEYS=${PROTECTEDDATA_KEYS:-$dir/protecteddata-keys}
export GALTAREN_MASTER_KEY_FILE=${GALTAREN_MASTER_KEY_FILE:-$dir/master.key}
echo "GaltaRen on https://localhost:$port (health: /health, setup page: /v1/setup/ui/setup.html, logs in $out/logs)"
cd "$out"
exec dotnet GaltaRen.dll --Server:Port="$port" "$@"

#!/usr/bin/env bash
# Starts the stand-ins 004_GaltaRen talks to, on 127.0.0.1, in the background:
#   QRS stand-in   http://127.0.0.1:$QRS_PORT/qrs/ (default 4242) and its hub on https://localhost:$HUB_PORT (4243)
#   Obrefen stand-in http://127.0.0.1:$OBREFEN_PORT/qdc (default 8080)
# The hub's certificate is issued by a CA made here (in $STANDINS_DIR, default /tmp/galtaren-standins),
# which is added to the system trust store (update-ca-certificates), so that default TLS validation
# (obrefen_jwt_validate) accepts it. Usage: bash scripts/start-standins.sh [stop]
set -euo pipefail
cd "$(dirname "$0")/.."
dir=${STANDINS_DIR:-/tmp/galtaren-standins}
mkdir -p "$dir"

for name in qrs obrefen; do
  if [ -f "$dir/$name.pid" ]; then kill "$(cat "$dir/$name.pid")" 2>/dev/null || true; rm -f "$dir/$name.pid"; fi
done
[ "${1:-}" = stop ] && exit 0

if [ ! -f "$dir/hub.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -keyout "$dir/ca.key" -out "$dir/ca.crt" -days 365 \
    -subj "/CN=GaltaRen stand-ins CA" -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -keyout "$dir/hub.key" -out "$dir/hub.csr" -subj "/CN=localhost" 2>/dev/null
  printf 'subjectAltName=DNS:localhost,IP:127.0.0.1\nbasicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\n' > "$dir/hub.ext"
  openssl x509 -req -in "$dir/hub.csr" -CA "$dir/ca.crt" -CAkey "$dir/ca.key" -CAcreateserial -days 365 \
    -extfile "$dir/hub.ext" -out "$dir/hub.crt" 2>/dev/null
fi
if ! cmp -s "$dir/ca.crt" /usr/local/share/ca-certificates/galtaren-standins.crt; then
  cp "$dir/ca.crt" /usr/local/share/ca-certificates/galtaren-standins.crt
  update-ca-certificates >/dev/null
fi

dotnet build -v q stubs/Qrs/Qrs.csproj >/dev/null
dotnet build -v q stubs/Obrefen/Obrefen.csproj >/dev/null
nohup dotnet stubs/Qrs/bin/Debug/net10.0/Stubs.Qrs.dll --Qrs:Port="${QRS_PORT:-4242}" --Qrs:HubPort="${HUB_PORT:-4243}" \
  --Qrs:HubCertificate="$dir/hub.crt" --Qrs:HubKey="$dir/hub.key" >"$dir/qrs.log" 2>&1 &
echo $! > "$dir/qrs.pid"
nohup dotnet stubs/Obrefen/bin/Debug/net10.0/Stubs.Obrefen.dll --Obrefen:Port="${OBREFEN_PORT:-8080}" \
  ${OBREFEN_SESSION_TIMEOUT:+--Obrefen:SessionTimeoutSeconds=$OBREFEN_SESSION_TIMEOUT} >"$dir/obrefen.log" 2>&1 &
echo $! > "$dir/obrefen.pid"
for port in "${QRS_PORT:-4242}" "${OBREFEN_PORT:-8080}"; do
  for i in $(seq 1 60); do (echo >"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.5; done
done
echo "QRS stand-in http://127.0.0.1:${QRS_PORT:-4242}/qrs/, hub https://localhost:${HUB_PORT:-4243}, Obrefen stand-in http://127.0.0.1:${OBREFEN_PORT:-8080}/qdc (logs in $dir)"

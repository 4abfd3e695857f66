#!/usr/bin/env bash
# Runs the message queue example against a local PostgreSQL that this script starts on 127.0.0.1 for the run
# and stops at the end (a temporary folder, a spare port), with 006's sql/sensemq.sql applied:
#   bash examples/MessageQueue/run.sh [topic ...]    (default: greeting alert)
# The example listens for target "example" on the topics given; the script then inserts messages on the
# topics greeting and alert for that target, and one greeting for target "other", which is not printed.
# Needs the Debian packages that scripts/test.sh installs.
set -euo pipefail
cd "$(dirname "$0")/../.."
[ $# -gt 0 ] || set -- greeting alert
work=$(mktemp -d /tmp/messagequeue.XXXXXX); chmod 755 "$work"
port=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1",0)); print(s.getsockname()[1])')
pgbin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -1)
stop() {
  if [ -n "${app:-}" ]; then exec 3>&-; wait "$app" || true; fi
  runuser -u postgres -- "$pgbin/pg_ctl" -D "$work/pg" -m fast stop >/dev/null; rm -rf "$work"
}
trap stop EXIT
mkdir -p "$work/pg"; chown postgres "$work/pg"
runuser -u postgres -- "$pgbin/initdb" -D "$work/pg" -A trust -U postgres >/dev/null
runuser -u postgres -- "$pgbin/pg_ctl" -D "$work/pg" -l "$work/pg/log" -w \
  -o "-c listen_addresses=127.0.0.1 -p $port -k $work/pg" start >/dev/null
sql() { psql -q -tA -v ON_ERROR_STOP=1 -h 127.0.0.1 -p "$port" -U postgres "$@"; }
PGOPTIONS=--client-min-messages=warning sql -f 006_GarvovexServiceUtils/sql/sensemq.sql

# The example reads its standard input from a pipe that stays open (fd 3) until the end of the run.
mkfifo "$work/in"
dotnet run --project examples/MessageQueue -- Postgres:Host=127.0.0.1 "Postgres:Port=$port" \
  Postgres:Database=postgres Postgres:Username=postgres Target=example "$@" < "$work/in" > >(tee "$work/out") &
app=$!
exec 3> "$work/in"
for i in $(seq 1 240); do grep -qs '^Listening' "$work/out" && break; sleep 0.5; done

publish() { sql -v topic="$1" -v target="$2" -v data="$3" <<< "INSERT INTO sensemq (topic, target, data) VALUES (:'topic', :'target', :'data');"; }
publish greeting example '{"text":"hello"}'
publish alert example '{"level":"high","text":"disk full"}'
publish greeting other '{"text":"for another target"}'
publish greeting example '{"text":"bye"}'

# Done when no message for target "example" on the topics given is left in the table (each is deleted once
# its handler has run).
topics="{$(IFS=,; echo "$*")}"
for i in $(seq 1 60); do
  [ "$(sql -v topics="$topics" <<< "SELECT count(*) FROM sensemq WHERE target = 'example' AND topic = ANY (:'topics'::text[]);")" = 0 ] && break
  sleep 0.5
done

#!/usr/bin/env bash
# Installs and starts what the tests and the example need: PostgreSQL and NATS with JetStream.
# Idempotent: each step runs only where its result is missing.
set -euo pipefail

PG_PASSWORD="${ELLADEX_PG_PASSWORD:-postgres}"
DATABASES=(elladex_multidb elladex_multidb_second)
NATS_PORT="${ELLADEX_NATS_PORT:-4222}"
NATS_STORE=/tmp/elladex-nats

missing=()
command -v nats-server >/dev/null 2>&1 || missing+=(nats-server)
ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1 || missing+=(postgresql)
if [ "${#missing[@]}" -gt 0 ]; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update
  apt-get install -y --no-install-recommends "${missing[@]}"
fi

# PostgreSQL: the first cluster, created if the package made none.
if [ -z "$(pg_lsclusters -h)" ]; then
  pg_createcluster "$(ls /usr/lib/postgresql | sort -n | tail -n 1)" main
fi
read -r pg_version pg_cluster _ pg_status _ <<<"$(pg_lsclusters -h | head -n 1)"
if [ "$pg_status" != online ]; then
  pg_ctlcluster "$pg_version" "$pg_cluster" start
fi

# NATS with JetStream, detached so it outlives this script.
if ! pgrep -x nats-server >/dev/null; then
  mkdir -p "$NATS_STORE"
  setsid nohup nats-server -js -a 127.0.0.1 -p "$NATS_PORT" -sd "$NATS_STORE" \
    >"$NATS_STORE.log" 2>&1 </dev/null &
fi

for _ in $(seq 1 100); do
  if runuser -u postgres -- pg_isready -q && (exec 3<>"/dev/tcp/127.0.0.1/$NATS_PORT") 2>/dev/null; then
    break
  fi
  sleep 0.2
done
runuser -u postgres -- pg_isready -q || { echo "PostgreSQL не принимает подключения" >&2; exit 1; }
(exec 3<>"/dev/tcp/127.0.0.1/$NATS_PORT") 2>/dev/null || { echo "NATS не принимает подключения" >&2; exit 1; }

psql_postgres() { (cd / && runuser -u postgres -- psql -v ON_ERROR_STOP=1 -qtA "$@"); }
psql_postgres -c "ALTER USER postgres PASSWORD '$PG_PASSWORD'" >/dev/null
for db in "${DATABASES[@]}"; do
  if [ -z "$(psql_postgres -c "SELECT 1 FROM pg_database WHERE datname = '$db'")" ]; then
    psql_postgres -c "CREATE DATABASE $db" >/dev/null
  fi
done
echo "services: PostgreSQL and NATS (JetStream) are up"

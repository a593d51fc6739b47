#!/usr/bin/env bash
# Starts, on loopback and only where not already running, the two servers the tests and the
# example use: Redis (the virtual PLC and the debug channel) and PostgreSQL 15 (the DbContext).
# Settings: WCS_REDIS (default 127.0.0.1:6379) and WCS_PG (an Npgsql connection string to
# 127.0.0.1, default below); the PostgreSQL role it names is created with CREATEDB where missing.
set -euo pipefail

redis_url=${WCS_REDIS:-127.0.0.1:6379}
redis_hostport=${redis_url%%,*}
redis_port=${redis_hostport##*:}
pg=${WCS_PG:-Host=127.0.0.1;Port=5432;Username=wcs;Password=wcs;Database=wcs}

# the value of one key of the Npgsql connection string
pg_field() {
    printf '%s\n' "$pg" | tr ';' '\n' | sed -n "s/^[[:space:]]*$1[[:space:]]*=[[:space:]]*//Ip" | head -n 1
}

apt_updated=
install() {
    [ -n "$apt_updated" ] || { apt-get update -qq; apt_updated=1; }
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "$@" >/dev/null
}

wait_for() {
    for _ in $(seq 1 60); do
        if "$@" >/dev/null 2>&1; then return 0; fi
        sleep 0.5
    done
    echo "services.sh: not ready: $*" >&2
    return 1
}

# Redis
command -v redis-server >/dev/null || install redis-server
if ! redis-cli -h 127.0.0.1 -p "$redis_port" ping >/dev/null 2>&1; then
    redis-server --bind 127.0.0.1 --port "$redis_port" --daemonize yes --save '' --appendonly no >/dev/null
fi
wait_for redis-cli -h 127.0.0.1 -p "$redis_port" ping

# PostgreSQL 15: the default cluster, made where missing
command -v pg_ctlcluster >/dev/null || install postgresql-15
pg_lsclusters -h | grep -q '^15 main ' || pg_createcluster 15 main >/dev/null
pg_port=$(pg_lsclusters -h | awk '$1 == "15" && $2 == "main" { print $3 }')
if ! pg_isready -q -h 127.0.0.1 -p "$pg_port"; then
    pg_ctlcluster 15 main start
fi
wait_for pg_isready -h 127.0.0.1 -p "$pg_port"

runuser -u postgres -- psql -q -p "$pg_port" -v ON_ERROR_STOP=1 \
    -v user="$(pg_field Username)" -v password="$(pg_field Password)" <<'SQL'
SELECT format('CREATE ROLE %I LOGIN CREATEDB PASSWORD %L', :'user', :'password')
WHERE NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = :'user') \gexec
SQL

echo "services: redis 127.0.0.1:$redis_port, postgresql 127.0.0.1:$pg_port"

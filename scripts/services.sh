#!/usr/bin/env bash
# Sourced by the other scripts: starts a throwaway PostgreSQL (as the postgres user) on 127.0.0.1:$ELLADEX_PG_PORT
# and nats-server -js on 127.0.0.1:$ELLADEX_NATS_PORT, each only where none runs there yet.
ELLADEX_PG_PORT=${ELLADEX_PG_PORT:-55432}
ELLADEX_NATS_PORT=${ELLADEX_NATS_PORT:-4222}
export ELLADEX_TT_PG="Host=127.0.0.1;Port=$ELLADEX_PG_PORT;Username=postgres"
export ELLADEX_TT_NATS="nats://127.0.0.1:$ELLADEX_NATS_PORT"
export NATS_URL="$ELLADEX_TT_NATS"

as_postgres() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }
port_open() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

if ! port_open "$ELLADEX_PG_PORT"; then
  pgbin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
  pgdata=/tmp/elladex-tt-pg
  rm -rf "$pgdata" && mkdir -p "$pgdata"
  [ "$(id -u)" = 0 ] && chown postgres "$pgdata"
  as_postgres "$pgbin/initdb" -D "$pgdata" -A trust -U postgres >/dev/null
  as_postgres "$pgbin/pg_ctl" -D "$pgdata" -l "$pgdata/server.log" -w \
    -o "-c listen_addresses=127.0.0.1 -p $ELLADEX_PG_PORT -k /tmp -c max_connections=300 -c fsync=off" start >/dev/null
fi

if ! port_open "$ELLADEX_NATS_PORT"; then
  natsdata=/tmp/elladex-tt-nats
  rm -rf "$natsdata"
  setsid nats-server -js -a 127.0.0.1 -p "$ELLADEX_NATS_PORT" -sd "$natsdata" >/tmp/elladex-tt-nats.log 2>&1 < /dev/null &
  for _ in $(seq 50); do port_open "$ELLADEX_NATS_PORT" && break; sleep 0.1; done
fi

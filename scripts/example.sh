#!/usr/bin/env bash
# Starts the example with all it needs: PostgreSQL and nats-server (as for the tests), the source and target
# databases with the example schema (some rows of two companies in the source), the tenant-ops stand-in
# serving example/profiles.json, and the example host. Ctrl-C stops it.
set -euo pipefail
cd "$(dirname "$0")/.."
. scripts/services.sh
pg="host=127.0.0.1 port=$ELLADEX_PG_PORT user=postgres"
for db in example_source example_target; do
  if [ -z "$(psql "$pg dbname=postgres" -tAc "SELECT 1 FROM pg_database WHERE datname = '$db'")" ]; then
    psql -q "$pg dbname=postgres" -c "CREATE DATABASE $db"
    psql -q "$pg dbname=$db" -v ON_ERROR_STOP=1 -f example/schema.sql
    [ "$db" = example_source ] && psql -q "$pg dbname=$db" -v ON_ERROR_STOP=1 -f example/seed.sql
  fi
done
dotnet build -v q example >/dev/null && dotnet build -v q stubs/TenantOps >/dev/null
dotnet stubs/TenantOps/bin/Debug/net10.0/tenant-ops.dll serve example/profiles.json &
trap 'kill $! 2>/dev/null' EXIT
cd example && dotnet bin/Debug/net10.0/Elladex.TenantTransfer.Example.dll

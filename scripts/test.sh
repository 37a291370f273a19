#!/usr/bin/env bash
# Starts PostgreSQL and nats-server on loopback where none runs, then builds and runs every test.
set -euo pipefail
cd "$(dirname "$0")/.."
. scripts/services.sh
dotnet test Elladex.TenantTransfer.slnx "$@"

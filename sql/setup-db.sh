#!/usr/bin/env bash
# Starts PostgreSQL 15 and creates the amswcs role, database and schema (idempotent; run as root).
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
pg_lsclusters -h | grep -q '^15 *main' || pg_createcluster 15 main >/dev/null
pg_ctlcluster 15 main start 2>/dev/null || true
for i in $(seq 60); do su postgres -c "pg_isready -q" && break; sleep 1; done
su postgres -c "psql -qtAc \"SELECT 1 FROM pg_roles WHERE rolname='amswcs'\"" | grep -q 1 \
    || su postgres -c "psql -qc \"CREATE ROLE amswcs LOGIN PASSWORD 'amswcs'\""
su postgres -c "psql -qtAc \"SELECT 1 FROM pg_database WHERE datname='amswcs'\"" | grep -q 1 \
    || su postgres -c "psql -qc \"CREATE DATABASE amswcs OWNER amswcs\""
PGPASSWORD=amswcs psql -q -h 127.0.0.1 -U amswcs -d amswcs -f "$here/schema.sql"

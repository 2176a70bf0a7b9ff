#!/usr/bin/env bash
# Installs (when missing) and starts the local PostgreSQL, and creates the automation database
# "selmevex" (owner "selmevex", password "selmevex", on 127.0.0.1:5432) with the schema of
# Selmevex.Core.Component.Automation/src/Automation/Implementation/Schema/selmevex.sql. Run as root; running it
# again changes nothing that is already there.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
schema="$here/../Selmevex.Core.Component.Automation/src/Automation/Implementation/Schema/selmevex.sql"

if ! command -v pg_ctlcluster >/dev/null || [ -z "$(ls /etc/postgresql 2>/dev/null)" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
read -r version cluster < <(pg_lsclusters -h | awk 'NR == 1 { print $1, $2 }')
pg_ctlcluster "$version" "$cluster" start 2>/dev/null || true
for i in $(seq 1 30); do
    runuser -u postgres -- pg_isready -q -h 127.0.0.1 && break
    sleep 1
done

psql_admin() { runuser -u postgres -- psql -v ON_ERROR_STOP=1 -qtA "$@"; }
[ "$(psql_admin -c "select 1 from pg_roles where rolname = 'selmevex'")" = 1 ] ||
    psql_admin -c "create role selmevex login password 'selmevex'"
[ "$(psql_admin -c "select 1 from pg_database where datname = 'selmevex'")" = 1 ] ||
    psql_admin -c "create database selmevex owner selmevex"
PGOPTIONS="-c client_min_messages=warning" PGPASSWORD=selmevex psql -v ON_ERROR_STOP=1 -q -h 127.0.0.1 -U selmevex -d selmevex -f "$schema"

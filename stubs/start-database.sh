#!/usr/bin/env bash
# Starts this machine's PostgreSQL (the database behind the SQL Server stand-in), creates role dataexchange
# and the databases named as arguments (default: dataexchange), loads the schema and installs its tables.
set -euo pipefail
cd "$(dirname "$0")/.."
if ! command -v pg_ctlcluster >/dev/null; then
    apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi
version=$(ls /usr/lib/postgresql | sort -n | tail -n 1)
if [ -z "$(pg_lsclusters -h | awk -v v="$version" '$1 == v && $2 == "main"')" ]; then
    pg_createcluster "$version" main
fi
pg_ctlcluster "$version" main status >/dev/null || pg_ctlcluster "$version" main start
until pg_isready -q -h 127.0.0.1; do sleep 1; done
sql() { runuser -u postgres -- psql -qAt -v ON_ERROR_STOP=1 "$@"; }
sql -c "DO \$\$ BEGIN IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'dataexchange') THEN
    CREATE ROLE dataexchange LOGIN PASSWORD 'dataexchange'; END IF; END \$\$;"
for db in "${@:-dataexchange}"; do
    [ "$(sql -c "SELECT 1 FROM pg_database WHERE datname = '$db'")" = 1 ] || sql -c "CREATE DATABASE $db OWNER dataexchange"
    PGPASSWORD=dataexchange PGOPTIONS="-c client_min_messages=warning" psql -qAt -v ON_ERROR_STOP=1 -h 127.0.0.1 -U dataexchange -d "$db" \
        -f src/DataExchange.Services/Database/DataExchange.sql -c "SELECT sp_DEInstallPosConfiguration()" >/dev/null
done
echo "PostgreSQL is ready: databases ${*:-dataexchange}"

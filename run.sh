#!/usr/bin/env bash
# Starts what the module needs on this machine, then runs the tests (./run.sh test) or the example
# (./run.sh example): PostgreSQL 15 with the database "basecontact" and its schema, and the
# Elasticsearch stand-in from stubs/ on 127.0.0.1:9200, which is stopped afterwards.
set -euo pipefail
cd "$(dirname "$0")"
MODE="${1:-test}"

if [ ! -d /etc/postgresql/15/main ]; then
    apt-get update && apt-get install -y postgresql
fi
pg_ctlcluster 15 main start 2>/dev/null || pg_lsclusters | grep -q online
su postgres -c "psql -qc \"ALTER USER postgres PASSWORD 'postgres'\""
su postgres -c "psql -tAc \"SELECT 1 FROM pg_database WHERE datname = 'basecontact'\"" | grep -q 1 \
    || su postgres -c "createdb basecontact"
PGPASSWORD=postgres PGOPTIONS=--client-min-messages=warning psql -h 127.0.0.1 -U postgres -d basecontact -q -f src/BaseContact/Sql/schema.sql

dotnet build GALREVAN.BaseContact.slnx -v q -nologo
dotnet stubs/ElasticSearchStub/bin/Debug/net10.0/ElasticSearchStub.dll --urls http://127.0.0.1:9200 >/tmp/search-stand-in.log 2>&1 &
STAND_IN=$!
trap 'kill $STAND_IN' EXIT
for _ in $(seq 60); do curl -sf http://127.0.0.1:9200/ >/dev/null && break; sleep 0.5; done

if [ "$MODE" = example ]; then
    dotnet run --no-build --project example
else
    dotnet test GALREVAN.BaseContact.slnx --no-build
fi

#!/bin/bash
# ./run.sh test              installs what is missing, starts PostgreSQL, builds, loads tests/data.sql and runs the tests
# ./run.sh example HOST ADDR starts PostgreSQL unless it runs, keeps its rows, builds and runs the example
set -e
cd "$(dirname "$0")"
PGBIN=/usr/lib/postgresql/15/bin
PGDIR=/var/lib/postgresql/valrelio-accessgate
PORT=55432

psql()
{
    command psql -h 127.0.0.1 -p $PORT -U postgres -v ON_ERROR_STOP=1 -q "$@"
}

setup()
{
    missing=
    dpkg -s mono-devel >/dev/null 2>&1 || missing="$missing mono-devel"
    [ -x $PGBIN/initdb ] || missing="$missing postgresql-15"
    if [ -n "$missing" ]; then
        apt-get update -q && apt-get install -y -q $missing
    fi
    if [ ! -f $PGDIR/PG_VERSION ]; then
        mkdir -p $PGDIR && chown postgres:postgres $PGDIR
        su postgres -c "$PGBIN/initdb -A trust -U postgres -D $PGDIR" >/dev/null
    fi
    if ! su postgres -c "$PGBIN/pg_ctl status -D $PGDIR" >/dev/null; then
        su postgres -c "$PGBIN/pg_ctl -D $PGDIR -o '-p $PORT -k $PGDIR -c listen_addresses=127.0.0.1' -l $PGDIR/log -w start" >/dev/null
    fi
    if [ -z "$(psql -d postgres -tAc "SELECT 1 FROM pg_database WHERE datname = 'valrelio'")" ]; then
        psql -d postgres -c "CREATE DATABASE valrelio"
        psql -d valrelio -f src/schema.sql
    fi
}

case "$1" in
    test)
        setup
        dotnet build tests -c Release -nologo -v q
        psql -d valrelio -f tests/data.sql
        packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
        mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
            tests/bin/Release/net48/VALRELIO.Services.AccessGate.Api.Tests.dll -noshadow
        ;;
    example)
        setup
        built=$(dotnet build example -c Release -nologo -v q) || { echo "$built"; exit 1; }
        mono example/bin/Release/net48/VALRELIO.Services.AccessGate.Example.exe "${@:2}"
        ;;
    *)
        echo "usage: ./run.sh test | ./run.sh example HOST LOCAL-ADDRESS" >&2
        exit 2
        ;;
esac

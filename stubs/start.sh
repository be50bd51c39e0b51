#!/usr/bin/env bash
# Starts the stand-ins that the tests and the example need, and returns once they listen:
# PostgreSQL with the lists database created afresh from db/lists.sql, the SQL Server stand-in
# (stubs/SqlServer) on 127.0.0.1:$SQL_PORT, and the ObdeRen server stand-in (stubs/ObdeRenServer)
# on net.tcp://127.0.0.1:$OBDEREN_PORT/ObdeRen. Needs postgresql, mono-complete and the .NET SDK.
set -euo pipefail
cd "$(dirname "$0")/.."
SQL_PORT=${SQL_PORT:-14330}
OBDEREN_PORT=${OBDEREN_PORT:-18090}
RUN=/tmp/zalvovel-standins
mkdir -p "$RUN"

# Stand-ins left from an earlier start (only where the process is still that stand-in).
for pid in "$RUN"/*.pid; do
    [ -e "$pid" ] || continue
    grep -qa "$(basename "$pid" .pid)" "/proc/$(cat "$pid")/cmdline" 2>/dev/null && kill "$(cat "$pid")" || true
    rm -f "$pid"
done

# A machine restored with PostgreSQL's socket lock still in place: the lock's PID may now be
# another process, and PostgreSQL then refuses to start. Where nothing answers, the lock is stale.
status=0; pg_isready -q || status=$?
if [ "$status" = 2 ]; then
    rm -f /var/run/postgresql/.s.PGSQL.*
fi
service postgresql start
runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 <<'SQL'
DROP DATABASE IF EXISTS lists WITH (FORCE);
DROP ROLE IF EXISTS zalvovel;
CREATE ROLE zalvovel LOGIN PASSWORD 'zalvovel';
CREATE DATABASE lists OWNER zalvovel;
SQL
PGPASSWORD=zalvovel psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -U zalvovel -d lists -f db/lists.sql

dotnet build stubs/SqlServer -nologo -v q
nohup dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll "$SQL_PORT" "Host=127.0.0.1;Username=zalvovel;Password=zalvovel;Database=lists" \
    > "$RUN/SqlServer.log" 2>&1 &
echo $! > "$RUN/SqlServer.pid"

dotnet build stubs/ObdeRenServer -nologo -v q
nohup mono stubs/ObdeRenServer/bin/Debug/net48/ObdeRenServer.exe "net.tcp://127.0.0.1:$OBDEREN_PORT/ObdeRen" stubs/ObdeRenServer/dictionary.tsv \
    > "$RUN/ObdeRenServer.log" 2>&1 &
echo $! > "$RUN/ObdeRenServer.pid"

wait_for() {
    for _ in $(seq 120); do
        (echo > "/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
        sleep 0.5
    done
    echo "nothing listens on 127.0.0.1:$1; see $RUN" >&2
    return 1
}
wait_for "$SQL_PORT"
wait_for "$OBDEREN_PORT"
echo "stand-ins started: SQL Server on 127.0.0.1:$SQL_PORT, ObdeRen server on 127.0.0.1:$OBDEREN_PORT"

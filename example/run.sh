#!/usr/bin/env bash
# Starts the SQL Server stand-in on 127.0.0.1 and runs the example from the checkout's root.
cd "$(dirname "$0")/.."
dpkg -s fonts-dejavu-core >/dev/null 2>&1 || { apt-get update -qq && apt-get install -y -qq fonts-dejavu-core >/dev/null; }
dotnet build stubs/SqlServer -v q -nologo || exit 1
export PRIDAREN_SQL_PORT=${PRIDAREN_SQL_PORT:-14331} PRIDAREN_SQL_DATA=$(mktemp -d)
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll > "$PRIDAREN_SQL_DATA/server.log" 2>&1 &
trap "kill $!" EXIT
for i in $(seq 50); do (echo > /dev/tcp/127.0.0.1/$PRIDAREN_SQL_PORT) 2>/dev/null && break; sleep 0.2; done
dotnet run --project example

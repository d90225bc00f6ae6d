#!/usr/bin/env bash
# Installs what the tests need, starts the stand-ins and servers on 127.0.0.1, builds and runs all tests.
set -u
cd "$(dirname "$0")"
here=$(pwd)

packages="libgdiplus fonts-dejavu-core vsftpd"
if ! dpkg -s $packages >/dev/null 2>&1; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $packages >/dev/null
fi

dotnet build tests/PridaRen.Tests -v q -nologo || exit 1
dotnet build stubs/SqlServer -v q -nologo || exit 1

# SQL Server stand-in
export PRIDAREN_SQL_PORT=14330 PRIDAREN_SQL_DATA=$(mktemp -d)
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll > "$PRIDAREN_SQL_DATA/server.log" 2>&1 &
pids=$!
trap 'kill $pids 2>/dev/null' EXIT
for i in $(seq 50); do (echo > /dev/tcp/127.0.0.1/$PRIDAREN_SQL_PORT) 2>/dev/null && break; sleep 0.2; done

# FTP server (stubs/ftp): user pridaren, whose home the tests fill
export PRIDAREN_FTP_USER=pridaren PRIDAREN_FTP_PASSWORD=ftp-secret PRIDAREN_FTP_HOME=/home/pridaren
id pridaren >/dev/null 2>&1 || useradd -m pridaren
echo "pridaren:$PRIDAREN_FTP_PASSWORD" | chpasswd
mkdir -p /var/run/vsftpd/empty
pkill -x vsftpd 2>/dev/null
vsftpd "$here/stubs/ftp/vsftpd.conf" &
pids="$pids $!"

dotnet test tests/PridaRen.Tests --no-build

#!/usr/bin/env bash
# Starts the service here on Debian, with its stand-ins: builds, lays fresh demo databases into
# demo/, starts the SQL Server stand-in on them (127.0.0.1, port 14330) and then MajestyMDEService
# under the service-host stand-in. Ctrl+C stops the service and the stand-in.
set -eu
cd "$(dirname "$0")"
export MONO_IOMAP=all LANG=de_DE.UTF-8
dotnet build MajestyMDE.sln -nologo -v q
rm -rf demo && mkdir demo
for script in stubs/SqlServerStandIn/Datenbanken/*.sql stubs/VfpOleDbStandIn/VFP.sql; do
  sqlite3 "demo/$(basename "$script" .sql).db" < "$script"
done
mono stubs/SqlServerStandIn/bin/Debug/net48/SqlServerStandIn.exe 14330 demo mde 'Mde#2026' &
standin=$!
trap 'kill $standin' EXIT
sleep 1
mono stubs/ServiceHostStandIn/bin/Debug/net48/ServiceHostStandIn.exe MajestyMDEService/bin/Debug/net48/MajestyMDEService.exe

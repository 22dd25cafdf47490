#!/usr/bin/env bash
# Runs PasslyRadius here the way its users run it, as a service (Mono's service host), against the Passly stand-in
# (stubs/PasslyStub) serving stubs/tenant.json. Not project code. Event log entries land in files under
# <bin>/eventlog/. Ctrl+C (or kill of mono-service) stops the service, then the stand-in.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build -nologo -v q
bin=$PWD/Pridavex.AuthAnvilOnDemand.AARadius/bin/Debug/net48
stub=$PWD/stubs/PasslyStub/bin/Debug/net48/PasslyStub.exe
prefix=http://127.0.0.1:18480/
mono "$stub" serve "$prefix" stubs/tenant.json &
stub_pid=$!
trap 'kill $stub_pid' EXIT
mono "$stub" register "$bin/PasslyRadius.exe.config" "$prefix" stubs/tenant.json
mkdir -p "$bin/eventlog"
MONO_EVENTLOG_TYPE="local:$bin/eventlog" mono-service --no-daemon -d:"$bin" -l:"$bin/PasslyRadius.lock" PasslyRadius.exe

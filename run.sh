#!/usr/bin/env bash
# Installs what is missing (mono-complete, xvfb, rabbitmq-server), starts RabbitMQ (and an Xvfb where
# there is no display), builds, then: test | server | server2 | example [count].
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v Xvfb >/dev/null || ! command -v rabbitmq-server >/dev/null; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q mono-complete xvfb rabbitmq-server
fi
rabbitmqctl -q status >/dev/null 2>&1 || service rabbitmq-server start
if [ -z "${DISPLAY:-}" ]; then
    export DISPLAY=:99
    pgrep -x Xvfb >/dev/null || { Xvfb :99 >/dev/null 2>&1 & sleep 1; }
fi
dotnet build --nologo -v q

# The SQL Server stand-in, on loopback port 1433, with its database file beside its build.
sqlserver() {
    (exec 3<>/dev/tcp/localhost/1433) 2>/dev/null && return
    dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 003_CybelioMessagingServer2/src/Cybelio.Messaging.Server2/Schema.sql \
        stubs/SqlServer/bin/CybelioMessaging.db >stubs/SqlServer/bin/SqlServer.log 2>&1 &
    for _ in $(seq 50); do (exec 3<>/dev/tcp/localhost/1433) 2>/dev/null && return; sleep 0.2; done
    cat stubs/SqlServer/bin/SqlServer.log; exit 1
}

case "${1:-}" in
    test) sqlserver; dotnet test --no-build -m:1 ;;
    server) mono 002_Server/src/Server/bin/Debug/net48/Server.exe ;;
    server2) sqlserver; mono 003_CybelioMessagingServer2/src/Cybelio.Messaging.Server2/bin/Debug/net48/Cybelio.Messaging.Server2.exe ;;
    example) mono 001_Common/src/Example/bin/Debug/net48/Example.exe "${@:2}" ;;
    *) echo "usage: $0 test | server | server2 | example [count]" >&2; exit 2 ;;
esac

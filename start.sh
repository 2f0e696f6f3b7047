#!/usr/bin/env bash
# Builds the connector, starts its stand-ins (stubs/) and then the connector on 127.0.0.1.
# Settings: PORT (connector, default 12121), TALLY_PORT (Tally stand-in, default 9000).
set -e
cd "$(dirname "$0")"
dotnet build -nologo -v q OfflineTallyConnector.csproj
python3 stubs/tally_standin.py --port "${TALLY_PORT:-9000}" &
tally=$!
trap 'kill $tally' EXIT
mono bin/Debug/net48/OfflineTallyConnector.exe "${PORT:-12121}" bin/Debug/net48/web

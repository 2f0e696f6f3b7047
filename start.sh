#!/usr/bin/env bash
# Builds the connector, starts its stand-ins (stubs/) and then the connector on 127.0.0.1.
# Settings: PORT (connector, default 12121), TALLY_PORT (Tally stand-in, default 9000),
# BUSY_CONVERTER (default: the BUSY converter stand-in).
set -e
cd "$(dirname "$0")"
dotnet build -nologo -v q OfflineTallyConnector.csproj
# Tally ODBC stand-in: MariaDB, reached through unixODBC as DSN TallyODBC_<port> (bin/odbc.ini).
if ! dpkg -s mariadb-server odbc-mariadb unixodbc >/dev/null 2>&1; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server odbc-mariadb unixodbc >/dev/null
fi
export ODBCINI="$PWD/bin/odbc.ini" BUSY_CONVERTER="${BUSY_CONVERTER:-$PWD/stubs/busy_converter.py}"
python3 stubs/tally_standin.py --port "${TALLY_PORT:-9000}" &
tally=$!
trap 'kill $tally' EXIT
python3 stubs/tally_odbc.py --tally-port "${TALLY_PORT:-9000}"
mono bin/Debug/net48/OfflineTallyConnector.exe "${PORT:-12121}" bin/Debug/net48/web

#!/usr/bin/env bash
# Runs the service against the stand-ins, for local tries: starts the backend stand-in
# (stubs/backend) and the label printer stand-in (stubs/zebra, 127.0.0.1:9100), makes the demo company (stubs/sage/make-company.sh), issues the connector's
# certificate, builds the service with the stand-in engine beside it and starts it. Arguments are
# passed to the service (a mode such as --dump-fields, or none for the running sync).
#
# usage: stubs/demo.sh [service args...]      (DEMO_DIR, default /tmp/sageconnector-demo; PORT 5080)
set -euo pipefail
root="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
dir="${DEMO_DIR:-/tmp/sageconnector-demo}"
out="$root/SageConnector.Service/bin/Debug/net10.0"
export DATA="$dir/backend" PORT="${PORT:-5080}"

[ -d "$root/stubs/backend/node_modules" ] || (cd "$root/stubs/backend" && npm ci --omit=dev --no-audit --no-fund)
dotnet build "$root/SageConnector.Service" -v q -nologo
dotnet build "$root/stubs/sage/SdoEngine" -o "$out" -v q -nologo
"$root/stubs/sage/make-company.sh" "$dir/company" "$out"
sed -i "s#127.0.0.1:5080#127.0.0.1:$PORT#" "$out/config.ini"
cert="$(node "$root/stubs/backend/issue-cert.js" demo-connector "$dir/company" 1234)"
mv "$cert" "$dir/company/connector.pem"

node "$root/stubs/backend/server.js" &
backend=$!
node "$root/stubs/zebra/zebra.js" --port=9100 --data="$dir/zebra" </dev/null &
zebra=$!
trap 'kill $backend $zebra 2>/dev/null' EXIT
sleep 1

export ODBCINI="$dir/company/odbc.ini"
"$out/SageConnector.Service" "$@"

#!/usr/bin/env bash
# Runs the tray app under Mono against the stand-ins, for local tries: builds the tray with the
# stand-in engine beside it (stubs/sage/SdoEngine, plus the .NET Framework ODBC assembly it needs
# under Mono), makes the demo company (stubs/sage/make-company.sh) and runs the tray with the
# arguments given (a mode such as --test-sdo-read). With no mode it starts the backend stand-in,
# makes a pairing token for the setup wizard and starts the tray itself; without a DISPLAY it
# brings up Xvfb (:99) with trayer as the system tray.
#
# usage: stubs/tray.sh [tray args...]      (TRAY_DIR, default /tmp/sageconnector-tray; PORT 5080)
# needs: mono-devel, libgdiplus; xvfb and trayer for the plain start without a desktop
set -euo pipefail
root="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
dir="${TRAY_DIR:-/tmp/sageconnector-tray}"
out="$root/SageConnector.Tray/bin/Debug/net48"
export PORT="${PORT:-5080}"

dotnet build "$root/SageConnector.Tray" -v q -nologo
dotnet build "$root/stubs/sage/SdoEngine" -o "$out" -v q -nologo
# The engine is built for netstandard2.0, whose ODBC assembly only throws; Mono needs the package's
# .NET Framework one.
odbc="$(sed -n 's/.*"System.Data.Odbc" Version="\([^"]*\)".*/\1/p' "$root/stubs/sage/SdoEngine/SdoEngine.csproj")"
packages="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: *//')"
cp "$packages/system.data.odbc/$odbc/lib/net462/System.Data.Odbc.dll" "$out/"
"$root/stubs/sage/make-company.sh" "$dir/company" "$out"
sed -i "s#127.0.0.1:5080#127.0.0.1:$PORT#" "$out/config.ini"
export ODBCINI="$dir/company/odbc.ini"

if [ $# -gt 0 ]; then
    exec mono "$out/SageConnector.Tray.exe" "$@"
fi

[ -d "$root/stubs/backend/node_modules" ] || (cd "$root/stubs/backend" && npm ci --omit=dev --no-audit --no-fund)
DATA="$dir/backend" node "$root/stubs/backend/server.js" &
pids=$!
trap 'kill $pids 2>/dev/null' EXIT
if [ -z "${DISPLAY:-}" ]; then
    Xvfb :99 -screen 0 1280x800x24 &
    pids="$pids $!"
    export DISPLAY=:99
    sleep 1
    trayer --edge bottom --align right --widthtype pixel --width 240 --heighttype pixel --height 32 \
        --tint 0x336699 --transparent true --alpha 0 &
    pids="$pids $!"
    echo "display :99 (screenshot: DISPLAY=:99 import -window root shot.png)"
fi
sleep 1
token="$(curl -s -XPOST "127.0.0.1:$PORT/admin/pairing-token" -H 'Content-Type: application/json' \
    -d '{"connectorId":"demo-connector","pin":"1234"}' | node -pe 'JSON.parse(require("fs").readFileSync(0)).token')"
echo "setup wizard: server http://127.0.0.1:$PORT, pairing token $token"
mono "$out/SageConnector.Tray.exe"

#!/usr/bin/env bash
# Stand-in for the accounting package's company data, for local runs and tests.
# Makes a demo company: <companyDir>/ACCDATA/company.sqlite (fresh, from schema.sql + demo.sql),
# <companyDir>/odbc.ini with the DSN the connector names (select it with ODBCINI=...), and, when a
# program folder is given, <programDir>/config.ini pointing the connector at that company.
#
# usage: make-company.sh <companyDir> [<programDir>] [<dsnName>]
# needs: sqlite3 (CLI); unixodbc and libsqliteodbc (driver SQLite3) to read it over ODBC.
set -euo pipefail

if [ $# -lt 1 ] || [ -z "${1:-}" ]; then
    echo "usage: $0 <companyDir> [<programDir>] [<dsnName>]" >&2
    exit 2
fi

here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
companyDir="$1"
programDir="${2:-}"
dsnName="${3:-SageLine50v34}"

if ! command -v sqlite3 >/dev/null 2>&1; then
    echo "sqlite3 not found: apt-get install -y sqlite3" >&2
    exit 1
fi

mkdir -p "$companyDir/ACCDATA"
companyDir="$(cd "$companyDir" && pwd)"
accdata="$companyDir/ACCDATA"
db="$accdata/company.sqlite"

# Fresh each time: the old database and anything SQLite left beside it go.
rm -f "$db" "$db-journal" "$db-wal" "$db-shm"
sqlite3 -bail "$db" < "$here/schema.sql"
sqlite3 -bail "$db" < "$here/demo.sql"
# Each further table family keeps its tables and demo rows in one file of its own.
for family in "$here"/tables/*.sql; do
    [ -e "$family" ] && sqlite3 -bail "$db" < "$family"
done

cat > "$companyDir/odbc.ini" <<INI
[ODBC Data Sources]
$dsnName=SQLite3

[$dsnName]
Driver=SQLite3
Description=Demo company (stand-in)
Database=$db
Timeout=10000
INI

echo "company database: $db"
echo "odbc.ini:         $companyDir/odbc.ini (DSN $dsnName)"

if [ -n "$programDir" ]; then
    mkdir -p "$programDir"
    programDir="$(cd "$programDir" && pwd)"
    # The version the DSN name carries (SageLine50v34 -> 34), else 34.
    version="$(printf '%s' "$dsnName" | sed -n 's/.*[vV]\([0-9][0-9]*\)$/\1/p')"
    version="${version:-34}"
    cat > "$programDir/config.ini" <<INI
[Connector]
ConnectorId=demo-connector
Pin=1234
WebSocketUrl=ws://127.0.0.1:5080/ws/sage
CertificatePath=$companyDir/connector.pem

[Sage]
SageDataPath=$accdata
SageUsername=MANAGER
SagePassword=manager
SageFallbackUsername=SYNC
SageOdbcDsn=$dsnName
SageVersion=$version

[Printer]
PrinterDiscoveryHosts=127.0.0.1

[Update]
UpdateFeedUrl=http://127.0.0.1:5080/updates/
INI
    echo "config.ini:       $programDir/config.ini"
fi

echo
echo "export ODBCINI=$companyDir/odbc.ini"

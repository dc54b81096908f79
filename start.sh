#!/usr/bin/env bash
# Builds the web service and serves src/MBSDK.asmx on 127.0.0.1:$PORT (default 8080):
# fastcgi-mono-server4 behind nginx, with Basic sign-in against ./htpasswd. Ctrl-C stops both.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
run=$here/.run
dotnet build "$here/src/MBSDK.csproj" -nologo -v q
mkdir -p "$here/src/App_Data" "$run"
[ -f "$here/src/App_Data/core.db" ] || sqlite3 "$here/src/App_Data/core.db" < "$here/stubs/schema.sql"
touch "$here/htpasswd"
sed -e "s|@RUN@|$run|g" -e "s|@ROOT@|$here|g" -e "s|@PORT@|${PORT:-8080}|g" -e "s|@USER@|$(id -un)|g" "$here/nginx.conf" > "$run/nginx.conf"
rm -f "$run/mono.sock"
fastcgi-mono-server4 --applications=/:"$here/src" --socket=unix:"$run/mono.sock" &
mono=$!
nginx -e stderr -p "$run" -c "$run/nginx.conf" &
nginx=$!
trap 'kill $mono $nginx 2>/dev/null' EXIT
trap 'exit 0' INT TERM
wait

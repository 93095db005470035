#!/usr/bin/env bash
# Builds Setup and the stand-in app into out/, serves the app's zip with Python's http.server on 127.0.0.1
# (the stand-in for the download server) and runs Setup against it; switches pass through.
set -e
cd "$(dirname "$0")/.."
dotnet build src -o out -v q --nologo >/dev/null
dotnet build stubs -o out -v q --nologo >/dev/null
rm -rf out/pack out/www && mkdir -p "out/pack/Renneren Desktop-win32-x64" out/www
cp "out/Renneren Desktop.exe" "out/pack/Renneren Desktop-win32-x64/"
(cd out/pack && python3 -m zipfile -c ../www/app.zip "Renneren Desktop-win32-x64")
port=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
python3 -m http.server "$port" --bind 127.0.0.1 --directory out/www >out/server.log 2>&1 &
server=$!
trap 'kill $server' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/"$port") 2>/dev/null; do sleep 0.1; done
export RENNEREN_SOURCE_URL=${RENNEREN_SOURCE_URL:-http://127.0.0.1:$port/app.zip}
export RENNEREN_DIGEST=${RENNEREN_DIGEST:-$(sha256sum out/www/app.zip | cut -d' ' -f1)}
export RENNEREN_EXPECTED_SIZE=${RENNEREN_EXPECTED_SIZE:-$(stat -c %s out/www/app.zip)}
cd out
set +e
mono Setup.exe "$@"

#!/usr/bin/env bash
# Starts the launcher as a user does, against the stand-ins: builds it, serves a copy of stubs/server on a
# loopback port, installs the launcher and the Astrometrica stand-in into the folder given (default: a new
# temp folder ending in /Astrometrica), runs it there, and stops the server when the launcher ends.
set -eu
stubs=$(cd "$(dirname "$0")" && pwd)
folder=${1:-$(mktemp -d)/Astrometrica}
dotnet build "$stubs/../src" -nologo -v q

served=$(mktemp -d)
cp -r "$stubs/server/." "$served"
gzip -k "$served/iau/MPCORB/MPCORB.DAT"
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
python3 -m http.server --bind 127.0.0.1 --directory "$served" "$port" > /dev/null 2>&1 &
server=$!
trap 'kill $server; rm -rf "$served"' EXIT
until (exec 3<> "/dev/tcp/127.0.0.1/$port") 2> /dev/null; do sleep 0.1; done
export MPCORB_URL=http://127.0.0.1:$port/iau/MPCORB/MPCORB.DAT.gz
export UPDATE_FILES_URL_BASE=http://127.0.0.1:$port/content/distributables/astrometrica/

#An Astrometrica install holds a Catalogs folder, where the launcher puts MPCORB.DAT
mkdir -p "$folder/Catalogs"
cp "$stubs/../src/bin/Debug/net48/Launcher.exe" "$stubs/Astrometrica/Astrometrica.exe" "$folder"
cd "$folder"
MONO_IOMAP=all mono Launcher.exe

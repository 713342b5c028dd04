#!/usr/bin/env bash
# Installs what the stand-ins hand on to (Debian's espeak-ng, pocketsphinx, sqlite3) and builds the native stand-ins.
set -euo pipefail
cd "$(dirname "$0")"
need=()
command -v gcc >/dev/null || need+=(gcc libc6-dev)
command -v espeak-ng >/dev/null || need+=(espeak-ng)
command -v pocketsphinx_continuous >/dev/null || need+=(pocketsphinx pocketsphinx-en-us)
command -v sqlite3 >/dev/null || need+=(sqlite3)
[ -n "$(ldconfig -p | grep 'libsqlite3.so ')" ] || need+=(libsqlite3-dev)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi
for d in Simulator MetarManager LocalVoice; do sh "stubs/$d/build.sh"; done
install -D -m 755 stubs/AtisGenerator/generateATIS.exe src/Data/StreamingAssets/AtisGenerator/generateATIS.exe
install -m 755 stubs/SimBridge/run.bat src/Data/StreamingAssets/run.bat
db=src/Data/StreamingAssets/Database
rm -f "$db/world.db" && sqlite3 "$db/world.db" < "$db/world.sql"
# The player's Data folder that the start runs in (the program writes in it): the shipped data, newer files kept.
mkdir -p Data && cp -ru src/Data/. Data/

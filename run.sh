#!/usr/bin/env bash
# Builds and starts the program under Mono (extra arguments go to the build, e.g.
# -p:UpdateUrl=http://127.0.0.1:8000/update.json). Without a desktop: xvfb-run -a ./run.sh
set -euo pipefail
cd "$(dirname "$0")"
./setup.sh LomoType.csproj "$@"
export FONTCONFIG_FILE="$PWD/fonts.conf" MONO_IOMAP=all
exec mono bin/Release/net48/LomoType.exe

#!/usr/bin/env bash
# Installs what a new Debian machine lacks to build and run the program under Mono, then builds
# the given project (default: the program) in Release.
set -euo pipefail
cd "$(dirname "$0")"

packages=(mono-devel libmono-system-windows-forms4.0-cil libmono-system-web-extensions4.0-cil libgdiplus xvfb xauth fonts-liberation)
missing=()
for p in "${packages[@]}"; do
  dpkg -s "$p" >/dev/null 2>&1 || missing+=("$p")
done
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends "${missing[@]}"
fi

dotnet build "${1:-LomoType.csproj}" -c Release "${@:2}"

#!/usr/bin/env bash
# Starts the launcher against the stand-ins: builds PrilaTix.exe into .run/launcher and the stand-in Main.exe into
# the portal's patch folder .run/portal/downloads/patches (with a data file in data/), starts the portal stand-in
# on 127.0.0.1:PORT, points PrilaTix.exe.config at it, runs the launcher under Mono and stops the portal after it.
# Usage: ./start.sh [PORT]   (default 47610; needs a display, else: xvfb-run -a ./start.sh)
set -euo pipefail
cd "$(dirname "$0")"
port=${1:-47610}
run=$PWD/.run
patches=$run/portal/downloads/patches
dotnet build src/launcher_src/PrilaTix.csproj -o "$run/launcher" -v q -nologo
mkdir -p "$patches/data"
cp stubs/index.html "$run/portal/index.html"
[ -f "$patches/Main.exe" ] || mcs -out:"$patches/Main.exe" stubs/Main.cs
[ -f "$patches/data/items.txt" ] || echo "Fentario client data" > "$patches/data/items.txt"
cat > "$run/launcher/PrilaTix.exe.config" <<CONFIG
<?xml version="1.0" encoding="utf-8"?>
<configuration>
  <appSettings>
    <add key="ManifestUrl" value="http://127.0.0.1:$port/downloads/patches/manifest.json" />
    <add key="SiteUrl" value="http://127.0.0.1:$port/" />
  </appSettings>
</configuration>
CONFIG
python3 stubs/portal.py "$port" "$run/portal" &
portal=$!
trap 'kill $portal 2>/dev/null || true' EXIT
mono "$run/launcher/PrilaTix.exe"
# a launcher that applied its staged update has started the new one: keep the portal until that one closes too
while pgrep -f "$run/launcher/PrilaTix.exe" >/dev/null; do sleep 1; done

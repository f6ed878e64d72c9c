#!/usr/bin/env bash
# Starts the app with every stand-in in place of what it links to: the sample bundle in its Bundled
# folder, the web service (licences refused, an update feed offering a newer release, events
# logged) and After Effects with the ObraRa panel, all on 127.0.0.1. They stop when the app does.
# Usage: stubs/start.sh [app arguments, e.g. --preview]
set -euo pipefail
cd "$(dirname "$0")/.."
out="$PWD/stubs/out"
# Release, as a debug build never offers to replace itself (UpdateService.CanUpdate).
app="$PWD/ObraRa.App/bin/Release/net10.0"
ae="$PWD/stubs/AfterEffects/bin/Debug/net10.0/After Effects"
mkdir -p "$out"

dotnet build -c Release ObraRa.App
dotnet build stubs/AfterEffects
stubs/make-bundle.sh "$app/Bundled"

# The feed offers one release above the app's own version, so the update path has something to fetch.
current=$(grep -o '<Version>[^<]*' ObraRa.App/ObraRa.App.csproj | cut -d'>' -f2)
newer=$(echo "$current" | awk -F. '{ print $1 "." $2 + 1 ".0" }')
rm -rf "$out/releases" && mkdir -p "$out/releases"
# Off Windows the app runs the downloaded installer with /bin/sh.
printf 'echo "Stand-in installer for ObraRa %s: nothing is installed." >> "%s/installer.log"\n' "$newer" "$out" \
  > "$out/releases/ObraRa-$newer.sh"

pids=()
created=()
stop() {
  for pid in ${pids[@]+"${pids[@]}"}; do kill "$pid" 2>/dev/null || true; done
  wait 2>/dev/null || true
  for dir in ${created[@]+"${created[@]}"}; do
    if rmdir "$dir" 2>/dev/null; then echo "start: removed $dir"; fi
  done
  rmdir /Applications 2>/dev/null || true
}
trap stop EXIT
trap 'exit 130' INT
trap 'exit 143' TERM

# The app finds After Effects and Premiere Pro by their folders off Windows.
for name in "Adobe After Effects" "Adobe Premiere Pro"; do
  if ! compgen -G "/Applications/$name*" > /dev/null && mkdir -p "/Applications/$name (stand-in)" 2>/dev/null; then
    created+=("/Applications/$name (stand-in)")
    echo "start: created /Applications/$name (stand-in) so the app counts it as installed."
  fi
done

port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
python3 stubs/service.py "$port" "$out/releases" "$out/events.log" > "$out/service.log" 2>&1 &
pids+=($!)
project="$(mktemp -d)/Stand-in project.aep"
# After Effects is opened once the panel is installed, as the setup guide has it: the app installs
# the panel only while After Effects is closed.
panel="${XDG_CONFIG_HOME:-$HOME/.config}/Adobe/CEP/extensions/com.aw.ObraRa.panel"
(until [ -d "$panel" ]; do sleep 1; done; exec "$ae" "$project") > "$out/after-effects.log" 2>&1 &
pids+=($!)
export OBRARA_SERVICE_URL="http://127.0.0.1:$port/"
echo "start: web service at $OBRARA_SERVICE_URL (release $newer offered), After Effects (opened once the panel is installed) with project $project"
echo "start: their logs are in $out"

# In the background so that a signal to this script reaches the trap at once.
"$app/ObraRa" "$@" &
pids+=($!)
wait $!

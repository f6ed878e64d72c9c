#!/usr/bin/env bash
# Stands in for the installer's bundle: lays bundle.json and the packages it names (see BundleInfo)
# into the folder given, built from the stand-in sources in stubs/bundle/.
# Usage: stubs/make-bundle.sh OUT_DIR   (the app's Bundled folder, beside its binaries)
set -euo pipefail
src="$(cd "$(dirname "$0")" && pwd)/bundle"
mkdir -p "${1:?usage: make-bundle.sh OUT_DIR}"
out="$(cd "$1" && pwd)"
work="$(mktemp -d)"
trap 'rm -rf "$work"' EXIT

attr() { grep -o "$2=\"[^\"]*\"" "$1" | head -1 | cut -d'"' -f2; }
zipdir() { rm -f "$2"; (cd "$1" && zip -qrX "$2" .); }

panel=$(attr "$src/panel/CSXS/manifest.xml" ExtensionBundleVersion)
qe=$(attr "$src/premiere-qe/CSXS/manifest.xml" ExtensionBundleVersion)
figma=$(grep -o 'PLUGIN_VERSION = [0-9]*' "$src/figma-plugin/code.js" | grep -o '[0-9]*$')
premiere=$(python3 -c 'import json, sys; print(json.load(open(sys.argv[1]))["version"])' "$src/premiere-plugin/manifest.json")

# The panel carries the tools script (mcp/obrara-tools.js) and the Claude extension bundle
# (claude/ObraRa.mcpb), where the AI setup looks for them in the installed panel.
cp -r "$src/panel" "$work/panel"
mkdir -p "$work/panel/claude"
zipdir "$src/claude-extension" "$work/panel/claude/ObraRa.mcpb"
zipdir "$work/panel" "$out/obrara-panel.zip"
zipdir "$src/premiere-plugin" "$out/obrara-premiere.zip"
zipdir "$src/premiere-qe" "$out/obrara-premiere-qe.zip"
rm -rf "$out/figma-plugin" "$out/premiere-server"
cp -r "$src/figma-plugin" "$out/figma-plugin"
cp -r "$src/premiere-server" "$out/premiere-server"
cat > "$out/bundle.json" <<EOF
{
  "afterEffects": { "version": "$panel", "file": "obrara-panel.zip" },
  "figma": { "version": $figma, "folder": "figma-plugin" },
  "premiere": {
    "version": "$premiere", "file": "obrara-premiere.zip", "server": "premiere-server/server.js",
    "qe": { "version": "$qe", "file": "obrara-premiere-qe.zip" }
  }
}
EOF
echo "make-bundle: panel $panel, Figma plugin $figma, Premiere plugin $premiere, QE $qe in $out"

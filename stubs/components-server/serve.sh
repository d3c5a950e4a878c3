#!/usr/bin/env bash
# Stand-in for the components download server, which is not reachable here. It packs this
# machine's own ffmpeg and ffprobe into ffmpeg-runtime.zip, writes ffmpeg-runtime.zip.sha256 beside
# it, and serves that folder on 127.0.0.1 with python3's http.server until stopped.
# Usage: bash stubs/components-server/serve.sh [port]    (port 8765 unless given)
# Then start the program with CYRIZA_RUNTIME_URL=http://127.0.0.1:PORT/ffmpeg-runtime.zip
set -eu
port=${1:-8765}
folder=$(mktemp -d)
trap 'rm -rf "$folder"' EXIT
cd "$folder"
mkdir bin
cp "$(command -v ffmpeg)" "$(command -v ffprobe)" bin/
python3 -m zipfile -c ffmpeg-runtime.zip bin
sha256sum ffmpeg-runtime.zip > ffmpeg-runtime.zip.sha256
echo "serving http://127.0.0.1:$port/ffmpeg-runtime.zip"
python3 -m http.server "$port" --bind 127.0.0.1

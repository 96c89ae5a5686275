#!/usr/bin/env bash
# Installs what the program and its tests need on a new Debian 12 machine.
# The README's start and .ci/run both call it; it skips what is already there.
set -euo pipefail
cd "$(dirname "$0")/.."

need=()
for p in libgtk-3-0 libsdl2-2.0-0 python3-pyftpdlib; do
  dpkg -s "$p" >/dev/null 2>&1 || need+=("$p")
done
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}"
fi

# FFmpeg 7.1 shared libraries (FFmpeg.AutoGen 7.1.1 binds libavcodec 61), built from source.
bash scripts/build-ffmpeg.sh

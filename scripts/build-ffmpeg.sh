#!/usr/bin/env bash
# Builds the FFmpeg 7.1 shared libraries that FFmpeg.AutoGen 7.1.1 binds (libavcodec 61) from
# Debian's source package, into .native/ffmpeg of the working tree (git ignores it). Debian 12 ships
# FFmpeg 5.1 only, so the source comes from trixie (a deb-src line for trixie only, no binary
# packages from it). Skipped when the folder already holds the libraries.
# The program finds them in its output folder under ffmpeg-v7/workspace/lib, one of the paths of its
# FFmpeg search list (the projects copy them there when they build), and the ffmpeg program, which
# it runs for cuts, snapshots and conversions, in ffmpeg-v7/workspace/bin beside it.
set -euo pipefail
cd "$(dirname "$0")/.."
root="$PWD"
prefix="$root/.native/ffmpeg"
version="7:7.1.5-0+deb13u1"

if "$prefix"/bin/ffmpeg -hide_banner -encoders 2>/dev/null | grep -q libmp3lame; then
  exit 0
fi

src_list=/etc/apt/sources.list.d/trixie-src.sources
if [ ! -f "$src_list" ]; then
  cat > "$src_list" <<'SRC'
Types: deb-src
URIs: http://deb.debian.org/debian
Suites: trixie
Components: main
Signed-By: /usr/share/keyrings/debian-archive-keyring.gpg
SRC
fi
apt-get update -qq
DEBIAN_FRONTEND=noninteractive apt-get install -y -qq dpkg-dev nasm pkg-config patchelf libx264-dev libmp3lame-dev libvorbis-dev >/dev/null

work="$root/.native/build"
rm -rf "$work" && mkdir -p "$work" && cd "$work"
apt-get source -qq "ffmpeg=$version" >/dev/null
cd ffmpeg-7.1*/

# Codecs the program's sources, recorders, talk and live streams use; the rest of FFmpeg
# (formats, protocols, parsers, filters, bitstream filters) keeps its defaults.
decoders=h264,hevc,mjpeg,mpeg4,h263,vp8,vp9,av1,png,gif,webp,bmp,rawvideo,aac,aac_latm,mp3,mp3float,mp2,opus,vorbis,flac,pcm_s16le,pcm_s16be,pcm_u8,pcm_f32le,pcm_alaw,pcm_mulaw,adpcm_g726,adpcm_g726le,g722,g723_1,g729
encoders=libx264,libmp3lame,libvorbis,mjpeg,png,gif,rawvideo,aac,opus,pcm_s16le,pcm_s16be,pcm_alaw,pcm_mulaw,adpcm_g726,adpcm_g726le,g722

./configure --prefix="$prefix" --enable-shared --disable-static --disable-programs --enable-ffmpeg --disable-doc \
  --enable-gpl --enable-libx264 --enable-libmp3lame --enable-libvorbis --disable-autodetect --enable-pthreads --enable-zlib \
  --disable-decoders --enable-decoder="$decoders" \
  --disable-encoders --enable-encoder="$encoders" >"$work/build.log" 2>&1 \
  && make -j"$(nproc)" >>"$work/build.log" 2>&1 && make install >>"$work/build.log" 2>&1 \
  || { tail -n 40 "$work/build.log"; exit 1; }
# Each library finds the others beside it, wherever the folder is copied.
for f in "$prefix"/lib/lib*.so.*.*.*; do patchelf --set-rpath '$ORIGIN' "$f"; done
patchelf --set-rpath '$ORIGIN/../lib' "$prefix"/bin/ffmpeg
cd "$root" && rm -rf "$work"
ls "$prefix"/lib/libavcodec.so.61 "$prefix"/bin/ffmpeg >/dev/null

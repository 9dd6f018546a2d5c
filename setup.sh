#!/usr/bin/env bash
# Installs the Debian packages that builds, tests and runs need. Idempotent; run as root.
set -euo pipefail
# Android host stand-in and AndroidCommons: FluidSynth (DllImport "fluidsynth.so"), a General MIDI sound font,
# fonts for text drawing (fontconfig, DejaVu), pv for the sound card stand-in's real-time file sink.
packages=(libfluidsynth-dev timgm6mb-soundfont fontconfig fonts-dejavu-core pv)
missing=()
for p in "${packages[@]}"; do
  dpkg -s "$p" >/dev/null 2>&1 || missing+=("$p")
done
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends "${missing[@]}"
fi

# App assets that come from Debian packages (TelvaLia/Assets, git-ignored there): the General MIDI sound
# font under the name the app loads, and a placeholder for the music symbol font, whose art is missing.
assets="$(dirname "$0")/TelvaLia/Assets"
mkdir -p "$assets/SoundFonts"
cp -u /usr/share/sounds/sf2/TimGM6mb.sf2 "$assets/SoundFonts/Masterpiece.sf2"
cp -u /usr/share/fonts/truetype/dejavu/DejaVuSans.ttf "$assets/SolnoLorSymbols.ttf"

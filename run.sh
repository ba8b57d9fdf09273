#!/usr/bin/env bash
# Starts a program of this repository here, as a user with Lively installed and
# the Shallow Sea wallpaper imported:  bash run.sh control [ARGS…] | setup | input ARGS…
# Everything it writes stays under $SHALLOWSEA_TRIAL (default /tmp/shallowsea-trial):
# HOME, XDG_DATA_HOME (Lively's files), XDG_CONFIG_HOME (the panel's settings).
# SCREENS=2 runs an Xvfb with two Xinerama screens; with DISPLAY set, that display is used.
set -euo pipefail
cd "$(dirname "$0")"
root="$PWD"
[ -f build/ShallowSeaControl/ShallowSeaControl.exe ] || bash build.sh
trial="${SHALLOWSEA_TRIAL:-/tmp/shallowsea-trial}"
export HOME="$trial/home" XDG_DATA_HOME="$trial/data" XDG_CONFIG_HOME="$trial/config"
mkdir -p "$HOME" "$XDG_DATA_HOME" "$XDG_CONFIG_HOME" "$trial/dotnet"

# Lively at the per-user install path, the wallpaper package in its library;
# each is replaced only when the build differs, so a running Lively stays in place.
lively="$XDG_DATA_HOME/Programs/Lively Wallpaper"
wallpaper="$XDG_DATA_HOME/Lively Wallpaper/Library/wallpapers/shallow-sea-weather-wallpaper"
mkdir -p "$lively" "$XDG_DATA_HOME/Lively Wallpaper/Library/wallpapers"
diff -rq "build/stubs/Lively Wallpaper" "$lively" >/dev/null 2>&1 || cp -r --remove-destination "build/stubs/Lively Wallpaper/." "$lively/"
if ! diff -rq build/ShallowSeaWallpaper "$wallpaper" >/dev/null 2>&1; then
  rm -rf "$wallpaper"; cp -r build/ShallowSeaWallpaper "$wallpaper"
fi
# The panel runs LivelyInputRuntime with "$DOTNET_ROOT/dotnet.exe": the real runtime.
ln -sf "$(readlink -f "$(command -v dotnet)")" "$trial/dotnet/dotnet.exe"
export DOTNET_ROOT="$trial/dotnet"

what="${1:-control}"; shift || true
case "$what" in
  control) command=(mono "$root/build/ShallowSeaControl/ShallowSeaControl.exe" "$@") ;;
  setup) command=(mono "$root/build/ShallowSeaSetup/ShallowSeaSetup.exe" "$@") ;;
  input) command=(dotnet "$root/build/ShallowSeaControl/LivelyInputRuntime.dll" "$@") ;;
  *) echo "usage: bash run.sh control [ARGS…] | setup | input ARGS…" >&2; exit 2 ;;
esac
if [ -n "${DISPLAY:-}" ] || [ "$what" = input ]; then exec "${command[@]}"; fi
screens=(-screen 0 1600x1000x24)
[ "${SCREENS:-1}" = 2 ] && screens=(+xinerama -screen 0 1600x1000x24 -screen 1 1280x800x24)
exec xvfb-run -a -s "${screens[*]}" "${command[@]}"

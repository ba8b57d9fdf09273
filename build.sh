#!/usr/bin/env bash
# Builds the three programs and the stand-ins into build/.
# "bash build.sh test" then runs the tests under Mono inside Xvfb, with scratch
# HOME, XDG_DATA_HOME and XDG_CONFIG_HOME, and prints "N passed, N failed".
set -euo pipefail
cd "$(dirname "$0")"
root="$PWD"
out="$root/build"
panel="$out/ShallowSeaControl"
quiet="-nologo -v q -clp:ErrorsOnly;NoSummary"
rm -rf "$out"

dotnet build 001_Control/ShallowSeaControl.csproj -c Release -o "$panel" $quiet
dotnet build 003_Sources/LivelyInputRuntime.csproj -c Release -o "$panel" $quiet
for dll in user32 kernel32 shcore dwmapi; do
  gcc -shared -fPIC -O2 -o "$panel/lib$dll.so" stubs/win32/win32.c -lX11 -lXRes
done
rm -rf "$out/ShallowSeaWallpaper" && cp -r 001_Control/ShallowSeaWallpaper "$out/ShallowSeaWallpaper"

# The offline installer with its payload beside it.
dotnet build 002_ShallowSeaSetup/ShallowSeaSetup.csproj -c Release -o "$out/ShallowSeaSetup" $quiet
rm -rf "$out/ShallowSeaSetup/ShallowSeaControl" "$out/ShallowSeaSetup/ShallowSeaWallpaper"
cp -r "$panel" "$out/ShallowSeaWallpaper" "$out/ShallowSeaSetup/"

# Stand-in Lively Wallpaper (stubs/lively): native launcher, Mono command line, settings service.
lively="$out/stubs/Lively Wallpaper"
dotnet build stubs/lively/LivelyStandIn.csproj -c Release -o "$lively" $quiet
dotnet build stubs/lively/SettingsService/Lively.Grpc.Common/Lively.Grpc.Common.csproj -c Release -o "$lively" $quiet
gcc -O2 -o "$lively/Lively.exe" stubs/lively/Lively.c && cp "$lively/Lively.exe" "$lively/LivelyHost"

[ "${1:-}" = "test" ] || exit 0

dotnet build tests/ShallowSea.Tests/ShallowSea.Tests.csproj -c Release -o "$out/tests" $quiet
cp "$panel"/lib*.so "$panel"/LivelyInputRuntime.* "$out/tests/"
rm -rf "$out/tests/ShallowSeaControl" "$out/tests/ShallowSeaWallpaper"
cp -r "$panel" "$out/ShallowSeaWallpaper" "$out/tests/"
runner=$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console" -path '*net472/xunit.console.exe' | sort | tail -n 1)
scratch=$(mktemp -d)
trap 'rm -rf "$scratch"' EXIT
mkdir -p "$scratch/home" "$scratch/data" "$scratch/config" "$scratch/dotnet"
ln -s "$(readlink -f "$(command -v dotnet)")" "$scratch/dotnet/dotnet.exe"
display_args=()
[ -n "${DISPLAY:-}" ] || display_args=(xvfb-run -a -s "+xinerama -screen 0 1600x1000x24 -screen 1 1280x800x24")
set +e
env HOME="$scratch/home" XDG_DATA_HOME="$scratch/data" XDG_CONFIG_HOME="$scratch/config" SHALLOWSEA_SCRATCH=1 DOTNET_ROOT="$scratch/dotnet" \
  "${display_args[@]}" mono "$runner" "$out/tests/ShallowSea.Tests.dll" -noshadow -parallel none | tee "$scratch/result.txt"
status=${PIPESTATUS[0]}
set -e
summary=$(grep -E 'Total: [0-9]+' "$scratch/result.txt" | tail -n 1)
total=$(echo "$summary" | sed -E 's/.*Total: ([0-9]+).*/\1/')
failed=$(echo "$summary" | sed -E 's/.*Failed: ([0-9]+).*/\1/')
errors=$(echo "$summary" | sed -E 's/.*Errors: ([0-9]+).*/\1/')
failed=$(( ${failed:-0} + ${errors:-0} ))
[ -n "$total" ] || { echo "0 passed, 1 failed"; exit 1; }
echo "$(( total - failed )) passed, $failed failed"
[ "$status" -eq 0 ] && [ "$failed" -eq 0 ]

#!/usr/bin/env bash
# The start command: builds the launcher into the game folder game/ (the folder of
# ShadowMt2Launcher.exe), lays out the patcher stand-in and the settings beside it, starts the game
# server and registration portal stand-ins, then the launcher under Mono on $DISPLAY (on an Xvfb of
# its own when none is set). SHADOWPATCH_SOURCE names the patch source (default stubs/patch).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
game="$here/game"
[ -x "$here/.tools/pwsh" ] || dotnet tool install --tool-path "$here/.tools" PowerShell --version 7.6.10
dotnet build "$here/ShadowMt2Launcher.csproj" -o "$game" -nologo -v q
cp "$here/stubs/ShadowPatcher.ps1" "$here/stubs/ShadowMt2Launcher.json" "$game/"
export SHADOWPATCH_SOURCE="${SHADOWPATCH_SOURCE:-$here/stubs/patch}"
export PATH="$here/stubs:$here/.tools:$PATH"
pids=()
ready=$(mktemp -d)
trap 'kill "${pids[@]}" 2>/dev/null; rm -rf "$ready"' EXIT
if [ -z "${DISPLAY:-}" ]; then
  n=99; while [ -e "/tmp/.X$n-lock" ]; do n=$((n + 1)); done
  Xvfb ":$n" -screen 0 1280x800x24 >/dev/null 2>&1 & pids+=($!)
  export DISPLAY=":$n"
  until [ -S "/tmp/.X11-unix/X$n" ]; do sleep 0.1; done
  echo "launcher on DISPLAY=$DISPLAY"
fi
python3 "$here/stubs/gameserver.py" "$game/ShadowMt2Launcher.json" > >(tee "$ready/gameserver") 2>&1 & pids+=($!)
python3 "$here/stubs/portal.py" "$game/ShadowMt2Launcher.json" > >(tee "$ready/portal") 2>&1 & pids+=($!)
# Each stand-in prints a line once it listens (or why it could not).
until [ -s "$ready/gameserver" ] && [ -s "$ready/portal" ]; do sleep 0.1; done
cd "$game"
mono ShadowMt2Launcher.exe

#!/usr/bin/env bash
# Starts ObbeDor here: the stand-in Cytefen (stubs/server) on http://localhost:3000, the
# stand-in token (stubs/token.sh), and ObbeDor.exe under Mono with the token's environment;
# with no display, under Xvfb with a system tray (trayer). Arguments go to ObbeDor.exe.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
out=$root/src/bin/Debug/net48
dotnet build "$root/src" -v q -nologo
dotnet build "$root/stubs/server" -v q -nologo
curl -s -o /dev/null http://localhost:3000/ || { dotnet "$root/stubs/server/bin/Debug/net10.0/server.dll" >/tmp/cytefen.log 2>&1 & }
bash "$root/stubs/token.sh" ready "$out"
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:7
  Xvfb :7 -screen 0 1280x800x24 >/dev/null 2>&1 &
  sleep 1
  trayer --edge top --align right --widthtype request --height 24 >/dev/null 2>&1 &
fi
cd "$out" && LD_LIBRARY_PATH=. exec mono ObbeDor.exe "$@"

#!/usr/bin/env bash
# Starts the installer with the given arguments, the way a user runs it here: under Mono with
# MONO_IOMAP=all (the code's backslash paths), pointed at the update server stand-in through
# LANSATIA_SERVER_URL (started here when it is not running yet), with the machine's registry in
# out/registry, and under Xvfb when there is no display. Run ./build.sh first.
set -euo pipefail
OUT="$(cd "$(dirname "$0")" && pwd)/out"
PORT="${LANSATIA_SERVER_PORT:-18480}"
export MONO_IOMAP=all
# Mono's registry of this machine (HKEY_LOCAL_MACHINE), which the Visual C++ stand-in writes to.
export MONO_REGISTRY_PATH="${MONO_REGISTRY_PATH:-$OUT/registry}"
export LANSATIA_SERVER_URL="http://127.0.0.1:$PORT/"

if ! (exec 3<>"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null; then
    nohup mono "$OUT/updateserver/UpdateServer.exe" --port="$PORT" >> "$OUT/updateserver.log" 2>&1 &
    for _ in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null && break; sleep 0.1; done
fi
if [ -z "${DISPLAY:-}" ]; then
    export DISPLAY=:97
    if [ ! -e /tmp/.X11-unix/X97 ]; then
        nohup Xvfb :97 -screen 0 1280x1024x24 > /dev/null 2>&1 &
        sleep 1
    fi
fi
exec mono "$OUT/bin/LansaTia Windows Installer.exe" "$@"

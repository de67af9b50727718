#!/usr/bin/env bash
# Starts the program the way a user does, after test.sh has built it, with the stand-ins from
# stubs/: libuser32.so for Windows' user32.dll, and the web service stand-in on 127.0.0.1:8765
# keeping its files in ~/.snap-standin.
cd "$(dirname "$0")"
mono stubs/bin/SnapServer.exe 8765 "$HOME/.snap-standin" &
server=$!
trap 'kill $server' EXIT
SNAP_API_URL=http://127.0.0.1:8765/snap/api.php LD_LIBRARY_PATH=$PWD/stubs mono bin/Debug/net48/welrinix.online.exe

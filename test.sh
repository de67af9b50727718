#!/usr/bin/env bash
# Builds the program and the stand-ins in stubs/, then runs the tests on a virtual X display.
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -o stubs/libuser32.so stubs/user32.c
mkdir -p stubs/bin
mcs -out:stubs/bin/SnapServer.exe -r:System.Web.Extensions stubs/SnapServer.cs
dotnet build tests
# A HOME of their own keeps the settings, Mono's registry and its key store out of yours.
# -noreset: a server reset can refuse the tests' first connection now and then.
HOME=$(mktemp -d) LD_LIBRARY_PATH=$PWD/stubs xvfb-run -a -s "-screen 0 1280x1024x24 -noreset" \
    dotnet test tests --no-build

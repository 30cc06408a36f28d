#!/usr/bin/env bash
# Builds the manager into stubs/pc-manager and runs it there with the stand-ins (stubs/bin first on
# PATH, working folder stubs/). Needs a display: DISPLAY must point at an X server (e.g. Xvfb).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build ../src -o pc-manager
export PATH="$PWD/bin:$PATH"
exec mono pc-manager/CursordroidBridge.exe

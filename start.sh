#!/usr/bin/env bash
# Builds FoodServicesSAT.exe into bin/, puts the stand-ins of stubs/ next to it and runs it under Mono,
# on this X display or, where there is none, on a virtual one (Xvfb). The log lands in the current folder.
set -euo pipefail
raiz=$(cd "$(dirname "$0")" && pwd)
dotnet build "$raiz/src/FoodServicesSAT/FoodServicesSAT.csproj" -c Release -o "$raiz/bin" -nologo -v quiet
bash "$raiz/stubs/build.sh" "$raiz/bin"
if [ -n "${DISPLAY:-}" ]; then
    exec mono "$raiz/bin/FoodServicesSAT.exe"
fi
exec xvfb-run -a mono "$raiz/bin/FoodServicesSAT.exe"

#!/usr/bin/env bash
# Builds the stand-ins of stubs/ into the program's folder given as $1: the SAT device library under
# every name the device classes import, and the System.Deployment assembly that Mono lacks.
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd)
destino=${1:?usage: build.sh <folder of FoodServicesSAT.exe>}
gcc -shared -fPIC -O2 -o "$destino/SAT.dll" "$stubs/sat.c"
for nome in GERSAT.dll BemaSAT32.dll dllsat.dll SATDLL.dll 'C:\dllsat.dll'; do
    cp "$destino/SAT.dll" "$destino/$nome"
done
mcs -nologo -target:library -out:"$destino/System.Deployment.dll" "$stubs/ApplicationDeployment.cs"

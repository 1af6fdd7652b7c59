#!/usr/bin/env bash
# Builds and runs the tests with dotnet test, on this X display or, where there is none, on a virtual one (Xvfb).
# Xvfb picks a free display number itself, and -noreset keeps it from resetting when the "Sair" test's process,
# its first client, leaves: during a reset it refuses the tests' own connection.
set -euo pipefail
cd "$(dirname "$0")"
if [ -z "${DISPLAY:-}" ]; then
    numero=$(mktemp)
    Xvfb -displayfd 3 -nolisten tcp -noreset 3>"$numero" &
    xvfb=$!
    trap 'kill $xvfb 2>/dev/null; wait $xvfb || true; rm -f "$numero"' EXIT
    for i in $(seq 100); do
        [ -s "$numero" ] || ! kill -0 $xvfb 2>/dev/null && break
        sleep 0.1
    done
    [ -s "$numero" ] || { echo "Xvfb did not start" >&2; exit 1; }
    export DISPLAY=:$(cat "$numero")
fi
dotnet test

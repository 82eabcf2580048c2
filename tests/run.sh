#!/usr/bin/env bash
# Builds everything, starts the stand-in servers (stubs/ValvoRo.Stubs), runs the tests against them
# and stops them. Extra arguments go to dotnet test (e.g. --filter ChatTests). STUB_PORT moves the proxy.
set -euo pipefail
cd "$(dirname "$0")/.."
data=$(mktemp -d)
dotnet build ValvoRo.slnx -c Release -v q -nologo
dotnet run --no-build -c Release --project stubs/ValvoRo.Stubs -- --data "$data" --port "${STUB_PORT:-8877}" > "$data/stubs.log" 2>&1 &
stub=$!
trap 'kill $stub 2>/dev/null; wait $stub 2>/dev/null; rm -rf "$data"' EXIT
for _ in $(seq 1 120); do [ -f "$data/env" ] && break; kill -0 $stub || { cat "$data/stubs.log"; exit 1; }; sleep 0.5; done
set -a; . "$data/env"; set +a
dotnet test ValvoRo.slnx --no-build -c Release -nologo "$@"

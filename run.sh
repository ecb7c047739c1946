#!/usr/bin/env bash
# Starts TILT with its stand-ins on this machine; the UI is served on http://localhost:5000.
set -euo pipefail
cd "$(dirname "$0")"
[ -d 002_Frontend/node_modules ] || (cd 002_Frontend && npm ci --no-audit --no-fund)
exec dotnet run --project 003_BlazorServer -f net10.0 -- --no-window

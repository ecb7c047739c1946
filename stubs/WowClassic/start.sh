#!/usr/bin/env bash
# Stand-in for the game client: a process named WowClassic (a copy of the system's sleep) in a
# folder laid out like a game install: Interface/AddOns and WTF/Account/<account>/SavedVariables.
# Usage: start.sh GAME_DIR [ACCOUNT]   - creates the folder, starts the process, prints its pid.
set -euo pipefail
dir=${1:?usage: start.sh GAME_DIR [ACCOUNT]}
account=${2:-TILT}
mkdir -p "$dir/Interface/AddOns" "$dir/WTF/Account/$account/SavedVariables"
cp "$(readlink -f "$(command -v sleep)")" "$dir/WowClassic"
cd "$dir"
nohup ./WowClassic infinity >/dev/null 2>&1 &
pid=$!
# Returns once the process carries the game's name (nohup has exec'd it).
until [ "$(ps -o comm= -p "$pid")" = WowClassic ]; do sleep 0.05; done
echo "$pid"

#!/usr/bin/env bash
# Starts TILT with its stand-ins on this machine; the UI is served on http://localhost:5000.
# Stand-ins: the game (stubs/WowClassic, in $TILT_GAME_DIR), the screen (frames from
# $TILT_SCREEN_IMAGE), input (written to $TILT_INPUT_LOG), and stubs/VendorServer on
# 127.0.0.1:5180 (vendor server, Telegram Bot API, icon host).
set -euo pipefail
cd "$(dirname "$0")"
[ -d 002_Frontend/node_modules ] || (cd 002_Frontend && npm ci --no-audit --no-fund)
dotnet build TILT.sln -v q -clp:NoSummary
export TILT_GAME_DIR=${TILT_GAME_DIR:-/tmp/tilt-game}
export TILT_INPUT_LOG=${TILT_INPUT_LOG:-$PWD/input.log}
export TILT_SCREEN_IMAGE=${TILT_SCREEN_IMAGE:-$PWD/stubs/AddonFrame/screen.png}
# TILT starts in its own folder, as on Windows; the stand-in screen's calibration goes there.
BIN=003_BlazorServer/bin/Debug/net10.0
[ -f $BIN/frame_config.json ] || cp stubs/AddonFrame/frame_config.json $BIN/
GAME=$(stubs/WowClassic/start.sh "$TILT_GAME_DIR")
dotnet run --no-build --project stubs/VendorServer -- 5180 "$PWD/telegram_sent.jsonl" &
STANDIN=$!
trap 'kill $STANDIN $GAME 2>/dev/null' EXIT
export VendorServer=http://127.0.0.1:5180 TelegramApi=http://127.0.0.1:5180/bot IconHost=http://127.0.0.1:5180
(cd $BIN && dotnet TILT.dll --no-window)

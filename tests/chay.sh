#!/bin/bash
# Dựng mọi thứ rồi chạy thử: game thay thế (stubs/game.c), máy chủ cập nhật thay thế
# (http-server trên 127.0.0.1) và một màn hình ảo Xvfb cho các cửa sổ.
set -e
cd "$(dirname "$0")/.."
dotnet build garvilio.slnx -c Release -nologo -v q
(cd stubs && npm install --no-audit --no-fund --silent)
TAM=$(mktemp -d)
trap 'kill $(jobs -p) 2>/dev/null; rm -rf "$TAM"' EXIT
cc -o "$TAM/garvilio.exe" stubs/game.c
mkdir "$TAM/may-chu"
export GOC_DU_AN=$PWD GAME_GIA=$TAM/garvilio.exe MAY_CHU_THU_MUC=$TAM/may-chu MAY_CHU_CONG=${MAY_CHU_CONG:-8765} MONO_IOMAP=all TMPDIR=$TAM
node stubs/node_modules/http-server/bin/http-server "$MAY_CHU_THU_MUC" -a 127.0.0.1 -p "$MAY_CHU_CONG" -s -c-1 &
Xvfb :97 -nolisten tcp >/dev/null 2>&1 &
export DISPLAY=:97
sleep 2
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/bin/Release/net48/Tests.dll -parallel none -noshadow "$@"

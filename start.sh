#!/bin/sh
# Builds AldaVo, lays out the install folder as the Windows installer would (install/), and starts the launcher under Mono.
set -e
top=$(cd "$(dirname "$0")" && pwd)
dotnet build "$top/src/AldaVo" -c Release -o "$top/install"
cp -r "$top/stubs/runtime" "$top/stubs/app" "$top/install/"
cd "$top/install"
PATH="$top/stubs/bin:$PATH" exec mono AldaVo.exe

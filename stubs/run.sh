#!/usr/bin/env bash
# Starts TelroLia on config.xml (or the file given) with the stand-ins it needs:
# builds the pielibs stand-in library and puts it where the program loads it from.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build src -c Release -o out --nologo -v q
gcc -shared -fPIC -O2 -o out/libpielibs.so stubs/pielibs/pielibs.c
mkdir -p run
cp "${1:-config.xml}" run/config.xml
cd run && exec dotnet ../out/TelroLia.dll config.xml

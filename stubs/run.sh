#!/usr/bin/env bash
# Starts TelroLia on config.xml (or the file given) with the stand-ins it needs:
# builds the pielibs stand-in library and puts it where the program loads it from, and starts the serial
# device stand-ins on the links config.xml names (in run/).
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build src -c Release -o out --nologo -v q
gcc -shared -fPIC -O2 -o out/libpielibs.so stubs/pielibs/pielibs.c
mkdir -p run
cp "${1:-config.xml}" run/config.xml
cd run
python3 -u ../stubs/devices.py HY1=hongyang RYKO1=ryko UNITEC1=unitec \
  SIGN1=everbrite SIGN2=skyline SIGN3=daktronics > devices.log 2>&1 &
trap 'kill $!' EXIT
sleep 1
dotnet ../out/TelroLia.dll config.xml

#!/bin/sh
# Builds the simulator stand-in (the simulator library's exports) into out/, with its settings file.
set -e
cd "$(dirname "$0")"
mkdir -p out
gcc -shared -fPIC -O2 -Wall -Wextra -Wno-unused-parameter -fvisibility=hidden \
    -o out/libTaltarexSimConnect.dll.so world.c settings.c exports.c jetway.c gsx.c -lm -lpthread
cp simulator.ini out/simulator.ini
gcc -O2 -Wall -Wextra -o out/FlightSimulator2024 FlightSimulator2024.c

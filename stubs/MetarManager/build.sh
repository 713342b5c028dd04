#!/bin/sh
# Builds the metar_manager.dll stand-in into out/.
set -e
cd "$(dirname "$0")"
mkdir -p out
gcc -shared -fPIC -O2 -Wall -Wextra -fvisibility=hidden -o out/libmetar_manager.dll.so metar_manager.c -lpthread

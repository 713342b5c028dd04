#!/bin/sh
# Builds the LocalVoice stand-in into out/ (it runs Debian's espeak-ng: apt-get install espeak-ng).
set -e
cd "$(dirname "$0")"
mkdir -p out
gcc -shared -fPIC -O2 -Wall -Wextra -fvisibility=hidden -o out/libLocalVoice.so LocalVoice.c

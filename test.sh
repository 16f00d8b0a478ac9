#!/usr/bin/env bash
# Builds every project and runs every test (see README.md for the packages and the locale).
# The serial tests run over socat's pty, with the modem-line preload of stubs/ptymodem.c.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p stubs/bin
gcc -shared -fPIC -o stubs/bin/ptymodem.so stubs/ptymodem.c -ldl
LD_PRELOAD="$PWD/stubs/bin/ptymodem.so" LANG=zh_CN.GB2312 LC_MESSAGES=C DOTNET_CLI_UI_LANGUAGE=en MONO_IOMAP=all \
  xvfb-run -a dotnet test Robotics.slnx

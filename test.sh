#!/usr/bin/env bash
# Builds every project and runs every test (see README.md for the packages and the locale).
set -euo pipefail
cd "$(dirname "$0")"
LANG=zh_CN.GB2312 DOTNET_CLI_UI_LANGUAGE=en MONO_IOMAP=all xvfb-run -a dotnet test Robotics.slnx

#!/usr/bin/env bash
# Runs all tests under Mono and Xvfb, with the stand-ins on the paths and a throw-away HOME and registry.
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
runner=$(ls "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
tmp=$(mktemp -d)
export HOME="$tmp/home" MONO_REGISTRY_PATH="$tmp/registry" MONO_IOMAP=all
mkdir -p "$HOME" "$MONO_REGISTRY_PATH"
export LD_LIBRARY_PATH="$root/stubs/native${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export PATH="$root/stubs/bin:$PATH"
xvfb-run -a mono "$runner" "$root/tests/bin/Debug/Tests.dll" -parallel none "$@"

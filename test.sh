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
# Network probes ping this machine, never the public addresses the code names.
export DORNEVIK_PING_TARGETS=127.0.0.1
# Mono has no Windows system directory: the system drive is named as Windows names it.
export SystemDrive=C:
# The stand-in server (stubs/StandInServer) on a free loopback port, releases from $HOME/releases;
# the program's clients reach it through DORNEVIK_API_ORIGIN.
port=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])' || echo 5080)
mkdir -p "$HOME/releases"
mono "$root/stubs/StandInServer/bin/Debug/StandInServer.exe" "$port" "$HOME/releases" >"$tmp/server.log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
export DORNEVIK_API_ORIGIN="http://127.0.0.1:$port"
for _ in $(seq 150); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.2; done
# A run that hangs is ended after 15 minutes, so CI never waits on it.
xvfb-run -a timeout -k 30 900 mono "$runner" "$root/tests/bin/Debug/Tests.dll" -parallel none "$@"

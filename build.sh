#!/usr/bin/env bash
# Builds both programs, the stand-ins and the tests.
set -euo pipefail
cd "$(dirname "$0")"
if [ -f stubs/native/Makefile ]; then make -s -C stubs/native; fi
dotnet build DorneVik.sln -nologo -v:q -clp:ErrorsOnly

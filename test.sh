#!/usr/bin/env bash
# Builds the cable shim, the library, the recorder stand-in and the tests, then runs the tests.
set -e
cd "$(dirname "$0")"
mkdir -p stubs/bin
gcc -shared -fPIC -o stubs/bin/ptyshim.so stubs/ptyshim.c -ldl
LD_PRELOAD="$PWD/stubs/bin/ptyshim.so" dotnet test tests/Rem.Tests

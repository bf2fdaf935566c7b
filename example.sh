#!/usr/bin/env bash
# Runs the example against the recorder stand-in loaded with an R2X file (stubs/sample.r2x by
# default) on a virtual serial cable, then ends both. The output lands in out/records.prn and
# out/records.r2x.
set -e
cd "$(dirname "$0")"
r2x=$(realpath "${1:-stubs/sample.r2x}")
mkdir -p stubs/bin out
gcc -shared -fPIC -o stubs/bin/ptyshim.so stubs/ptyshim.c -ldl
dotnet build example/Example.csproj -nologo -v q >/dev/null
dotnet build stubs/Recorder/Recorder.csproj -nologo -v q >/dev/null
export LD_PRELOAD="$PWD/stubs/bin/ptyshim.so"
cable=$(mktemp -d)
trap 'kill $recorder $socat 2>/dev/null; rm -rf "$cable"' EXIT
socat pty,rawer,link="$cable/a" pty,rawer,link="$cable/b" & socat=$!
for i in $(seq 50); do [ -e "$cable/b" ] && break; sleep 0.1; done
mono stubs/Recorder/bin/Debug/net48/Recorder.exe "$cable/b" "$r2x" > "$cable/recorder.log" & recorder=$!
for i in $(seq 100); do grep -q . "$cable/recorder.log" && break; sleep 0.1; done
mono example/bin/Debug/net48/Example.exe "$cable/a" out/records

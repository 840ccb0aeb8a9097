#!/usr/bin/env bash
# Builds the service and the stand-in LanleTorTools library, puts the library beside LanleTor.exe
# and runs the service in the foreground under mono-service, in the folder it is started from.
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
out="$root/src/bin/Debug/net48"
dotnet build "$root/src/LanleTor.csproj" -nologo -v q
dotnet build "$root/stubs/Companion/Companion.csproj" -nologo -v q
gcc -shared -fPIC -o "$out/libLanleTorTools.so" "$root/stubs/LanleTorTools/LanleTorTools.c"
export MONO_IOMAP=all
exec mono-service --no-daemon -l:"${TMPDIR:-/tmp}/LanleTor.lock" "$out/LanleTor.exe"

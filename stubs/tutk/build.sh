#!/usr/bin/env bash
# Builds the native stand-ins of this folder (what each stands in for is at the top of its .c file)
# with the machine's gcc, into stubs/tutk/bin. The file names are those .NET's DllImport looks for
# on Linux next to an assembly: DllImport("X.dll") finds libX.dll.so.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p bin
for name in P2PTunnelAPIs IOTCAPIs kernel32; do
    gcc -shared -fPIC -O2 -Wall -o "bin/lib$name.dll.so" "$name.c" -pthread
done

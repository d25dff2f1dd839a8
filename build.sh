#!/bin/bash
# Builds both programs, the stand-ins in stubs/ and the tests.
set -e
cd "$(dirname "$0")"
mkdir -p stubs/bin
gcc -shared -fPIC -O2 -Wall -o stubs/bin/libiphlpapi.so stubs/iphlpapi.c
dotnet build Setup.sln -c Release

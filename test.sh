#!/bin/bash
# Builds everything, then runs all the tests under Mono, in Xvfb where there is no display.
set -e
cd "$(dirname "$0")"
./build.sh
root=$(pwd)
packages=$(dotnet nuget locals global-packages --list | sed -n 's/^global-packages: //p')
host=$(mktemp -d)
trap 'rm -rf "$host"' EXIT
# The tests that call the launcher in this process get a host folder of their own.
export WINHOST_DIR=$host HOME=$host MONO_REGISTRY_PATH=$host MONO_IOMAP=all temp=$host
export LD_LIBRARY_PATH=$root/stubs/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
run=()
if [ -z "$DISPLAY" ]; then
    run=(xvfb-run -a -s "-screen 0 1280x800x24")
fi
"${run[@]}" mono "$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
    tests/bin/Release/net48/Tests.dll -noshadow -noappdomain "$@"

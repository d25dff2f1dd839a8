#!/bin/bash
# The setup launcher's start command on the stand-in Windows host.
# Usage: stubs/start-setup.sh [package x64|x86] [OS x64|x86]   (both x64 by default)
# The host folder ($WINHOST_DIR, by default ~/winhost) stays between runs. It holds:
#   media/       the install media as the product ships it, laid anew on each start, and the
#                host's WindowsHost.exe, which starts the launcher from there
#   bin/         msiexec.exe (also as \msiexec.exe) and libiphlpapi.so, on PATH and LD_LIBRARY_PATH
#   LocalMachine/         HKEY_LOCAL_MACHINE in Mono's registry
#   .mono/registry/CurrentUser/   HKEY_CURRENT_USER (the launcher runs with HOME set to the host)
#   temp/        %temp%, where msiexec's log is named
#   services/    each service's state, Running or Stopped, in a file named as the service
#   host.log     what each stand-in program was run with
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
package=${1:-x64}
os=${2:-x64}
host=${WINHOST_DIR:-$HOME/winhost}
mkdir -p "$host/media" "$host/bin" "$host/temp" "$host/services" "$host/LocalMachine/software/odbc/odbcinst.ini/odbc drivers"
host=$(cd "$host" && pwd)
media=$host/media

rm -rf "$media"/evtavan_x*.msi "$media"/vcredist_x*.exe "$media"/psqlodbc_x*
cp "$root/proskeSetup/bin/Release/net48/proskeSetup.exe" "$media/"
cp "$root/stubs/WindowsHost/bin/Release/net48/"{WindowsHost.exe,WindowsHost.exe.config,0Harmony.dll} "$media/"
cp "$root/stubs/logged-program.sh" "$media/vcredist_$package.exe"
touch "$media/evtavan_$package.msi"
mkdir -p "$media/psqlodbc_$package"
if [ "$package" = x64 ]; then
    touch "$media/psqlodbc_x64/psqlodbc_x64.msi"
else
    touch "$media/psqlodbc_x86/psqlodbc.msi"
fi
cp "$root/stubs/logged-program.sh" "$host/bin/msiexec.exe"
ln -sf msiexec.exe "$host/bin/\\msiexec.exe"
cp "$root/stubs/bin/libiphlpapi.so" "$host/bin/"

run=(env -u 'ProgramFiles(x86)')
if [ "$os" = x64 ]; then
    run=(env 'ProgramFiles(x86)=C:\Program Files (x86)')
fi
if [ -z "$DISPLAY" ]; then
    run=(xvfb-run -a "${run[@]}")
fi
export XAUTHORITY=${XAUTHORITY:-$HOME/.Xauthority}
export WINHOST_DIR=$host HOME=$host MONO_REGISTRY_PATH=$host MONO_IOMAP=all temp=$host/temp
export PATH=$host/bin:$PATH LD_LIBRARY_PATH=$host/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
cd "$media"
exec "${run[@]}" mono "$media/WindowsHost.exe"

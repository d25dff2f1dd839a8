#!/bin/sh
# Plain stand-in for the Windows programs that the setup launcher runs: vcredist_x64.exe,
# vcredist_x86.exe and msiexec.exe are copies of this script. It appends the name it was
# started by and its arguments to the host's log ($WINHOST_DIR/host.log) and exits 0.
name=$(basename "$0")
printf '%s' "${name#\\}" >> "$WINHOST_DIR/host.log"
printf ' %s' "$@" >> "$WINHOST_DIR/host.log"
printf '\n' >> "$WINHOST_DIR/host.log"

#!/bin/sh
# Plain stand-in for Tomcat's service runner, bin\Tomcat7.exe: `start <service>` marks that
# service Running in the host folder ($WINHOST_DIR/services/<service>, in lower case).
if [ "$1" = start ]; then
    printf 'Running\n' > "$WINHOST_DIR/services/$(printf '%s' "$2" | tr 'A-Z' 'a-z')"
fi

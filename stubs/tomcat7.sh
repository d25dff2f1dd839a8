#!/bin/sh
# Plain stand-in for Tomcat's service runner, bin\Tomcat7.exe: `start <service>` marks that
# service Running in the host folder ($WINHOST_DIR/services/<service>, in lower case), unless
# the service is marked Failing there, which it keeps.
state="$WINHOST_DIR/services/$(printf '%s' "$2" | tr 'A-Z' 'a-z')"
if [ "$1" = start ] && [ "$(cat "$state" 2>/dev/null)" != Failing ]; then
    printf 'Running\n' > "$state"
fi

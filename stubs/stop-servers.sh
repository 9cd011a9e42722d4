#!/usr/bin/env bash
# Stand-in servers (stubs/): ends the FTP and SFTP stand-ins that start-servers.sh ROOT started, by their pids.
ROOT="${1:?usage: stop-servers.sh ROOT}"
ROOT="$(cd "$ROOT" && pwd)"
for name in ftp sftp; do
    pidfile="$ROOT.run/$name.pid"
    [ -f "$pidfile" ] && kill "$(cat "$pidfile")" 2>/dev/null
    rm -f "$pidfile"
done
exit 0

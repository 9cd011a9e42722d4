#!/usr/bin/env bash
# Builds the app and runs its tests against the stand-in servers (stubs/). Run as root on Debian:
# installs python3-pyftpdlib and openssh-server when missing, starts the stand-ins, stops them at the end.
set -euo pipefail
cd "$(dirname "$0")/.."

missing=""
for pkg in python3-pyftpdlib openssh-server; do
    dpkg -s "$pkg" >/dev/null 2>&1 || missing="$missing $pkg"
done
if [ -n "$missing" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing
fi

# The SFTP user must be able to reach ROOT, so its temporary parent is opened up.
TMP="$(mktemp -d)"
chmod 755 "$TMP"
ROOT="$TMP/server"
bash stubs/start-servers.sh "$ROOT"
trap 'bash stubs/stop-servers.sh "$ROOT"' EXIT

dotnet build src/ScumDBTool.csproj
SCUM_STUB_ROOT="$ROOT" dotnet test tests/ScumDBTool.Tests

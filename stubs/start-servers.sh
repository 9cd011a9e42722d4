#!/usr/bin/env bash
# Stand-in servers (stubs/): the game server's FTP and SFTP access for ScumDBTool's tests and tries.
# Usage: stubs/start-servers.sh ROOT
#   Lays out a server tree under ROOT (unless ROOT already holds one), then starts
#   - FTP  (Debian's pyftpdlib) on 127.0.0.1:2121, user scum / scum, ROOT served as "/"
#   - SFTP (Debian's OpenSSH)   on 127.0.0.1:2222, user scum / scum, real paths (ROOT/...)
#   Pids, config and host key go to ROOT.run/; stubs/stop-servers.sh ROOT ends both.
set -euo pipefail

ROOT="${1:?usage: start-servers.sh ROOT}"
HERE="$(cd "$(dirname "$0")" && pwd)"
mkdir -p "$ROOT"
ROOT="$(cd "$ROOT" && pwd)"
RUN="$ROOT.run"
mkdir -p "$RUN"
chmod 755 "$ROOT"

SAVE="$ROOT/SCUM/Saved/SaveFiles"
CONFIG="$ROOT/SCUM/Saved/Config/WindowsServer"
if [ ! -f "$SAVE/SCUM.db" ]; then
    mkdir -p "$SAVE/Logs" "$CONFIG"
    cp "$HERE"/server/Config/*.ini "$CONFIG/"
    # SCUM.db from the SQL stand-in, a fresh backup beside it, logs as UTF-16 LE like the server's.
    /usr/bin/python3 - "$HERE" "$SAVE" <<'PY'
import glob, os, shutil, sqlite3, sys, time
here, save = sys.argv[1], sys.argv[2]
con = sqlite3.connect(os.path.join(save, "SCUM.db"))
con.executescript(open(os.path.join(here, "scum-db.sql"), encoding="utf-8").read())
con.close()
shutil.copy(os.path.join(save, "SCUM.db"), os.path.join(save, time.strftime("SCUM_%Y%m%d%H%M%S.db-backup")))
for src in glob.glob(os.path.join(here, "server", "Logs", "*.log")):
    text = open(src, encoding="utf-8").read().replace("\n", "\r\n")
    with open(os.path.join(save, "Logs", os.path.basename(src)), "wb") as f:
        f.write(b"\xff\xfe" + text.encode("utf-16-le"))
PY
fi

# FTP
/usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p 2121 -u scum -P scum -d "$ROOT" >"$RUN/ftp.log" 2>&1 &
echo $! >"$RUN/ftp.pid"

# SFTP: a local user scum with password scum, and an own sshd with password login only.
id scum >/dev/null 2>&1 || useradd -m -s /bin/sh scum
echo "scum:scum" | chpasswd
mkdir -p /run/sshd
[ -f "$RUN/host_key" ] || ssh-keygen -q -t ed25519 -N "" -f "$RUN/host_key"
cat >"$RUN/sshd_config" <<CFG
ListenAddress 127.0.0.1
Port 2222
HostKey $RUN/host_key
PidFile $RUN/sftp.pid
PasswordAuthentication yes
PubkeyAuthentication no
KbdInteractiveAuthentication no
UsePAM no
Subsystem sftp internal-sftp
CFG
/usr/sbin/sshd -f "$RUN/sshd_config" -E "$RUN/sshd.log"

# Wait until both ports answer.
for port in 2121 2222; do
    for _ in $(seq 1 50); do
        (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break
        sleep 0.2
    done
done
echo "FTP 127.0.0.1:2121 and SFTP 127.0.0.1:2222 up, root $ROOT"

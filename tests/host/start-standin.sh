#!/usr/bin/env bash
# Starts the stand-in SSH server, stubs/standin-sshd.py on Debian's python3-paramiko, on 127.0.0.1
# for what sshd does not do (see its top). The tests read SSH_STANDIN_PORT and SSH_STANDIN_DIR.
set -euo pipefail
cd "$(dirname "$0")/../.."
dir="${SSH_STANDIN_DIR:-/tmp/secureshell-standin}"
port="${SSH_STANDIN_PORT:-2223}"

mkdir -p "$dir"
echo '{"sshtest": {"password": "Test-Pass-1", "expired": false}}' > "$dir/users.json"
if [ -f "$dir/standin.pid" ] && kill -0 "$(cat "$dir/standin.pid")" 2>/dev/null; then
    kill "$(cat "$dir/standin.pid")"
    sleep 1
fi
/usr/bin/python3 stubs/standin-sshd.py "$dir" "$port" </dev/null >"$dir/standin.log" 2>&1 &
echo $! > "$dir/standin.pid"
for i in $(seq 100); do
    (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && exit 0
    sleep 0.1
done
echo "the stand-in did not start; see $dir/standin.log" >&2
exit 1

#!/usr/bin/env bash
# Starts the test host: Debian's OpenSSH sshd on 127.0.0.1 with a config of its own that enables
# the algorithms this client speaks, and a user with a known password. Run as root.
# The tests read the same values from SSH_TEST_HOST, SSH_TEST_PORT, SSH_TEST_USER, SSH_TEST_PASSWORD.
set -euo pipefail
dir="${SSH_TEST_DIR:-/tmp/secureshell-sshd}"
port="${SSH_TEST_PORT:-2222}"
user="${SSH_TEST_USER:-sshtest}"
password="${SSH_TEST_PASSWORD:-Test-Pass-1}"

mkdir -p "$dir" /run/sshd
[ -f "$dir/ssh_host_rsa_key" ] || ssh-keygen -q -t rsa -b 2048 -N '' -f "$dir/ssh_host_rsa_key"
[ -f "$dir/ssh_host_dsa_key" ] || ssh-keygen -q -t dsa -N '' -f "$dir/ssh_host_dsa_key"
echo "Welcome to the SecureShell test host." > "$dir/banner"
cat > "$dir/sshd_config" <<EOF
ListenAddress 127.0.0.1
Port $port
PidFile $dir/sshd.pid
HostKey $dir/ssh_host_rsa_key
HostKey $dir/ssh_host_dsa_key
HostKeyAlgorithms +ssh-rsa,ssh-dss
KexAlgorithms +diffie-hellman-group1-sha1,diffie-hellman-group14-sha1
Ciphers +aes128-cbc,aes192-cbc,aes256-cbc,3des-cbc
MACs +hmac-sha1,hmac-md5
PubkeyAcceptedAlgorithms +ssh-rsa,ssh-dss
PasswordAuthentication yes
KbdInteractiveAuthentication yes
UsePAM yes
AllowTcpForwarding yes
GatewayPorts no
Banner $dir/banner
Compression yes
MaxStartups 100
MaxSessions 100
EOF

id "$user" >/dev/null 2>&1 || useradd -m -s /bin/sh "$user"
echo "$user:$password" | chpasswd
# A user whose password has expired, for the prompts that PAM asks through keyboard-interactive.
id sshexpired >/dev/null 2>&1 || useradd -m -s /bin/sh sshexpired
echo "sshexpired:Old-Pass-1" | chpasswd
chage -d 0 sshexpired
# Client keys for public-key authentication: an RSA and a DSA key in the user's authorized_keys.
home=$(getent passwd "$user" | cut -d: -f6)
mkdir -p "$home/.ssh"
: > "$home/.ssh/authorized_keys"
for type in rsa dsa; do
    [ -f "$dir/client_${type}_key" ] || ssh-keygen -q -t $type -m PEM -N '' -f "$dir/client_${type}_key"
    cat "$dir/client_${type}_key.pub" >> "$home/.ssh/authorized_keys"
done

if [ -f "$dir/sshd.pid" ] && kill -0 "$(cat "$dir/sshd.pid")" 2>/dev/null; then
    kill "$(cat "$dir/sshd.pid")"
    sleep 1
fi
/usr/sbin/sshd -f "$dir/sshd_config" -E "$dir/sshd.log"
for i in $(seq 50); do
    (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && exit 0
    sleep 0.1
done
echo "sshd did not start; see $dir/sshd.log" >&2
exit 1

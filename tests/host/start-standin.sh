#!/usr/bin/env bash
# Starts the stand-in SSH server, stubs/standin-sshd.py on Debian's python3-paramiko, on 127.0.0.1
# for what sshd does not do (see its top), and the Kerberos realm EXAMPLE.TEST on loopback whose
# tickets its gssapi-with-mic checks. Run as root. The tests read SSH_STANDIN_PORT and
# SSH_STANDIN_DIR; the realm's files are in that folder, and nothing under /etc changes.
set -euo pipefail
cd "$(dirname "$0")/../.."
dir="${SSH_STANDIN_DIR:-/tmp/secureshell-standin}"
port="${SSH_STANDIN_PORT:-2223}"

mkdir -p "$dir"
echo '{"sshtest": {"password": "Test-Pass-1", "expired": false}}' > "$dir/users.json"
for name in standin krb5kdc; do
    if [ -f "$dir/$name.pid" ] && kill -0 "$(cat "$dir/$name.pid")" 2>/dev/null; then
        kill "$(cat "$dir/$name.pid")"
        sleep 1
    fi
done

# The realm: a KDC on 127.0.0.1:8888 with the user sshtest and the service host/localhost.
cat > "$dir/krb5.conf" <<EOF
[libdefaults]
    default_realm = EXAMPLE.TEST
    dns_lookup_kdc = false
    dns_lookup_realm = false
    rdns = false
    dns_canonicalize_hostname = false
[realms]
    EXAMPLE.TEST = {
        kdc = 127.0.0.1:8888
    }
[domain_realm]
    localhost = EXAMPLE.TEST
EOF
cat > "$dir/kdc.conf" <<EOF
[kdcdefaults]
    kdc_listen = 127.0.0.1:8888
    kdc_tcp_listen = 127.0.0.1:8888
[realms]
    EXAMPLE.TEST = {
        database_name = $dir/principal
        key_stash_file = $dir/stash
        acl_file = $dir/kadm5.acl
    }
EOF
touch "$dir/kadm5.acl"
export KRB5_CONFIG="$dir/krb5.conf" KRB5_KDC_PROFILE="$dir/kdc.conf" KRB5_KTNAME="$dir/server.keytab"
rm -f "$dir"/principal* "$dir/stash" "$dir/server.keytab"
kdb5_util create -s -r EXAMPLE.TEST -P Master-Pass-1 >/dev/null
kadmin.local -r EXAMPLE.TEST -q "addprinc -pw ${SSH_TEST_PASSWORD:-Test-Pass-1} ${SSH_TEST_USER:-sshtest}" >/dev/null 2>&1
kadmin.local -r EXAMPLE.TEST -q "addprinc -randkey host/localhost" >/dev/null 2>&1
kadmin.local -r EXAMPLE.TEST -q "ktadd -k $dir/server.keytab host/localhost" >/dev/null
krb5kdc -n -r EXAMPLE.TEST </dev/null >"$dir/krb5kdc.log" 2>&1 &
echo $! > "$dir/krb5kdc.pid"

/usr/bin/python3 stubs/standin-sshd.py "$dir" "$port" </dev/null >"$dir/standin.log" 2>&1 &
echo $! > "$dir/standin.pid"
for i in $(seq 100); do
    (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && exit 0
    sleep 0.1
done
echo "the stand-in did not start; see $dir/standin.log" >&2
exit 1

# Stand-in SSH server for the tests, on Debian's python3-paramiko (which does the SSH work). It covers
# what OpenSSH's sshd does not: SSH_MSG_USERAUTH_PASSWD_CHANGEREQ with real password changes,
# tcpip-forward for port 0 with the chosen port in the reply, "zlib" compression from the first
# packet after the key exchange, and diffie-hellman-group-exchange-sha1 through
# SSH_MSG_KEX_DH_GEX_REQUEST_OLD; and gssapi-with-mic (Kerberos through Debian's python3-gssapi, the
# keytab from KRB5_KTNAME) for a user of its store.
# Usage: /usr/bin/python3 standin-sshd.py <folder> <port>. The folder holds the host key and the
# password store users.json: {"user": {"password": "...", "expired": true|false}}, read at every
# password request and rewritten when a password changes; a user with "partial": true needs one
# more authentication after the change (a partial success).
import json
import os
import socket
import sys
import threading

import paramiko
from paramiko.auth_handler import AuthHandler
from paramiko.common import AUTH_FAILED, AUTH_PARTIALLY_SUCCESSFUL, AUTH_SUCCESSFUL, MSG_USERAUTH_REQUEST
from paramiko.ssh_gss import GSSAuth

folder, port = sys.argv[1], int(sys.argv[2])
store = os.path.join(folder, "users.json")
store_lock = threading.Lock()
CHANGE_REQUIRED = "change"
cMSG_USERAUTH_PASSWD_CHANGEREQ = bytes([60])


def check_password(username, password, new_password):
    """AUTH_SUCCESSFUL, AUTH_FAILED or CHANGE_REQUIRED; a right old password and an acceptable new
    one (eight characters or more, not the old one) change the password in the store."""
    with store_lock:
        with open(store) as f:
            users = json.load(f)
        user = users.get(username)
        if user is None or user["password"] != password:
            return AUTH_FAILED
        if new_password is None:
            return CHANGE_REQUIRED if user["expired"] else AUTH_SUCCESSFUL
        if len(new_password) < 8 or new_password == password:
            return CHANGE_REQUIRED
        users[username] = {"password": new_password, "expired": False}
        with open(store, "w") as f:
            json.dump(users, f)
        return AUTH_PARTIALLY_SUCCESSFUL if user.get("partial") else AUTH_SUCCESSFUL


class PasswordChangeAuthHandler(AuthHandler):
    """paramiko's server refuses every password change; this one answers password requests itself.
    paramiko's gssapi-with-mic also takes one mechanism only: of several, Kerberos is handed on."""

    def _parse_userauth_request(self, m):
        username, service, method = m.get_text(), m.get_text(), m.get_text()
        if method == "gssapi-with-mic" and username not in json.load(open(store)):
            return self._send_auth_result(username, method, AUTH_FAILED)
        if method == "gssapi-with-mic" and m.get_int() > 1:
            krb5 = GSSAuth(method).ssh_gss_oids("server")[4:]
            m = paramiko.Message()
            m.add_string(username)
            m.add_string(service)
            m.add_string(method)
            m.add_int(1)
            m.add_string(krb5)
        if method != "password" or self.authenticated or service != "ssh-connection":
            m.rewind()
            return AuthHandler._parse_userauth_request(self, m)
        self.auth_username = username
        change = m.get_boolean()
        password = m.get_text()
        result = check_password(username, password, m.get_text() if change else None)
        if result != CHANGE_REQUIRED:
            return self._send_auth_result(username, method, result)
        reply = paramiko.Message()
        reply.add_byte(cMSG_USERAUTH_PASSWD_CHANGEREQ)
        reply.add_string("Your password has expired; choose a new one.")
        reply.add_string("")
        self.transport._send_message(reply)

    _server_handler_table = dict(AuthHandler._server_handler_table)
    _server_handler_table[MSG_USERAUTH_REQUEST] = _parse_userauth_request


def pipe(receive, send, close):
    try:
        while True:
            data = receive(32768)
            if not data:
                break
            send(data)
    except (OSError, EOFError, paramiko.SSHException):
        pass
    close()


class Server(paramiko.ServerInterface):
    def __init__(self, transport):
        self.transport = transport

    def get_allowed_auths(self, username):
        return "password,gssapi-with-mic"

    def enable_auth_gssapi(self):
        return True

    def check_port_forward_request(self, address, port):
        listener = socket.socket()
        listener.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
        try:
            listener.bind(("127.0.0.1", port))
        except OSError:
            return False
        listener.listen(5)
        port = listener.getsockname()[1]
        threading.Thread(target=self.forward, args=(listener, address, port), daemon=True).start()
        return port

    def forward(self, listener, address, port):
        """Opens a forwarded-tcpip channel for each connection to the port and copies both ways."""
        while True:
            try:
                connection, origin = listener.accept()
            except OSError:
                return
            channel = self.transport.open_forwarded_tcpip_channel(origin, (address, port))
            threading.Thread(target=pipe, args=(connection.recv, channel.sendall, channel.shutdown_write), daemon=True).start()
            threading.Thread(target=pipe, args=(channel.recv, connection.sendall, lambda: connection.shutdown(socket.SHUT_WR)), daemon=True).start()


def serve(connection):
    transport = paramiko.Transport(connection)
    transport.auth_handler = PasswordChangeAuthHandler(transport)
    transport.add_server_key(host_key)
    transport.use_compression(True)
    transport.start_server(server=Server(transport))


paramiko.util.log_to_file(os.path.join(folder, "paramiko.log"))
host_key_file = os.path.join(folder, "host_rsa_key")
if not os.path.exists(host_key_file):
    paramiko.RSAKey.generate(2048).write_private_key_file(host_key_file)
host_key = paramiko.RSAKey(filename=host_key_file)
paramiko.Transport.load_server_moduli()
server_socket = socket.socket()
server_socket.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
server_socket.bind(("127.0.0.1", port))
server_socket.listen(100)
while True:
    client, _ = server_socket.accept()
    threading.Thread(target=serve, args=(client,), daemon=True).start()

"""SMTP server on 127.0.0.1 for EnviarCorreo's test: Debian's aiosmtpd standing in for the
user's mail server. STARTTLS is required, the login is checked against one account, and each
message received is stored in a Maildir.
Usage: /usr/bin/python3 smtp_server.py PORT CERT KEY MAILDIR USER PASSWORD"""
import ssl, sys, time
from aiosmtpd.controller import Controller
from aiosmtpd.handlers import Mailbox
from aiosmtpd.smtp import AuthResult

port, cert, key, maildir, user, password = sys.argv[1:7]

def autenticar(server, session, envelope, mechanism, auth_data):
    ok = auth_data.login == user.encode() and auth_data.password == password.encode()
    return AuthResult(success=ok)

ctx = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
ctx.set_ciphers('DEFAULT@SECLEVEL=0')  # Mono 6.8's TLS client needs it
ctx.load_cert_chain(cert, key)
controller = Controller(Mailbox(maildir), hostname='127.0.0.1', port=int(port), tls_context=ctx,
                        require_starttls=True, authenticator=autenticar)
controller.start()
print('SMTP listening on 127.0.0.1:%s' % port, flush=True)
while True:
    time.sleep(3600)

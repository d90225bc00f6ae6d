# SMTP server for the tests (Debian's python3-aiosmtpd) on 127.0.0.1: STARTTLS, then AUTH against the
# users of the IMAP server; each message goes to its recipients' mailboxes through dovecot-lda.
# Usage: smtp.py PORT DIR (DIR: the working folder of the mail servers, see dovecot.conf)
import ssl, subprocess, sys, time
from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult

port, folder = int(sys.argv[1]), sys.argv[2]
users = dict(line.split(":")[0:2] for line in open(folder + "/users").read().split("\n") if line)


def authenticate(server, session, envelope, mechanism, auth_data):
    login, password = auth_data.login.decode(), auth_data.password.decode()
    return AuthResult(success=users.get(login) == "{PLAIN}" + password)


class Deliver:
    async def handle_DATA(self, server, session, envelope):
        for rcpt in envelope.rcpt_tos:
            if rcpt in users:
                subprocess.run(["/usr/lib/dovecot/dovecot-lda", "-c", folder + "/dovecot.conf", "-d", rcpt, "-f", envelope.mail_from],
                               input=envelope.original_content, check=True)
        return "250 OK"


context = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
context.load_cert_chain(folder + "/localhost.crt", folder + "/localhost.key")
controller = Controller(Deliver(), hostname="127.0.0.1", port=port, tls_context=context, require_starttls=True,
                        auth_required=True, auth_require_tls=True, authenticator=authenticate)
controller.start()
while True:
    time.sleep(3600)

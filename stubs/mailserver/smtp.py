# Stands in for a mail provider's outgoing SMTP server: AUTH PLAIN/LOGIN is required and checked against the
# same users file as dovecot; each message is handed to dovecot's LMTP, which stores it in every recipient's INBOX.
# Usage (Debian's python3 with python3-aiosmtpd): smtp.py PORT USERS_FILE LMTP_SOCKET
import signal, smtplib, sys
from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult

port, users_file, lmtp = int(sys.argv[1]), sys.argv[2], sys.argv[3]
users = dict(line.split(':')[:2] for line in open(users_file) if ':' in line and not line.startswith('#'))


def user(name):  # as dovecot's auth_username_format = %Ln: "Bob@localhost" is bob
    return name.split('@')[0].lower()


def authenticator(server, session, envelope, mechanism, auth_data):
    password = users.get(user(auth_data.login.decode()))
    return AuthResult(success=password == '{PLAIN}' + auth_data.password.decode(), handled=False)


class Handler:
    async def handle_RCPT(self, server, session, envelope, address, rcpt_options):
        if user(address) not in users:
            return '550 5.1.1 No such user here'
        envelope.rcpt_tos.append(address)
        return '250 OK'

    async def handle_DATA(self, server, session, envelope):
        for rcpt in envelope.rcpt_tos:  # one LMTP transaction each, so each recipient's answer is read
            with smtplib.LMTP(lmtp) as c:
                c.sendmail(envelope.mail_from, [rcpt], envelope.original_content)
        return '250 OK'


Controller(Handler(), hostname='127.0.0.1', port=port, authenticator=authenticator,
           auth_required=True, auth_require_tls=False).start()
signal.pause()

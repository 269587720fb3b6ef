#!/usr/bin/python3
"""Test FTP server (pyftpdlib): plain FTP and explicit TLS (AUTH TLS) share one port, implicit
TLS has its own. Serves ROOT to USER/PASSWORD (full rights) and to anonymous (read only).

Usage: ftpserver.py ROOT PORT IMPLICIT_PORT CERTFILE KEYFILE USER PASSWORD
"""
import sys

from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import TLS_FTPHandler
from pyftpdlib.servers import FTPServer

root, port, implicit_port, certfile, keyfile, user, password = sys.argv[1:8]
authorizer = DummyAuthorizer()
authorizer.add_user(user, password, root, perm="elradfmwMT")
authorizer.add_anonymous(root)


class Explicit(TLS_FTPHandler):
    pass


Explicit.authorizer = authorizer
Explicit.certfile = certfile
Explicit.keyfile = keyfile
Explicit.tls_control_required = False


class Implicit(Explicit):
    """Starts TLS on each accepted control connection, then greets as usual."""

    def handle(self):
        self.secure_connection(self.ssl_context)

    def handle_ssl_established(self):
        TLS_FTPHandler.handle(self)


# Both servers share pyftpdlib's one IOLoop; serving one serves both.
FTPServer(("127.0.0.1", int(implicit_port)), Implicit)
FTPServer(("127.0.0.1", int(port)), Explicit).serve_forever()

#!/usr/bin/env python3
"""Stand-in for the registration portal (stubs/, not the real portal): HTTPS on this machine at the
RegistrationUrl of the launcher settings file given as its argument. A GET serves the registration
form with a _csrf token tied to a session cookie; a POST of _csrf, login, pw, pw2 and social creates
the account (kept while it runs) and answers 302 to the account page, or names the reason in
<div class="flash">. Its self-signed certificate for the URL's host is made at its first start,
kept in ~/.cache/shadowmt2-portal-stand-in and trusted by Mono at every start."""
import html
import http.cookies
import json
import os
import secrets
import ssl
import subprocess
import sys
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

settings = json.load(open(sys.argv[1], encoding="utf-8-sig"))
url = urllib.parse.urlsplit(settings["RegistrationUrl"])
tokens = {}    # session id -> _csrf token of the form last served to it
accounts = {}  # login (lower case) -> (password, character delete code)


class Portal(BaseHTTPRequestHandler):
    def session(self):
        cookie = http.cookies.SimpleCookie(self.headers.get("Cookie", ""))
        return cookie["sid"].value if "sid" in cookie and cookie["sid"].value in tokens else None

    def form(self, status, flash=""):
        sid = self.session() or secrets.token_hex(16)
        tokens[sid] = secrets.token_hex(16)
        notice = '<div class="flash">%s</div>' % html.escape(flash) if flash else ""
        body = ('<!DOCTYPE html><html><head><meta charset="utf-8"><title>Registrierung</title></head><body>%s'
                '<form method="post"><input type="hidden" name="_csrf" value="%s">'
                '<input name="login"><input type="password" name="pw"><input type="password" name="pw2">'
                '<input name="social"><button>Registrieren</button></form></body></html>' % (notice, tokens[sid])).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "text/html; charset=utf-8")
        self.send_header("Set-Cookie", "sid=%s; Path=/; Secure; HttpOnly" % sid)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        self.form(200)

    def do_POST(self):
        fields = urllib.parse.parse_qs(self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8"))
        field = lambda name: fields.get(name, [""])[0]
        sid, login = self.session(), field("login")
        if sid is None or not secrets.compare_digest(tokens[sid], field("_csrf")):
            return self.form(403, "Sicherheits-Token ungültig. Bitte erneut versuchen.")
        if field("pw") != field("pw2"):
            return self.form(200, "Die Passwörter stimmen nicht überein.")
        if login.lower() in accounts:
            return self.form(200, "Der Benutzername %s ist bereits vergeben." % login)
        accounts[login.lower()] = (field("pw"), field("social"))
        self.send_response(302)
        self.send_header("Location", "/?s=account&lang=de")
        self.send_header("Content-Length", "0")
        self.end_headers()


# One certificate is kept: cert-sync fails to trust a second one of the same subject.
folder = os.path.join(os.environ.get("XDG_CACHE_HOME") or os.path.expanduser("~/.cache"), "shadowmt2-portal-stand-in")
os.makedirs(folder, exist_ok=True)
cert, key = os.path.join(folder, "cert.pem"), os.path.join(folder, "key.pem")
if not os.path.exists(cert):
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650", "-subj", "/CN=" + url.hostname,
                    "-addext", "subjectAltName=DNS:" + url.hostname, "-keyout", key, "-out", cert], check=True, capture_output=True)
subprocess.run(["cert-sync", "--user", cert], check=True, capture_output=True)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server = ThreadingHTTPServer((url.hostname, url.port or 443), Portal)
server.socket = context.wrap_socket(server.socket, server_side=True)
print("registration portal stand-in at", settings["RegistrationUrl"], flush=True)
server.serve_forever()

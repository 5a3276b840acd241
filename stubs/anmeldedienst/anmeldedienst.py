#!/usr/bin/env python3
"""Stand-in for Microsoft's sign-in service (login.microsoftonline.com), for the tests and the
example: not the real service, only what MSAL's user name and password flow asks of it.

It runs as an HTTPS proxy on 127.0.0.1. A process reaches it with HTTPS_PROXY=http://127.0.0.1:PORT
and SSL_CERT_FILE pointing at a bundle that holds the throw-away CA made by ./start. It answers
CONNECT for the sign-in host names only, then speaks TLS itself with a certificate for them.

Accounts come from the mail server's passwd-files (one setting for both): the password from
stubs/mailserver/benutzer, the access token from stubs/mailserver/token, which Dovecot accepts
for XOAUTH2.

Usage: anmeldedienst.py PORT ZERTIFIKAT SCHLUESSEL BENUTZERDATEI TOKENDATEI
"""
import base64
import http.server
import json
import ssl
import sys
import time
import urllib.parse
import uuid

HOSTS = ['login.microsoftonline.com', 'login.windows.net', 'login.microsoft.com', 'sts.windows.net']
TENANT = str(uuid.uuid5(uuid.NAMESPACE_DNS, 'anmeldedienst.localhost'))
LAUFZEIT = 3600


def lies_passwd_datei(pfad):
    """user:{PLAIN}secret lines, as Dovecot's passwd-file reads them."""
    eintraege = {}
    with open(pfad, encoding='utf-8') as datei:
        for zeile in datei:
            if ':' in zeile and not zeile.startswith('#'):
                name, rest = zeile.rstrip('\n').split(':', 1)
                eintraege[name] = rest.split(':')[0].replace('{PLAIN}', '', 1)
    return eintraege


def b64url(daten):
    return base64.urlsafe_b64encode(json.dumps(daten).encode()).decode().rstrip('=')


class Anfrage(http.server.BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def do_CONNECT(self):
        if self.path.rsplit(':', 1)[0].lower() not in HOSTS:
            self.close_connection = True
            self._antworte(502, {'error': 'bad_gateway', 'error_description': 'Only the sign-in service is reachable here.'})
            return
        self.send_response(200, 'Connection established')
        self.end_headers()
        # The tunnel ends here: the same connection now carries TLS and the requests inside it.
        self.connection = KONTEXT.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile('rb')
        self.wfile = self.connection.makefile('wb')

    def do_GET(self):
        pfad = urllib.parse.urlsplit(self.path).path
        if pfad == '/common/discovery/instance':
            self._antworte(200, {
                'tenant_discovery_endpoint': 'https://login.microsoftonline.com/organizations/v2.0/.well-known/openid-configuration',
                'api-version': '1.1',
                'metadata': [{'preferred_network': HOSTS[0], 'preferred_cache': HOSTS[1], 'aliases': HOSTS}]})
        elif pfad.startswith('/common/userrealm/'):
            self._antworte(200, {'ver': '1.0', 'account_type': 'Managed', 'cloud_instance_name': 'microsoftonline.com'})
        else:
            self._antworte(404, {'error': 'not_found', 'error_description': pfad})

    def do_POST(self):
        formular = urllib.parse.parse_qs(self.rfile.read(int(self.headers.get('Content-Length', 0))).decode())
        wert = lambda name: formular.get(name, [''])[0]
        if not self.path.endswith('/oauth2/v2.0/token') or wert('grant_type') != 'password':
            self._antworte(400, {'error': 'unsupported_grant_type', 'error_description': 'AADSTS70003: Only grant_type=password is served here.'})
            return
        benutzer, token = wert('username'), lies_passwd_datei(TOKENDATEI)
        if benutzer not in token or lies_passwd_datei(BENUTZERDATEI).get(benutzer) != wert('password'):
            self._antworte(400, {'error': 'invalid_grant', 'error_codes': [50126],
                                 'error_description': 'AADSTS50126: Error validating credentials due to invalid username or password.'})
            return
        jetzt = int(time.time())
        oid = str(uuid.uuid5(uuid.NAMESPACE_URL, 'mailto:' + benutzer))
        id_token = b64url({'alg': 'none', 'typ': 'JWT'}) + '.' + b64url({
            'aud': wert('client_id'), 'iss': 'https://login.microsoftonline.com/%s/v2.0' % TENANT, 'iat': jetzt, 'nbf': jetzt,
            'exp': jetzt + LAUFZEIT, 'name': benutzer, 'oid': oid, 'sub': oid, 'tid': TENANT, 'preferred_username': benutzer, 'ver': '2.0'}) + '.'
        self._antworte(200, {'token_type': 'Bearer', 'scope': wert('scope'), 'expires_in': LAUFZEIT, 'ext_expires_in': LAUFZEIT,
                             'access_token': token[benutzer], 'id_token': id_token,
                             'client_info': b64url({'uid': oid, 'utid': TENANT})})

    def _antworte(self, status, inhalt):
        daten = json.dumps(inhalt).encode()
        self.send_response(status)
        self.send_header('Content-Type', 'application/json; charset=utf-8')
        self.send_header('Content-Length', str(len(daten)))
        self.end_headers()
        self.wfile.write(daten)


if __name__ == '__main__':
    PORT, ZERTIFIKAT, SCHLUESSEL, BENUTZERDATEI, TOKENDATEI = sys.argv[1:6]
    KONTEXT = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    KONTEXT.load_cert_chain(ZERTIFIKAT, SCHLUESSEL)
    http.server.ThreadingHTTPServer(('127.0.0.1', int(PORT)), Anfrage).serve_forever()

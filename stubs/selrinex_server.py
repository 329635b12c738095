#!/usr/bin/env python3
"""Stand-in for a SELRINEX, the seller's software store, which can't be had here.

A small working store over HTTPS on 127.0.0.1 (origin https://localhost:PORT) with its own self-signed certificate, for one
administrator account named on the command line. It signs in (POST /application-software/login),
checks publishing access and takes a release (GET and POST /application-software/compiler/releases/
<product>, with the bearer token), revokes a token (DELETE /application-software/security/
authorizations/current), and serves each product's manifest and downloads under
/published-software/<product>/. Releases are kept in memory while it runs.

    python3 stubs/selrinex_server.py --email admin@example.com --password secret [--port 8443]
        [--certificate-dir DIR]

It prints its origin, then the path of its certificate (cert.pem in the certificate folder, made
with openssl on first start and reused after).
"""
import argparse
import email.parser
import hashlib
import http.server
import json
import os
import re
import secrets
import ssl
import subprocess
import tempfile
import threading

RELEASES = re.compile(r'^/application-software/compiler/releases/([a-z][a-z0-9-]{1,63})$')
PUBLISHED = re.compile(r'^/published-software/([a-z][a-z0-9-]{1,63})/(?:manifest\.json|(\d+(?:\.\d+){1,3})/download)$')
VERSION = re.compile(r'^\d+(\.\d+){1,3}$')


def version_key(version):
    return tuple(int(part) for part in version.split('.'))


class Store(http.server.BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'
    account = ('', '')
    origin = ''
    tokens = set()
    releases = {}  # product -> version -> (bytes, sha256)
    lock = threading.Lock()

    def body(self):
        if self.headers.get('Transfer-Encoding', '').lower() == 'chunked':
            data = b''
            while True:
                size = int(self.rfile.readline().split(b';')[0], 16)
                data += self.rfile.read(size)
                self.rfile.readline()
                if size == 0:
                    return data
        return self.rfile.read(int(self.headers.get('Content-Length') or 0))

    def answer(self, status, value=None, data=None, kind='application/json'):
        data = json.dumps(value).encode() if value is not None else (data or b'')
        self.send_response(status)
        self.send_header('Content-Type', kind)
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def authorized(self):
        header = self.headers.get('Authorization', '')
        with self.lock:
            return header.startswith('Bearer ') and header[7:] in self.tokens

    def do_POST(self):
        body = self.body()
        if self.path == '/application-software/login':
            try:
                login = json.loads(body)
            except ValueError:
                return self.answer(400, {'error': 'The sign-in is not JSON.'})
            if (login.get('email'), login.get('password')) != self.account:
                return self.answer(401, {'error': 'Wrong e-mail or password.'})
            token = secrets.token_urlsafe(32)
            with self.lock:
                self.tokens.add(token)
            return self.answer(200, {'token': token})
        match = RELEASES.match(self.path)
        if not match:
            return self.answer(404, {'error': 'Not found.'})
        if not self.authorized():
            return self.answer(401, {'error': 'Sign in first.'})
        message = email.parser.BytesParser().parsebytes(b'Content-Type: ' + self.headers.get('Content-Type', '').encode() + b'\r\n\r\n' + body)
        fields = {}
        for part in (message.get_payload() if message.is_multipart() else []):
            fields[part.get_param('name', header='content-disposition')] = part.get_payload(decode=True)
        version = (fields.get('version') or b'').decode()
        executable = fields.get('executable') or b''
        sha256 = hashlib.sha256(executable).hexdigest()
        if not VERSION.match(version) or not executable or (fields.get('sha256') or b'').decode().lower() != sha256:
            return self.answer(400, {'error': 'A release needs a numeric version, an executable and its SHA-256.'})
        product = match.group(1)
        with self.lock:
            self.releases.setdefault(product, {})[version] = (executable, sha256)
        self.answer(200, self.manifest(product, version) | {'manifestUrl': f'{self.origin}/published-software/{product}/manifest.json'})

    def manifest(self, product, version):
        executable, sha256 = self.releases[product][version]
        return {'version': version, 'sizeBytes': len(executable), 'sha256': sha256,
                'downloadUrl': f'{self.origin}/published-software/{product}/{version}/download'}

    def do_GET(self):
        if RELEASES.match(self.path):
            return self.answer(200, {'canPublish': True}) if self.authorized() else self.answer(401, {'error': 'Sign in first.'})
        match = PUBLISHED.match(self.path)
        with self.lock:
            versions = self.releases.get(match.group(1), {}) if match else {}
            if match and match.group(2) in versions:
                return self.answer(200, data=versions[match.group(2)][0], kind='application/octet-stream')
            if match and not match.group(2) and versions:
                return self.answer(200, self.manifest(match.group(1), max(versions, key=version_key)))
        self.answer(404, {'error': 'Not found.'})

    def do_DELETE(self):
        self.body()
        if self.path != '/application-software/security/authorizations/current':
            return self.answer(404, {'error': 'Not found.'})
        if not self.authorized():
            return self.answer(401, {'error': 'Sign in first.'})
        with self.lock:
            self.tokens.discard(self.headers['Authorization'][7:])
        self.answer(204)

    def log_message(self, *args):
        pass


def main():
    options = argparse.ArgumentParser(description='SELRINEX stand-in')
    options.add_argument('--email', required=True)
    options.add_argument('--password', required=True)
    options.add_argument('--port', type=int, default=0)
    options.add_argument('--certificate-dir', default=os.path.join(tempfile.gettempdir(), 'selrinex-stand-in'))
    arguments = options.parse_args()
    os.makedirs(arguments.certificate_dir, exist_ok=True)
    certificate = os.path.join(arguments.certificate_dir, 'cert.pem')
    key = os.path.join(arguments.certificate_dir, 'key.pem')
    if not os.path.exists(certificate):
        subprocess.run(['openssl', 'req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '3650', '-subj', '/CN=SELRINEX stand-in',
                        '-addext', 'subjectAltName=DNS:localhost,IP:127.0.0.1', '-keyout', key, '-out', certificate], check=True, capture_output=True)
    server = http.server.ThreadingHTTPServer(('127.0.0.1', arguments.port), Store)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(certificate, key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    Store.account = (arguments.email, arguments.password)
    Store.origin = f'https://localhost:{server.server_address[1]}'
    print(Store.origin, flush=True)
    print(certificate, flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()

#!/usr/bin/env python3
"""Stand-in for the VELRILOR licence portal, which can't be had here.

It always refuses: every request, whatever its path, gets HTTP 403 with {"error": "..."}, so no
licence, activation or publication destination is ever granted. Loopback only.

    python3 stubs/licensing_portal.py [port]      prints the portal address, then serves until stopped
"""
import http.server
import json
import sys


class Refusing(http.server.BaseHTTPRequestHandler):
    def refuse(self):
        length = int(self.headers.get('Content-Length') or 0)
        self.rfile.read(length)
        body = json.dumps({'error': 'This licence portal stand-in refuses every request.'}).encode()
        self.send_response(403)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    do_GET = do_POST = do_PUT = do_DELETE = refuse

    def log_message(self, *args):
        pass


server = http.server.ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1]) if len(sys.argv) > 1 else 0), Refusing)
print(f'http://127.0.0.1:{server.server_address[1]}', flush=True)
server.serve_forever()

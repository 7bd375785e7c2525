#!/usr/bin/env python3
"""Stand-in for the EMS server that Program.ResetSerial and Program.SendSms post to.

It listens on 127.0.0.1 (port from the first argument, 8091 by default), accepts the posts to
/api/admin/resetserial and /api/admin/adminsms, writes each one it gets to its output as
"<path> <body>" and answers 200. Any other path gets 404.
"""
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

PATHS = ("/api/admin/resetserial", "/api/admin/adminsms")


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode("utf-8")
        known = self.path in PATHS
        if known:
            print(self.path, body, flush=True)
        self.send_response(200 if known else 404)
        self.send_header("Content-Type", "application/json")
        self.end_headers()
        self.wfile.write(b"{}" if known else b'"unknown path"')

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8091), Handler).serve_forever()

#!/usr/bin/env python3
"""Stand-in for the portal's document API that ValvaRo's RestSharpAPI calls.

Answers POST {resource} (any resource) with form field `path` and an `Authorization: Bearer`
token by the base64 of that file, read from the folder it is given; 401 without a token, 404 for
a file the folder does not have. Listens on 127.0.0.1.
Usage: portal_api.py FOLDER [PORT]   (8734 by default)
"""
import base64
import os
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs

folder = os.path.abspath(sys.argv[1])
port = int(sys.argv[2]) if len(sys.argv) > 2 else 8734


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8")
        path = parse_qs(body).get("path", [""])[0]
        file = os.path.abspath(os.path.join(folder, path))
        token = self.headers.get("Authorization", "")[len("Bearer "):].strip()
        if not token:
            self.answer(401, b"")
        elif not file.startswith(folder + os.sep) or not os.path.isfile(file):
            self.answer(404, b"")
        else:
            with open(file, "rb") as f:
                self.answer(200, base64.b64encode(f.read()))

    def answer(self, status, content):
        self.send_response(status)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(content)))
        self.end_headers()
        self.wfile.write(content)


print("portal API stand-in serving %s on http://127.0.0.1:%d/" % (folder, port), flush=True)
HTTPServer(("127.0.0.1", port), Handler).serve_forever()

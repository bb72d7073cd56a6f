#!/usr/bin/env python3
"""Stands in for the web application that receives PelteVik's scans, which can't be had here.

python3 stubs/upload_server.py PORT FOLDER serves 127.0.0.1:PORT: each file of a multipart POST
is saved into FOLDER under its own name, any GET is answered, and each request's method and
path is printed."""
import email.parser, email.policy, os, sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Handler(BaseHTTPRequestHandler):
    def answer(self):
        print(self.command, self.path, flush=True)
        self.send_response(200)
        self.send_header("Content-Length", "2")
        self.end_headers()
        self.wfile.write(b"OK")

    do_GET = answer

    def do_POST(self):
        body = self.rfile.read(int(self.headers["Content-Length"]))
        head = b"Content-Type: " + self.headers["Content-Type"].encode() + b"\r\n\r\n"
        form = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(head + body)
        for part in form.iter_parts():
            if part.get_filename():
                with open(os.path.join(sys.argv[2], os.path.basename(part.get_filename())), "wb") as f:
                    f.write(part.get_payload(decode=True))
        self.answer()

    def log_message(self, *args):
        pass


HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()

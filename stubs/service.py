#!/usr/bin/env python3
"""Stands in for ObraRa's web service (AppPaths.Service, set through OBRARA_SERVICE_URL).

Licences: activate and validate refuse every key; deactivate frees. Updates: updates/latest.json
describes the newest release file in RELEASES (version read from its name) and serves that file.
Events: each one received is printed and appended to LOG.
Usage: service.py PORT RELEASES [LOG]   (base address http://127.0.0.1:PORT/)
"""
import hashlib
import json
import os
import re
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PORT, RELEASES = int(sys.argv[1]), sys.argv[2]
LOG = sys.argv[3] if len(sys.argv) > 3 else os.path.join(RELEASES, "events.log")
VERSION = re.compile(r"(\d+(?:\.\d+)+)")


def newest():
    """The release file with the highest version in its name, or None."""
    found = [(tuple(map(int, m.group(1).split("."))), m.group(1), name)
             for name in os.listdir(RELEASES)
             if os.path.isfile(os.path.join(RELEASES, name)) and (m := VERSION.search(name))]
    return max(found, default=None)


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body=None, data=None, kind="application/json"):
        data = json.dumps(body).encode() if body is not None else data or b""
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def do_POST(self):
        try:
            body = json.loads(self.body() or b"{}")
        except ValueError:
            body = None
        if self.path in ("/license/activate", "/license/validate"):
            # No key is ever accepted here: this stand-in must not unlock the product.
            self.answer(200, {"status": "inactive", "plan": None, "email": None})
        elif self.path == "/license/deactivate":
            self.answer(200, {"status": "inactive"})
        elif self.path == "/events":
            line = json.dumps(body)
            print("event", line, flush=True)
            with open(LOG, "a") as log:
                log.write(line + "\n")
            self.answer(204)
        else:
            self.answer(404, {"error": "not found"})

    def do_GET(self):
        release = newest()
        if self.path == "/updates/latest.json" and release:
            _, version, name = release
            with open(os.path.join(RELEASES, name), "rb") as f:
                digest = hashlib.sha256(f.read()).hexdigest()
            url = f"http://{self.headers.get('Host', f'127.0.0.1:{PORT}')}/updates/{name}"
            self.answer(200, {"version": version, "url": url, "sha256": digest})
        elif release and self.path == "/updates/" + release[2]:
            with open(os.path.join(RELEASES, release[2]), "rb") as f:
                self.answer(200, data=f.read(), kind="application/octet-stream")
        else:
            self.answer(404, {"error": "not found"})


if __name__ == "__main__":
    print(f"Service stand-in on http://127.0.0.1:{PORT}/, releases in {RELEASES}, events to {LOG}", flush=True)
    try:
        ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
    except KeyboardInterrupt:
        pass

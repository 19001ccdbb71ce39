#!/usr/bin/env python3
"""Stand-in for the product's web services, for local runs and checks only.

    python3 stubs/server.py PORT [--latest VERSION]

Serves on 127.0.0.1:PORT:
  GET  /version            {"version": VERSION, "url": "http://127.0.0.1:PORT/download"}
  POST /feedback           a JSON body with a non-empty "message" is appended to ./feedback.log
  POST /licenses/activate  always refused: this is no licence server, it never accepts a key
  POST /licenses/validate  always refused
Standard library only.
"""
import json
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

log_lock = threading.Lock()


class Handler(BaseHTTPRequestHandler):
    def reply(self, code, obj=None):
        body = b"" if obj is None else json.dumps(obj).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        if self.path == "/version":
            url = "http://127.0.0.1:%d/download" % self.server.server_address[1]
            self.reply(200, {"version": self.server.latest, "url": url})
        else:
            self.reply(404)

    def do_POST(self):
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path == "/feedback":
            try:
                data = json.loads(raw.decode("utf-8"))
            except ValueError:
                data = None
            if isinstance(data, dict) and isinstance(data.get("message"), str) and data["message"].strip():
                line = json.dumps({k: data.get(k) for k in ("message", "email", "details")})
                with log_lock, open("feedback.log", "a", encoding="utf-8") as f:
                    f.write(line + "\n")
                self.reply(200, {"ok": True})
            else:
                self.reply(400, {"ok": False})
        elif self.path in ("/licenses/activate", "/licenses/validate"):
            self.reply(404, {"valid": False})
        else:
            self.reply(404)

    def log_message(self, fmt, *args):
        sys.stderr.write(fmt % args + "\n")


def main(argv):
    if len(argv) < 2:
        sys.exit("usage: server.py PORT [--latest VERSION]")
    latest = "1.1.1"
    if "--latest" in argv and argv.index("--latest") + 1 < len(argv):
        latest = argv[argv.index("--latest") + 1]
    server = ThreadingHTTPServer(("127.0.0.1", int(argv[1])), Handler)
    server.latest = latest
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main(sys.argv)

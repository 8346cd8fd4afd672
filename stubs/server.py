#!/usr/bin/env python3
"""Stand-in for two servers that can't be reached here, on 127.0.0.1 at the port given:

- the licence server: every /api/v1/... request (activate, check, transfer, login-event) is
  refused with an error status and {"ok":false,"message":...}; it never accepts a key;
- the Telegram Bot API: POST /bot<token>/sendMessage with chat_id and text is answered
  {"ok":true}, and the chat id and the text (as a JSON string) are printed, one request a line.

Usage: python3 stubs/server.py PORT"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode("utf-8")
        if self.path.startswith("/api/v1/"):
            self.answer(403, {"ok": False, "message": "This licence server accepts no key."})
        elif self.path.startswith("/bot") and self.path.endswith("/sendMessage"):
            form = parse_qs(body)
            print(form.get("chat_id", [""])[0], json.dumps(form.get("text", [""])[0]), flush=True)
            self.answer(200, {"ok": True})
        else:
            self.answer(404, {"ok": False, "message": "not found"})

    def answer(self, status, value):
        data = json.dumps(value).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, format, *args):
        pass


server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
print("listening on 127.0.0.1:%d" % server.server_port, flush=True)
server.serve_forever()

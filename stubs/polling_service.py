"""Stand-in for the polling web service (the ServerURL setting, by default https://app.polling.example),
which cannot be had here. It answers on 127.0.0.1:8089:
POST /polling/phoneHome with form fields id and token: the SFTP account of that POS as JSON, else null;
POST /polling/validate with id and token: {"success": "true"} or {"success": "false"}.
The registered POS, their tokens and SFTP accounts are in accounts.json beside this file."""
import json
import os
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "accounts.json")) as f:
    ACCOUNTS = json.load(f)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_POST(self):
        form = parse_qs(self.rfile.read(int(self.headers.get("Content-Length", 0))).decode())
        pos = ACCOUNTS.get(form.get("id", [""])[0])
        valid = pos is not None and pos["token"] == form.get("token", [""])[0]
        if self.path == "/polling/phoneHome":
            answer = {key: pos[key] for key in ("destination", "username", "password", "folder")} if valid else None
        elif self.path == "/polling/validate":
            answer = {"success": "true" if valid else "false"}
        else:
            self.send_error(404)
            return
        body = json.dumps(answer).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


ThreadingHTTPServer(("127.0.0.1", 8089), Handler).serve_forever()

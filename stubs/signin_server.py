# Stand-in for Google's sign-in servers (OAuth authorization and token endpoints), for runs on this machine.
# python3 stubs/signin_server.py [port]: serves on 127.0.0.1 and prints the port it took.
import json, secrets, sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import urlsplit, parse_qs, urlencode

codes = {}  # code issued -> client_id it was issued for

def fields(text):
    return {k: v[0] for k, v in parse_qs(text).items()}

class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        q = fields(url.query)
        if url.path != "/auth" or "redirect_uri" not in q:
            return self.send_error(404)
        code = secrets.token_urlsafe(16)
        codes[code] = q.get("client_id")
        back = {"code": code, **({"state": q["state"]} if "state" in q else {})}
        self.send_response(302)
        self.send_header("Location", q["redirect_uri"] + "?" + urlencode(back))
        self.end_headers()

    def do_POST(self):
        q = fields(self.rfile.read(int(self.headers.get("Content-Length", 0))).decode())
        client = codes.pop(q.get("code"), None)
        if self.path == "/token" and q.get("grant_type") == "authorization_code" and client and client == q.get("client_id"):
            status, reply = 200, {"access_token": secrets.token_urlsafe(24), "refresh_token": secrets.token_urlsafe(24),
                                  "token_type": "Bearer", "expires_in": 3600}
        else:
            status, reply = 400, {"error": "invalid_grant"}
        body = json.dumps(reply).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

server = HTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), Handler)
print(server.server_port, flush=True)
server.serve_forever()

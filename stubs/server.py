#!/usr/bin/env python3
"""Stand-in for the WELTADOR server that HttpManager posts signatures to, on Python's standard library.

It serves the OpenID configuration, a password-grant token endpoint, ValidateVersion and save-signature,
and stores each saved signature as <folder>/<guid>/<fileName>.xml.
"""
import argparse, json, os, re, secrets
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote

PROJECT = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "src", "Web", "Forms", "HardwareTokenHandler",
                       "HardwareTokenHandler", "HardwareTokenHandler.csproj")
TOKEN_FIELDS = ("username", "grant_type", "client_id", "guid", "signed-digest")
VERSION = re.compile(r"/main/ifsapplications/projection/v1/HthVersionHandling\.svc/ValidateVersion\(Version='([^']*)'\)$")
SAVE = re.compile(r"/signing-service/api/save-signature/([^/]+)/([^/]+)$")


class Handler(BaseHTTPRequestHandler):
    tokens = set()

    def answer(self, status, body=None):
        data = json.dumps(body).encode() if body is not None else b""
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def authorized(self):
        if self.headers.get("Authorization", "").partition("Bearer ")[2] in self.tokens:
            return True
        self.answer(401)
        return False

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length", 0)))

    def do_GET(self):
        path = unquote(self.path)
        version = VERSION.match(path)
        if path == "/.well-known/openid-configuration":
            self.answer(200, {"token_endpoint": "http://%s/token" % self.headers["Host"]})
        elif not version:
            self.answer(404)
        elif self.authorized():
            self.answer(200, {"value": version.group(1) == self.server.version})

    def do_POST(self):
        path = unquote(self.path)
        save = SAVE.match(path)
        if path == "/token":
            form = parse_qs(self.body().decode())
            if any(field not in form for field in TOKEN_FIELDS) or form["grant_type"] != ["password"]:
                return self.answer(400, {"error": "invalid_request"})
            token = secrets.token_urlsafe(32)
            self.tokens.add(token)
            self.answer(200, {"access_token": token, "token_type": "Bearer"})
        elif not save:
            self.answer(404)
        elif self.authorized():
            folder = os.path.join(self.server.folder, os.path.basename(save.group(1)))
            os.makedirs(folder, exist_ok=True)
            with open(os.path.join(folder, os.path.basename(save.group(2))), "wb") as file:
                file.write(self.body())
            self.answer(200)


def main():
    default_version = re.search(r"<AssemblyVersion>(.*)</AssemblyVersion>", open(PROJECT).read()).group(1)
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8765)
    parser.add_argument("--version", default=default_version, help="the version ValidateVersion accepts")
    parser.add_argument("--folder", default="/tmp/hardware-token-handler-signatures")
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.version, server.folder = args.version, os.path.abspath(args.folder)
    print("Storing signatures in " + server.folder, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()

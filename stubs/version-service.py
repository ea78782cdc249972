#!/usr/bin/env python3
"""Stand-in for the vendor's version service, not the real one: a local HTTPS service that
publishes the update manifest UpdateChecker reads (Services/UpdateInfo.cs) for the version, notes
and package it is given, with the package's size and SHA-256 computed from the file when the
service starts, and serves that file. Its self-signed certificate is made with openssl in --dir.
Prints the two settings the Studio needs, TALLELIN_UPDATE_URL and SSL_CERT_FILE, then serves until
stopped.

    python3 stubs/version-service.py --version 2.0.0 --note "en=Faster queries" package.deb
"""
import argparse, hashlib, http.server, json, os, platform, ssl, subprocess, sys

parser = argparse.ArgumentParser()
parser.add_argument("package", help="the file published as the update package")
parser.add_argument("--version", required=True)
parser.add_argument("--note", action="append", default=[], help="LANG=TEXT, once per line of notes")
parser.add_argument("--format", help="deb, tar.gz, msi, ... (default: from the file name)")
parser.add_argument("--os", default="linux")
parser.add_argument("--port", type=int, default=8443)
parser.add_argument("--dir", default="/tmp/tallelin-version-service", help="where the certificate is kept")
args = parser.parse_args()

name = os.path.basename(args.package)
with open(args.package, "rb") as f:
    content = f.read()
notes = {}
for note in args.note:
    lang, text = note.split("=", 1)
    notes.setdefault(lang, []).append(text)

os.makedirs(args.dir, exist_ok=True)
cert, key = os.path.join(args.dir, "cert.pem"), os.path.join(args.dir, "key.pem")
if not os.path.exists(cert):
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "365",
                    "-subj", "/CN=127.0.0.1", "-addext", "subjectAltName=IP:127.0.0.1,DNS:localhost",
                    "-keyout", key, "-out", cert], check=True, capture_output=True)

class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path == "/api/version/TALLELIN":
            base = "https://127.0.0.1:%d/" % self.server.server_address[1]
            body = json.dumps({"version": args.version, "novedades": notes, "paquetes": [{
                "so": args.os, "arq": {"x86_64": "x64", "aarch64": "arm64"}.get(platform.machine(), platform.machine()),
                "formato": args.format or (name.endswith(".tar.gz") and "tar.gz") or name.rsplit(".", 1)[-1],
                "archivo": name, "bytes": len(content), "sha256": hashlib.sha256(content).hexdigest(),
                "url": base + name}]}).encode()
        elif self.path == "/" + name:
            # Read at each request: a package changed after start no longer matches its hash.
            with open(args.package, "rb") as f:
                body = f.read()
        else:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
print("TALLELIN_UPDATE_URL=https://127.0.0.1:%d/api/version/TALLELIN" % server.server_address[1])
print("SSL_CERT_FILE=" + cert, flush=True)
server.serve_forever()

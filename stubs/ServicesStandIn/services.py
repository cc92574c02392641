#!/usr/bin/env python3
"""Stand-in for the app's own web services, which can't be reached from here:

- the review service      POST /api/v1/reviews   (ReviewClient: 201 sent, 409 already sent, 400 {"field": ...})
- the installation count  POST /api/v1/installs  (AppInstallCount: 201 counted, 409 counted before)
- the update server       GET  /updates/pdf-linux/manifest.json, the package it names, and the
                          What's New / download pages (UpdateManifest, UpdateSignature)

Start it, then start the app with OBREVIA_SERVICES pointing at it:

    python3 stubs/ServicesStandIn/services.py --port 8765 [--offer 1.1.0 | --offer none] [--critical] [--bad-signature]
    OBREVIA_SERVICES=http://127.0.0.1:8765 dotnet <build>/ObreVia.dll

The package is signed with update-key.pem (ECDSA P-256, SHA-256, DER signature, by the openssl
command), whose public half is UpdateSignature.PublicKey. --bad-signature signs other bytes, so the
app must refuse the download. Every request is printed on standard output.
"""

import argparse
import base64
import json
import os
import subprocess
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
KEY = os.path.join(HERE, "update-key.pem")

# The review service's rules: the limits ReviewClient and ReviewDraft keep, and no web addresses.
LIMITS = {"name": (2, 60), "text": (20, 800)}
CUTS = {"version": 20, "os": 40, "lang": 10}


def sign(data: bytes) -> str:
    """The DER ECDSA signature of data under the release key, base64."""
    der = subprocess.run(["openssl", "dgst", "-sha256", "-sign", KEY], input=data,
                         capture_output=True, check=True).stdout
    return base64.b64encode(der).decode()


def review_problem(body):
    """The field the service refuses, or None."""
    if not isinstance(body, dict):
        return ""
    if not isinstance(body.get("install"), str) or not body["install"]:
        return "install"
    if body.get("product") != "pdf" or body.get("platform") != "linux":
        return "product"
    rating = body.get("rating")
    if not isinstance(rating, int) or isinstance(rating, bool) or not 1 <= rating <= 5:
        return "rating"
    for field, (low, high) in LIMITS.items():
        value = body.get(field)
        if not isinstance(value, str) or not low <= len(value.strip()) <= high:
            return field
    for field, most in CUTS.items():
        if not isinstance(body.get(field), str) or len(body[field]) > most:
            return field
    words = (body["name"] + " " + body["text"]).lower()
    if "http://" in words or "https://" in words or "www." in words:
        return "links"
    return None


class Services(BaseHTTPRequestHandler):
    reviewed = set()
    counted = set()
    manifest = b""
    package_path = ""
    package = b""

    def log_message(self, format, *args):
        pass

    def answer(self, status, body=b"", kind="application/json"):
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)
        print(f"{self.command} {self.path} -> {status}", flush=True)

    def do_GET(self):
        if self.path == "/updates/pdf-linux/manifest.json":
            self.answer(200, self.manifest)
        elif self.path == self.package_path:
            self.answer(200, self.package, "application/vnd.debian.binary-package")
        elif self.path in ("/pdf/whats-new", "/pdf/download"):
            self.answer(200, f"<html><body><h1>ObreVia stand-in: {self.path}</h1></body></html>".encode(), "text/html")
        else:
            self.answer(404)

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(length)
        try:
            body = json.loads(raw)
        except ValueError:
            body = None
        print(f"  body: {raw.decode(errors='replace')}", flush=True)
        if self.path == "/api/v1/reviews":
            problem = review_problem(body)
            if problem is not None:
                self.answer(400, json.dumps({"field": problem}).encode())
            elif body["install"] in self.reviewed:
                self.answer(409, b'{"error":"already reviewed"}')
            else:
                self.reviewed.add(body["install"])
                self.answer(201, json.dumps({"id": len(self.reviewed)}).encode())
        elif self.path == "/api/v1/installs":
            if not isinstance(body, dict) or not body.get("install"):
                self.answer(400, b'{"field":"install"}')
            elif body["install"] in self.counted:
                self.answer(409)
            else:
                self.counted.add(body["install"])
                self.answer(201)
        else:
            self.answer(404)


def main():
    parser = argparse.ArgumentParser(description="Stand-in for the review, update and install-count services.")
    parser.add_argument("--port", type=int, default=8765)
    parser.add_argument("--offer", default="1.1.0", help="the version the update server offers, or 'none'")
    parser.add_argument("--critical", action="store_true", help="offer it as an important update")
    parser.add_argument("--bad-signature", action="store_true", help="sign other bytes than the package")
    options = parser.parse_args()

    releases = []
    if options.offer != "none":
        name = f"obrevia_{options.offer}_amd64.deb"
        Services.package_path = "/updates/pdf-linux/" + name
        Services.package = (f"ObreVia {options.offer} update package (stand-in)\n".encode()) * 200
        signed = Services.package + (b"tampered" if options.bad_signature else b"")
        releases.append({
            "version": options.offer,
            "critical": options.critical,
            "notes": "/pdf/whats-new",
            "download": "/pdf/download",
            "packages": [{"format": "deb", "file": Services.package_path,
                          "length": len(Services.package), "signature": sign(signed)}],
        })
    Services.manifest = json.dumps({"releases": releases}, indent=2).encode()

    server = ThreadingHTTPServer(("127.0.0.1", options.port), Services)
    print(f"services stand-in on http://127.0.0.1:{options.port} (offer {options.offer})", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    sys.exit(main())

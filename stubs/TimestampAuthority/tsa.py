#!/usr/bin/env python3
"""Stand-in for the public RFC 3161 timestamp servers of Sign/Timestamps.cs (DigiCert, Sectigo, ...),
which can't be reached here. A small time-stamp authority on 127.0.0.1: it answers each POSTed
application/timestamp-query with an application/timestamp-reply made by `openssl ts -reply`.

On its first start it makes, in its folder (--dir), a root certificate and a TSA certificate issued by it
(extendedKeyUsage critical timeStamping). The app reaches it because its timestamp server setting points at it:
"TimestampServer": "http://127.0.0.1:3161/" in $XDG_CONFIG_HOME/ObreVia/preferences.json. To have its
timestamps trusted, start the app with SSL_CERT_FILE=<dir>/root.pem SSL_CERT_DIR=/etc/ssl/certs.

    python3 stubs/TimestampAuthority/tsa.py [--port 3161] [--dir /tmp/obrevia-tsa]
"""
import argparse
import http.server
import os
import subprocess
import tempfile

CONFIG = """
[ tsa ]
default_tsa = tsa_config
[ tsa_config ]
dir = {dir}
serial = $dir/serial
crypto_device = builtin
signer_cert = $dir/tsa.pem
certs = $dir/root.pem
signer_key = $dir/tsa.key
signer_digest = sha256
default_policy = 1.2.3.4.1
digests = sha1, sha256, sha384, sha512
accuracy = secs:1
ordering = no
tsa_name = yes
ess_cert_id_chain = no
ess_cert_id_alg = sha256
[ tsa_ext ]
basicConstraints = critical, CA:FALSE
keyUsage = critical, digitalSignature, nonRepudiation
extendedKeyUsage = critical, timeStamping
"""


def run(*args):
    subprocess.run(args, check=True, stdout=subprocess.DEVNULL, stderr=subprocess.PIPE)


def prepare(folder):
    os.makedirs(folder, exist_ok=True)
    config = os.path.join(folder, "tsa.cnf")
    with open(config, "w") as f:
        f.write(CONFIG.format(dir=folder))
    if os.path.exists(os.path.join(folder, "tsa.pem")):
        return config
    p = lambda name: os.path.join(folder, name)
    run("openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", p("root.key"), "-out", p("root.pem"),
        "-days", "3650", "-subj", "/CN=ObreVia Stand-in Timestamp Root",
        "-addext", "basicConstraints=critical,CA:TRUE", "-addext", "keyUsage=critical,keyCertSign,cRLSign")
    run("openssl", "req", "-newkey", "rsa:2048", "-nodes", "-keyout", p("tsa.key"), "-out", p("tsa.csr"),
        "-subj", "/CN=ObreVia Stand-in Timestamp Authority")
    run("openssl", "x509", "-req", "-in", p("tsa.csr"), "-CA", p("root.pem"), "-CAkey", p("root.key"),
        "-CAcreateserial", "-days", "1825", "-out", p("tsa.pem"), "-extfile", config, "-extensions", "tsa_ext")
    with open(p("serial"), "w") as f:
        f.write("01\n")
    return config


class Handler(http.server.BaseHTTPRequestHandler):
    config = ""

    def do_POST(self):
        query = self.rfile.read(int(self.headers.get("Content-Length", "0")))
        with tempfile.TemporaryDirectory() as work:
            qpath, rpath = os.path.join(work, "q.tsq"), os.path.join(work, "r.tsr")
            with open(qpath, "wb") as f:
                f.write(query)
            done = subprocess.run(["openssl", "ts", "-reply", "-config", self.config, "-queryfile", qpath,
                                   "-out", rpath], stdout=subprocess.DEVNULL, stderr=subprocess.PIPE)
            if done.returncode != 0:
                self.send_error(400, "not a timestamp query")
                return
            with open(rpath, "rb") as f:
                reply = f.read()
        self.send_response(200)
        self.send_header("Content-Type", "application/timestamp-reply")
        self.send_header("Content-Length", str(len(reply)))
        self.end_headers()
        self.wfile.write(reply)


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=3161)
    parser.add_argument("--dir", default=os.path.join(tempfile.gettempdir(), "obrevia-tsa"))
    options = parser.parse_args()
    Handler.config = prepare(os.path.abspath(options.dir))
    print(f"timestamp authority on http://127.0.0.1:{options.port}/ (root: {options.dir}/root.pem)", flush=True)
    http.server.HTTPServer(("127.0.0.1", options.port), Handler).serve_forever()


if __name__ == "__main__":
    main()

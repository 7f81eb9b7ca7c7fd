#!/usr/bin/env python3
"""Stand-in for the vendors' download sites (TechPowerUp, UNIGINE, Geeks3D, Tellusim, the
Guru3D mirror), which this machine cannot reach.

An HTTPS server on 127.0.0.1 that serves the files of a folder (files/ beside it) by the last part
of the requested path, and answers the GPU-Z page's form exchange: the page lists each file with a
form `id`; POST id gives a page with `server_id`; POST id and server_id gives the file.
On its first start it makes a CA and a certificate for the vendors' names in certs/ beside it.

  server.py [--port 443] [--files DIR]      HTTPS, for hosts entries that point the names here
  server.py --proxy [--port N]              an HTTP proxy that takes CONNECT and answers itself
                                            over TLS (no hosts entries needed); port 0 picks one
The port in use is printed on the first line.
"""
import argparse, html, http.server, os, ssl, subprocess, sys, urllib.parse

HERE = os.path.dirname(os.path.abspath(__file__))
NAMES = ["techpowerup.com", "unigine.com", "geeks3d.com", "tellusim.com", "nluug.nl"]


def certificates():
    certs = os.path.join(HERE, "certs")
    site = os.path.join(certs, "site.crt")
    if not os.path.exists(site):
        os.makedirs(certs, exist_ok=True)
        run = lambda *a: subprocess.run(["openssl", *a], cwd=certs, check=True, capture_output=True)
        run("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-keyout", "ca.key", "-out", "ca.crt", "-days", "3650",
            "-subj", "/CN=LanroTro stub CA", "-addext", "basicConstraints=critical,CA:TRUE",
            "-addext", "keyUsage=critical,keyCertSign,cRLSign")
        run("req", "-newkey", "rsa:2048", "-nodes", "-keyout", "site.key", "-out", "site.csr", "-subj", "/CN=" + NAMES[0])
        with open(os.path.join(certs, "site.ext"), "w") as f:
            f.write("subjectAltName=" + ",".join("DNS:%s,DNS:*.%s" % (n, n) for n in NAMES) + "\n")
            f.write("basicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\n")
        run("x509", "-req", "-in", "site.csr", "-CA", "ca.crt", "-CAkey", "ca.key", "-CAcreateserial",
            "-out", "site.crt", "-days", "825", "-extfile", "site.ext")
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(site, os.path.join(certs, "site.key"))
    return ctx


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    files = tls = None

    def listing(self):
        return sorted(n for n in os.listdir(self.files) if os.path.isfile(os.path.join(self.files, n)))

    def send(self, body, kind="text/html; charset=utf-8"):
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def send_file(self, name):
        with open(os.path.join(self.files, name), "rb") as f:
            self.send(f.read(), "application/octet-stream")

    def do_GET(self):
        name = urllib.parse.unquote(urllib.parse.urlparse(self.path).path.rstrip("/").rsplit("/", 1)[-1])
        if name in self.listing():
            return self.send_file(name)
        # Any other page is a download page with one form a file, the files far apart as the
        # versions on the real page are (the form is looked for around the file's name).
        self.send(("<html><body>" + (" " * 3100).join(
            '<div><b>%s</b><form method="post"><input type="hidden" name="id" value="%d"><button>Download</button></form></div>'
            % (html.escape(n), i + 1) for i, n in enumerate(self.listing())) + "</body></html>").encode())

    def do_POST(self):
        form = urllib.parse.parse_qs(self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode())
        names, index = self.listing(), int(form.get("id", ["0"])[0]) - 1
        if not 0 <= index < len(names):
            return self.send_error(404)
        if "server_id" in form:
            return self.send_file(names[index])
        self.send(b'<html><body><form method="post"><input type="hidden" name="id" value="%d">'
                  b'<input type="hidden" name="server_id" value="1"><button>Baixar</button></form></body></html>' % (index + 1))

    def do_CONNECT(self):
        # Proxy mode: the tunnel ends here, and the requests inside it are answered over TLS.
        self.send_response(200)
        self.end_headers()
        self.wfile.flush()
        self.connection = self.tls.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = self.connection.makefile("wb")


def main():
    args = argparse.ArgumentParser()
    args.add_argument("--port", type=int, default=443)
    args.add_argument("--files", default=os.path.join(HERE, "files"))
    args.add_argument("--proxy", action="store_true")
    a = args.parse_args()
    os.makedirs(a.files, exist_ok=True)
    Handler.files, Handler.tls = os.path.abspath(a.files), certificates()
    server = http.server.ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    if not a.proxy:
        server.socket = Handler.tls.wrap_socket(server.socket, server_side=True)
    print(server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()

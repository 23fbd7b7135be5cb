#!/usr/bin/env python3
# Stand-in for the SolvoTor web panel (https://portal.example/) and WhatsApp Web
# (https://web.whatsapp.com/): one small HTTPS static file server that picks the folder
# www/<Host>/ by the Host header. Files under /files/ are sent as attachments.
# Settings (env): PORTAL_BIND (127.0.0.1), PORTAL_PORT (443), PORTAL_WWW (./www next to this file),
# PORTAL_CERT / PORTAL_KEY (PEM files; default ../.state/server.pem and server.key).
import mimetypes, os, ssl, sys, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
STATE = os.path.join(HERE, "..", ".state")
WWW = os.path.abspath(os.environ.get("PORTAL_WWW", os.path.join(HERE, "www")))
HOSTS = ("portal.example", "web.whatsapp.com")


class Server(ThreadingHTTPServer):
    daemon_threads = True
    context = None

    def finish_request(self, request, client_address):
        # TLS handshake in the request thread, so a stalled client cannot block accept()
        tls = self.context.wrap_socket(request, server_side=True)
        try:
            super().finish_request(tls, client_address)
        finally:
            tls.close()

    def handle_error(self, request, client_address):
        if os.environ.get("PORTAL_LOG"):
            super().handle_error(request, client_address)


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        self.answer(True)

    def do_HEAD(self):
        self.answer(False)

    def answer(self, body):
        host = (self.headers.get("Host") or "").split(":")[0].lower()
        path = urllib.parse.unquote(urllib.parse.urlsplit(self.path).path)
        if host not in HOSTS:
            return self.send_error(404)
        root = os.path.join(WWW, host)
        file = os.path.normpath(os.path.join(root, path.lstrip("/")))
        if not file.startswith(root):
            return self.send_error(404)
        if os.path.isdir(file):
            file = os.path.join(file, "index.html")
        try:
            with open(file, "rb") as f:  # read per request: tests rewrite latest.json
                data = f.read()
        except OSError:
            return self.send_error(404)
        ctype = mimetypes.guess_type(file)[0] or "application/octet-stream"
        if ctype.startswith("text/") or ctype == "application/json":
            ctype += "; charset=utf-8"
        self.send_response(200)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Cache-Control", "no-store")
        if path.startswith("/files/"):
            self.send_header("Content-Disposition", 'attachment; filename="%s"' % os.path.basename(file))
        self.end_headers()
        if body:
            self.wfile.write(data)

    def log_message(self, fmt, *args):
        if os.environ.get("PORTAL_LOG"):
            sys.stderr.write("%s %s\n" % (self.headers.get("Host") if self.headers else "-", fmt % args))


def main():
    bind = os.environ.get("PORTAL_BIND", "127.0.0.1")
    port = int(os.environ.get("PORTAL_PORT", "443"))
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(os.environ.get("PORTAL_CERT", os.path.join(STATE, "server.pem")),
                        os.environ.get("PORTAL_KEY", os.path.join(STATE, "server.key")))
    server = Server((bind, port), Handler)
    server.context = ctx
    print("portal stand-in on https://%s:%d/ serving %s" % (bind, port, WWW), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()

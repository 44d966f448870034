#!/usr/bin/env python3
"""Stand-in for the vendor's web server (updates.example and vendor.example), for the update
check, the installer download and the About logo. Started by stubs/vendor-start.

Usage: vendor-server.py VERSION CERT KEY INSTALLER [PORT]
  updates.example/private-downloads/7/DOWNLOAD_TOKEN  HEAD, GET (and Range: bytes=a-b): INSTALLER,
                                                      named BelleMex-Bee-Flight-Setup-VERSION.exe
  updates.example/bee-flight-screensaver              a page saying "Version VERSION"
  vendor.example/uploads/logo.png                     a blank 300x120 placeholder PNG
Anything else gets 404."""
import http.server
import re
import ssl
import struct
import sys
import zlib


def placeholder_png(width, height, rgb):
    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))
    rows = b"".join(b"\0" + bytes(rgb) * width for _ in range(height))
    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", width, height, 8, 2, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(rows)) + chunk(b"IEND", b""))


def main():
    version, cert, key, installer = sys.argv[1:5]
    port = int(sys.argv[5]) if len(sys.argv) > 5 else 443
    with open(installer, "rb") as f:
        installer_body = f.read()
    logo_body = placeholder_png(300, 120, (244, 188, 54))
    page = ("<html><body><h1>BelleMex Bee Flight</h1><p>Version %s</p></body></html>" % version).encode()
    routes = {
        ("updates.example", "/private-downloads/7/DOWNLOAD_TOKEN"): (installer_body, "application/octet-stream",
            'attachment; filename="BelleMex-Bee-Flight-Setup-%s.exe"' % version),
        ("updates.example", "/bee-flight-screensaver"): (page, "text/html; charset=utf-8", None),
        ("vendor.example", "/uploads/logo.png"): (logo_body, "image/png", None),
    }

    class Handler(http.server.BaseHTTPRequestHandler):
        protocol_version = "HTTP/1.1"

        def answer(self, send_body):
            host = (self.headers.get("Host") or "").split(":")[0].lower()
            route = routes.get((host, self.path.split("?")[0]))
            if route is None:
                self.send_response(404)
                self.send_header("Content-Length", "0")
                self.end_headers()
                return
            body, kind, disposition = route
            status = 200
            wanted = re.fullmatch(r"bytes=(\d+)-(\d*)", self.headers.get("Range") or "")
            if wanted and int(wanted.group(1)) < len(body):
                first = int(wanted.group(1))
                last = min(int(wanted.group(2) or len(body) - 1), len(body) - 1)
                status = 206
                content_range = "bytes %d-%d/%d" % (first, last, len(body))
                body = body[first:last + 1]
            self.send_response(status)
            self.send_header("Content-Type", kind)
            self.send_header("Content-Length", str(len(body)))
            if status == 206:
                self.send_header("Content-Range", content_range)
            if disposition:
                self.send_header("Content-Disposition", disposition)
            self.end_headers()
            if send_body:
                self.wfile.write(body)

        def do_GET(self):
            self.answer(True)

        def do_HEAD(self):
            self.answer(False)

    server = http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()


if __name__ == "__main__":
    main()

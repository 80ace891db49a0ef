#!/usr/bin/env python3
# Stand-in for the outside update server: serves the files of one folder over HTTPS on 127.0.0.1,
# with byte ranges (206 and Content-Range) for resumed downloads and ETag/If-None-Match (304) for
# the live status. It uses the loopback certificate beside it, which Mono must trust once:
#   cert-sync --user stubs/127.0.0.1.pem
# Usage: python3 stubs/server.py FOLDER [PORT]   (port 8443 by default; prints "ready" once listening)
import email.utils, http.server, os, ssl, sys

root = os.path.abspath(sys.argv[1])
port = int(sys.argv[2]) if len(sys.argv) > 2 else 8443
here = os.path.dirname(os.path.abspath(__file__))


class Files(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_GET(self):
        path = os.path.realpath(os.path.join(root, self.path.split("?")[0].lstrip("/")))
        if not path.startswith(root + os.sep) or not os.path.isfile(path):
            return self.reply(404)
        stat = os.stat(path)
        size = stat.st_size
        etag = '"%x-%x"' % (stat.st_mtime_ns, size)
        if self.headers.get("If-None-Match") == etag:
            return self.reply(304, headers={"ETag": etag})
        start, status, headers = 0, 200, {"ETag": etag, "Last-Modified": email.utils.formatdate(stat.st_mtime, usegmt=True)}
        spec = self.headers.get("Range", "")
        if spec.startswith("bytes=") and spec.endswith("-") and spec[6:-1].isdigit():
            start = int(spec[6:-1])
            if start >= size:
                return self.reply(416, headers={"Content-Range": "bytes */%d" % size})
            status, headers["Content-Range"] = 206, "bytes %d-%d/%d" % (start, size - 1, size)
        with open(path, "rb") as f:
            f.seek(start)
            self.reply(status, f.read(), headers)

    def reply(self, status, body=b"", headers={}):
        self.send_response(status)
        for name, value in headers.items():
            self.send_header(name, value)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


server = http.server.ThreadingHTTPServer(("127.0.0.1", port), Files)
tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
tls.load_cert_chain(os.path.join(here, "127.0.0.1.pem"), os.path.join(here, "127.0.0.1.key"))
server.socket = tls.wrap_socket(server.socket, server_side=True)
print("ready", flush=True)
server.serve_forever()

# Stands in for the maker's server nordatia.net: keeps each problem report POSTed to /talkmail/report, serves files on GET.
# Usage: server.py CERT KEY FILES_DIR REPORTS_DIR  (listens on 127.0.0.1:443)
import http.server, os, ssl, sys, time

cert, key, files, reports = sys.argv[1:5]

class Handler(http.server.SimpleHTTPRequestHandler):
    def __init__(self, *a, **k):
        super().__init__(*a, directory=files, **k)

    def do_POST(self):
        if self.path != "/talkmail/report":
            return self.send_error(404)
        body = b""
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        else:  # HttpClient sends JSON content in chunks
            while (size := int(self.rfile.readline().split(b";")[0], 16)) > 0:
                body += self.rfile.read(size)
                self.rfile.readline()
            self.rfile.readline()
        name = os.path.join(reports, "%d.json" % time.time_ns())
        with open(name, "wb") as f:
            f.write(body)
        self.send_response(200)
        self.send_header("Content-Length", "0")
        self.end_headers()

server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), Handler)
tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
tls.load_cert_chain(cert, key)
server.socket = tls.wrap_socket(server.socket, server_side=True)
server.serve_forever()

#!/usr/bin/env python3
# Stand-in for the download server (www.downloads.example), which cannot be had here.
# The updater reaches it as the proxy that appSettings names (proxyUrl, proxyPortNumber).
# Usage: update-server.py FOLDER [PORT]
# Listens on 127.0.0.1 at PORT (8080 when not given) and answers each GET, whether its request
# line holds an absolute URL (as a proxy gets it) or a plain path, with the file under FOLDER at
# that URL's path and its Content-Length; 404 where there is none.
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlsplit

folder = os.path.realpath(sys.argv[1])
port = int(sys.argv[2]) if len(sys.argv) > 2 else 8080


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        path = os.path.realpath(os.path.join(folder, unquote(urlsplit(self.path).path).lstrip("/")))
        if not path.startswith(folder + os.sep) or not os.path.isfile(path):
            self.send_error(404)
            return
        with open(path, "rb") as f:
            body = f.read()
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()

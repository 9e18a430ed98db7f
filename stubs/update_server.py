#!/usr/bin/env python3
"""Stand-in for the update server: serves a folder over HTTP, GET and HEAD, with Last-Modified
from each file's date. The services reach it as their proxy (http_proxy), so a request names the
whole URL; only its path is looked up in the folder.

    python3 stubs/update_server.py FOLDER [PORT]
"""
import functools
import http.server
import sys
import urllib.parse


class Handler(http.server.SimpleHTTPRequestHandler):
    def translate_path(self, path):
        return super().translate_path(urllib.parse.urlsplit(path).path)


if __name__ == "__main__":
    port = int(sys.argv[2]) if len(sys.argv) > 2 else 8080
    handler = functools.partial(Handler, directory=sys.argv[1])
    http.server.ThreadingHTTPServer(("127.0.0.1", port), handler).serve_forever()

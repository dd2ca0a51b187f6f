"""Stand-in for the Fentario game portal (site and patch server), which cannot be reached here.

Serves FOLDER on 127.0.0.1:PORT with Python's http.server: the site page and the files under
downloads/patches/. The manifest downloads/patches/manifest.json is made on each request from the
files the folder really holds: version, baseUrl (this server) and, for each file, path, sha256, size.

Usage: python3 stubs/portal.py PORT FOLDER
"""
import hashlib
import json
import os
import sys
from functools import partial
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer

PATCHES = "downloads/patches"


class PortalHandler(SimpleHTTPRequestHandler):
    def do_GET(self):
        if self.path.split("?")[0] != "/" + PATCHES + "/manifest.json":
            return super().do_GET()
        folder = os.path.join(self.directory, PATCHES)
        files = []
        for parent, _, names in sorted(os.walk(folder)):
            for name in sorted(names):
                with open(os.path.join(parent, name), "rb") as stream:
                    data = stream.read()
                path = os.path.relpath(os.path.join(parent, name), folder).replace(os.sep, "/")
                files.append({"path": path, "sha256": hashlib.sha256(data).hexdigest(), "size": len(data)})
        version = hashlib.sha256("".join(f["sha256"] for f in files).encode()).hexdigest()[:12]
        host, port = self.server.server_address[:2]
        manifest = {"version": version, "baseUrl": "http://%s:%d/%s/" % (host, port, PATCHES), "files": files}
        body = json.dumps(manifest, indent=2).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    handler = partial(PortalHandler, directory=os.path.abspath(sys.argv[2]))
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), handler).serve_forever()

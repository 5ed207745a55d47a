#!/usr/bin/env python3
"""Stand-in for the release server, on 127.0.0.1, so that "Check for updates" can be tried here.

It serves a folder of releases: one sub-folder a release, named by its tag and holding the
release's files. A GET of any path ending in /releases/latest answers in the shape of GitHub's
answer (tag_name, and assets with name and browser_download_url) for the release whose tag is the
highest version; GET /download/<tag>/<file> serves that file.

Usage: releases.py FOLDER [PORT]; point the installer at it with
RECOMP_RELEASES=http://127.0.0.1:PORT/releases.
"""
import json, os, re, sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import quote, unquote

root = os.path.abspath(sys.argv[1])
port = int(sys.argv[2]) if len(sys.argv) > 2 else 8765


def version(tag):
    m = re.match(r"[vV]?(\d+(?:\.\d+)*)", tag)
    return [int(n) for n in m.group(1).split(".")] if m else []


class Releases(BaseHTTPRequestHandler):
    def do_GET(self):
        parts = unquote(self.path.split("?")[0]).split("/")
        if parts[-2:] == ["releases", "latest"]:
            tags = [t for t in os.listdir(root) if os.path.isdir(os.path.join(root, t))]
            if not tags:
                return self.send_error(404, "no releases")
            tag = max(tags, key=version)
            base = "http://%s/download/%s/" % (self.headers["Host"], quote(tag))
            assets = [{"name": f, "browser_download_url": base + quote(f)}
                      for f in sorted(os.listdir(os.path.join(root, tag)))]
            return self.reply(json.dumps({"tag_name": tag, "assets": assets}).encode(), "application/json")
        if len(parts) == 4 and parts[1] == "download" and ".." not in parts:
            path = os.path.join(root, parts[2], parts[3])
            if os.path.isfile(path):
                with open(path, "rb") as f:
                    return self.reply(f.read(), "application/octet-stream")
        self.send_error(404)

    def reply(self, body, kind):
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(("127.0.0.1", port), Releases).serve_forever()

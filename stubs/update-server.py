#!/usr/bin/env python3
# Stand-in for the update server (UpdateChecker.UpdateManifestUrl, a host on the internet).
# It serves the update manifest that UpdateChecker.CheckForUpdateAsync reads and logs each
# startup report (UpdateChecker.ReportStartupAsync) it receives. It listens on 127.0.0.1 only.
#
#   python3 stubs/update-server.py [--port 8765] [--version 9.0.0] [--url URL] [--notes TEXT] [--mandatory]
#
# Point the program at it with the UpdateManifestUrl setting in Program.exe.config:
#   http://127.0.0.1:8765/surum.json
# GET /startup?... is a startup report (logged, answered 200); any other GET returns the manifest.
import argparse
import json
import sys
from datetime import datetime
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlparse

parser = argparse.ArgumentParser(description="Local stand-in for the update server.")
parser.add_argument("--port", type=int, default=8765)
parser.add_argument("--version", default="9.0.0", help="latest version the manifest announces")
parser.add_argument("--url", default="http://127.0.0.1:8765/download", help="download link")
parser.add_argument("--notes", default="Stand-in release notes.", help="release notes")
parser.add_argument("--mandatory", action="store_true", help="mark the update mandatory")
args = parser.parse_args()

manifest = {"update": {"version": args.version, "url": args.url, "notes": args.notes, "mandatory": args.mandatory}}


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        address = urlparse(self.path)
        if address.path.rstrip("/").endswith("/startup"):
            report = {key: values[0] for key, values in parse_qs(address.query, keep_blank_values=True).items()}
            print(datetime.now().strftime("%Y-%m-%d %H:%M:%S"), "startup report", json.dumps(report), flush=True)
            body, kind = b"OK", "text/plain"
        else:
            body, kind = json.dumps(manifest).encode("utf-8"), "application/json"
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, format, *values):
        sys.stderr.write("%s %s\n" % (self.address_string(), format % values))


print("update server stand-in on http://127.0.0.1:%d/surum.json, announcing %s" % (args.port, args.version), flush=True)
HTTPServer(("127.0.0.1", args.port), Handler).serve_forever()

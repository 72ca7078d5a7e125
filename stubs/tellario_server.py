#!/usr/bin/env python3
"""A stand-in for tellario.example, for trying Tellario on one machine.

Serves the files of FOLDER for GET (signature document, version document, installers: whatever you put there) and
refuses every licence check (POST /api/license_verify.php); it never answers valid, so it never unlocks Pro.
Point Tellario at it with TELLARIO_SERVER=http://127.0.0.1:PORT.

    python3 stubs/tellario_server.py FOLDER [--port 8750]
"""
import argparse
import functools
import json
import os
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer

REFUSAL = {
    "valid": False,
    "message": "This is the Tellario stand-in server: it cannot verify licences, so Pro stays locked.",
    "code": "stand_in",
}


class Handler(SimpleHTTPRequestHandler):
    # GET/HEAD come from SimpleHTTPRequestHandler, which maps the path under the folder and drops "..".
    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path.split("?")[0] != "/api/license_verify.php":
            self.send_error(404)
            return
        body = json.dumps(REFUSAL).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


def main():
    parser = argparse.ArgumentParser(description="Stand-in for tellario.example.")
    parser.add_argument("folder")
    parser.add_argument("--port", type=int, default=8750)
    args = parser.parse_args()
    if not os.path.isdir(args.folder):
        parser.error(f"{args.folder} is not a folder")
    server = ThreadingHTTPServer(("127.0.0.1", args.port), functools.partial(Handler, directory=args.folder))
    print(f"Serving {args.folder} as tellario.example on http://127.0.0.1:{args.port}", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()

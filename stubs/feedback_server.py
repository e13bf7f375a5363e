#!/usr/bin/env python3
"""Stand-in for the uninstall feedback server. Listens on 127.0.0.1 at the port given
(python3 feedback_server.py PORT), prints the path and JSON body of each POST and answers 200."""
import http.server, sys

class Handler(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        print(self.path, body.decode("utf-8"), flush=True)
        self.send_response(200)
        self.end_headers()

    def log_message(self, *args):
        pass

http.server.HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()

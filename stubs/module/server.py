"""Stand-in for the studio's engine, an image model run on the graphics card, which cannot run here.
It serves the launcher's status call and a short home page on http://127.0.0.1:8765 and makes no
creation, so the free creations left stay at the 3 that the launcher's footer offers."""
import html
import json
import os
from http.server import BaseHTTPRequestHandler, HTTPServer

TRIAL = 3


def engine():
    path = os.path.join(os.environ.get("USEURGPU_RUNTIME", ""), "ready.txt")
    try:
        with open(path, encoding="utf-8") as file:
            return file.readline().strip()
    except OSError:
        return ""


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path == "/api/status":
            self.reply("application/json", json.dumps({"gpu": engine(), "trial": TRIAL}))
        elif self.path == "/":
            self.reply("text/html; charset=utf-8", "<!doctype html><title>UseUrGPU</title><h1>UseUrGPU</h1><p>Moteur : %s</p><p>Créations offertes restantes : %d</p>" % (html.escape(engine()), TRIAL))
        else:
            self.send_error(404)

    def reply(self, kind, text):
        body = text.encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, format, *args):
        print("%s %s" % (self.address_string(), format % args), flush=True)


if __name__ == "__main__":
    server = HTTPServer(("127.0.0.1", 8765), Handler)
    print("Engine stand-in listening on http://127.0.0.1:8765", flush=True)
    server.serve_forever()

#!/usr/bin/env python3
"""Stand-in for the update and ad server (http://www.<server>.com/...) that Upgraderoutine asks.

Not the real server: a small replacement on Python's http.server that answers from the files under
ROOT. The program reaches it through http_proxy, so the request line carries the whole URL; it is
served by the URL's path and query, whatever the host.

    python3 stubs/server.py ROOT PORT

/upgrader.php?program=P&upgraderversion=2&directory=D  base64 of ROOT/data/D/P.exe's write time, yyyyMMddHHmmss
/upgrader.php?program=P&directory='D'                  base64 of ROOT/D/P.exe's write date, yyyyMMdd
/image/AD/adforprogram.php?...                         name,yyyyMMdd& for each file in ROOT/image/AD/image
/soundsetlist.php                                      the same for ROOT/data/instruments/soundsample
any other path                                         the file under ROOT; 404 where there is none
"""
import base64
import os
import sys
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

ROOT = sys.argv[1]


def stamp(path, form):
    return time.strftime(form, time.localtime(os.path.getmtime(path)))


def listing(folder):
    names = sorted(os.listdir(folder)) if os.path.isdir(folder) else []
    return "".join(name + "," + stamp(os.path.join(folder, name), "%Y%m%d") + "&" for name in names)


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        path = unquote(url.path)
        query = parse_qs(url.query)
        if path == "/upgrader.php":
            program = query["program"][0] + ".exe"
            directory = query["directory"][0]
            if "upgraderversion" in query:
                file, form = os.path.join(ROOT, "data", directory, program), "%Y%m%d%H%M%S"
            else:
                file, form = os.path.join(ROOT, directory.strip("'"), program), "%Y%m%d"
            body = base64.b64encode(stamp(file, form).encode()) if os.path.isfile(file) else None
        elif path == "/image/AD/adforprogram.php":
            body = listing(os.path.join(ROOT, "image", "AD", "image")).encode()
        elif path == "/soundsetlist.php":
            body = listing(os.path.join(ROOT, "data", "instruments", "soundsample")).encode()
        else:
            file = os.path.join(ROOT, path.lstrip("/"))
            body = open(file, "rb").read() if os.path.isfile(file) else None
        if body is None:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2])), Handler).serve_forever()

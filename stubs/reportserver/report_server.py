#!/usr/bin/env python3
"""Stand-in for the report server that the LOOKMR installer posts its install log to.

Listens on 127.0.0.1, port LOOKMR_REPORT_PORT (default 8081), and accepts the form the installer
posts (sendFor, AppID, errorCode, logName, logData, comment); it stores logData as a file named by
logName in LOOKMR_REPORT_DIR (default ./reports). Usage: report_server.py [port] [folder]
"""
import os, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs

FIELDS = ('sendFor', 'AppID', 'errorCode', 'logName', 'logData', 'comment')


class Report(BaseHTTPRequestHandler):
    def do_POST(self):
        form = parse_qs(self.rfile.read(int(self.headers.get('Content-Length', 0))).decode('utf-8'), keep_blank_values=True)
        form = {k: v[0] for k, v in form.items()}
        name = os.path.basename(form.get('logName', ''))
        if any(f not in form for f in FIELDS) or not name:
            self.send_response(400); self.end_headers(); return
        with open(os.path.join(self.server.folder, name), 'w') as f:
            f.write(form['logData'])
        self.send_response(200); self.end_headers()
        self.wfile.write(b'received')


if __name__ == '__main__':
    port = int(sys.argv[1] if len(sys.argv) > 1 else os.environ.get('LOOKMR_REPORT_PORT', '8081'))
    folder = sys.argv[2] if len(sys.argv) > 2 else os.environ.get('LOOKMR_REPORT_DIR', 'reports')
    os.makedirs(folder, exist_ok=True)
    server = ThreadingHTTPServer(('127.0.0.1', port), Report)
    server.folder = folder
    print('report server on 127.0.0.1:%d, storing in %s' % (port, folder), flush=True)
    server.serve_forever()

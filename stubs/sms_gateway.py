#!/usr/bin/env python3
# Stand-in for an SMS gateway (no gateway can be had here, and none is named by the code).
# It takes what UMessageSMS posts: POST <any path> with the form fields "to" (the number) and
# "text" (the short body). A number of 6 to 15 digits, with an optional leading "+", is accepted:
# the SMS is appended as one JSON line to the record file, and the answer is 200 "OK". Any other
# number is refused with 400, and a form without "to" or "text" with 400 too.
#
# Start it with:
#   python3 stubs/sms_gateway.py --port 8097 --record /tmp/backend-sms.jsonl [--host 127.0.0.1]
# and set SmsGateway in Backend/backend.xml to http://127.0.0.1:8097/sms.

import argparse, json, re, sys, threading, time
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

NUMBER = re.compile(r"^\+?\d{6,15}$")
LOCK = threading.Lock()
ARGS = None


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        form = urllib.parse.parse_qs(self.rfile.read(length).decode("utf-8"), keep_blank_values=True)
        to, text = form.get("to", [None])[0], form.get("text", [None])[0]
        if to is None or text is None:
            return self.answer(400, "missing to or text")
        number = to.replace(" ", "")
        if not NUMBER.match(number):
            return self.answer(400, "invalid number")
        with LOCK, open(ARGS.record, "a", encoding="utf-8") as record:
            record.write(json.dumps({"to": number, "text": text, "time": time.time()}, ensure_ascii=False) + "\n")
        self.answer(200, "OK")

    def answer(self, code, body):
        data = body.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, fmt, *args):
        sys.stderr.write("sms_gateway: " + (fmt % args) + "\n")


def main():
    global ARGS
    parser = argparse.ArgumentParser(description="Stand-in for an SMS gateway")
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=8097)
    parser.add_argument("--record", required=True)
    ARGS = parser.parse_args()
    server = ThreadingHTTPServer((ARGS.host, ARGS.port), Handler)
    print("listening on http://%s:%d/" % server.server_address[:2], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()

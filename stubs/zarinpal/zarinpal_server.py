#!/usr/bin/env python3
"""Stand-in for the ZarinPal payment gateway's v4 REST API (not a bank, nothing is charged).

On 127.0.0.1: POST /pg/v4/payment/request.json opens a payment and answers with a new authority
for the amount asked; GET /pg/StartPay/<authority> is the pay page, which takes no payment; and
POST /pg/v4/payment/verify.json answers every verification as unpaid (gateway code -51). It has
no way to answer paid.
"""
import argparse
import json
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        try:
            body = json.loads(self.read_body() or b"{}")
        except ValueError:
            body = {}
        if not body.get("merchant_id") or int(body.get("amount") or 0) <= 0:
            return self.reply(400, {"data": [], "errors": {"code": -9, "message": "The input params invalid, validation error.", "validations": []}})
        if self.path.endswith("/request.json"):
            authority = "A" + uuid.uuid4().hex.rjust(35, "0")
            return self.reply(200, {"data": {"code": 100, "message": "Success", "authority": authority, "fee_type": "Merchant", "fee": 0}, "errors": []})
        if self.path.endswith("/verify.json"):
            return self.reply(200, {"data": [], "errors": {"code": -51, "message": "Session is not valid, session is not active paid try.", "validations": []}})
        self.reply(404, {"data": [], "errors": {"code": -404, "message": "Not found."}})

    def read_body(self):
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length", 0)))
        data = b""
        while size := int(self.rfile.readline().split(b";")[0], 16):
            data += self.rfile.read(size)
            self.rfile.readline()
        self.rfile.readline()
        return data

    def do_GET(self):
        self.reply(200, {"page": "stand-in pay page; no payment is taken", "authority": self.path.rsplit("/", 1)[-1]})

    def reply(self, status, payload):
        data = json.dumps(payload).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=7879)
    ThreadingHTTPServer(("127.0.0.1", parser.parse_args().port), Handler).serve_forever()

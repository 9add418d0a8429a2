#!/usr/bin/env python3
"""Stand-in for the world server's SOAP remote console (not a game server).

Answers `executeCommand` posts on 127.0.0.1: checks the Basic credentials it was started with,
appends every command it receives to a log file as "<path> <command>", and replies with a result
element ("server info" gets an uptime and a player count; other commands are acknowledged).
A command naming a word given in --fail gets a SOAP fault instead, so a failed delivery can be seen.
"""
import argparse
import base64
import html
import re
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

STARTED = time.time()


def envelope(inner):
    return ('<?xml version="1.0" encoding="UTF-8"?><SOAP-ENV:Envelope '
            'xmlns:SOAP-ENV="http://schemas.xmlsoap.org/soap/envelope/" xmlns:ns1="urn:TC">'
            f'<SOAP-ENV:Body>{inner}</SOAP-ENV:Body></SOAP-ENV:Envelope>')


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8", "replace")
        expected = "Basic " + base64.b64encode(ARGS.user.encode()).decode()
        if ARGS.user and self.headers.get("Authorization") != expected:
            return self.reply(401, "")
        found = re.search(r"<command>(.*?)</command>", body, re.S)
        command = html.unescape(found.group(1)) if found else ""
        with open(ARGS.log, "a", encoding="utf-8") as log:
            log.write(f"{self.path} {command}\n")
        if any(word and word in command for word in ARGS.fail):
            fault = f"<SOAP-ENV:Fault><faultcode>SOAP-ENV:Client</faultcode><faultstring>Command failed: {html.escape(command)}</faultstring></SOAP-ENV:Fault>"
            return self.reply(500, envelope(fault))
        if command.strip().lower() == "server info":
            text = f"Connected players: 0. Server uptime: {int(time.time() - STARTED)} second(s)."
        else:
            text = f"Done: {command}"
        self.reply(200, envelope(f"<ns1:executeCommandResponse><result>{html.escape(text)}</result></ns1:executeCommandResponse>"))

    def reply(self, status, text):
        data = text.encode()
        self.send_response(status)
        self.send_header("Content-Type", "text/xml; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=7878)
    parser.add_argument("--log", default="soap-commands.log")
    parser.add_argument("--user", default="console:console", help="user:password, empty for none")
    parser.add_argument("--fail", action="append", default=[], help="a word whose commands fail")
    ARGS = parser.parse_args()
    ThreadingHTTPServer(("127.0.0.1", ARGS.port), Handler).serve_forever()

#!/usr/bin/env python3
"""Stand-in for the game's login server (the real one cannot be had here): hands out guard tickets.
Listens on 127.0.0.1:PORT; to "GUARD <version> <variant>" with version >= MIN_VERSION (default 1)
it answers "0 300 <32 random hex digits>", to anything else "1 0 -"; one line per connection.
Usage: stubs/login-server.py PORT [MIN_VERSION]"""
import secrets, socketserver, sys

port = int(sys.argv[1])
min_version = int(sys.argv[2]) if len(sys.argv) > 2 else 1


class Handler(socketserver.StreamRequestHandler):
    def handle(self):
        parts = self.rfile.readline().decode("ascii", "replace").split()
        ok = len(parts) == 3 and parts[0] == "GUARD" and parts[1].isdigit() and int(parts[1]) >= min_version
        self.wfile.write((f"0 300 {secrets.token_hex(16)}\n" if ok else "1 0 -\n").encode())


socketserver.ThreadingTCPServer.allow_reuse_address = True
with socketserver.ThreadingTCPServer(("127.0.0.1", port), Handler) as server:
    server.serve_forever()

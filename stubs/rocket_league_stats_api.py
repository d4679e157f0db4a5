#!/usr/bin/env python3
"""Stand-in for Rocket League's Stats API socket, for a machine without the game.

It is not the game: it listens on 127.0.0.1 and, to each client that connects, sends a recorded
match as Stats API messages, {"Event": name, "Data": {...}} back to back with no delimiter, paced
by each entry's SimulatedElapsedSec divided by the speed-up factor. The match file is in the demo
fixtures' format; by default the bundled TiltTrace.App/fixtures/rl_match_telemetry.json.

Usage: python3 stubs/rocket_league_stats_api.py [--port 49123] [--speed 10] [--file MATCH.json]
"""
import argparse
import json
import os
import socketserver
import time

DEFAULT_FILE = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "TiltTrace.App", "fixtures", "rl_match_telemetry.json")


def main():
    parser = argparse.ArgumentParser(description="Stand-in for Rocket League's Stats API socket.")
    parser.add_argument("--port", type=int, default=49123)
    parser.add_argument("--speed", type=float, default=10.0)
    parser.add_argument("--file", default=DEFAULT_FILE)
    args = parser.parse_args()
    with open(args.file, encoding="utf-8") as f:
        entries = json.load(f)

    class Match(socketserver.BaseRequestHandler):
        def handle(self):
            print("client connected; sending", len(entries), "messages", flush=True)
            start = time.monotonic()
            try:
                for entry in entries:
                    delay = start + entry["SimulatedElapsedSec"] / args.speed - time.monotonic()
                    if delay > 0:
                        time.sleep(delay)
                    message = json.dumps({"Event": entry["Event"], "Data": entry["Data"]}, separators=(",", ":"))
                    self.request.sendall(message.encode("utf-8"))
            except OSError:
                print("client left", flush=True)
                return
            print("match sent", flush=True)

    socketserver.ThreadingTCPServer.allow_reuse_address = True
    with socketserver.ThreadingTCPServer(("127.0.0.1", args.port), Match) as server:
        print(f"Stats API stand-in listening on 127.0.0.1:{args.port}", flush=True)
        server.serve_forever()


if __name__ == "__main__":
    main()

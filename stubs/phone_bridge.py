#!/usr/bin/env python3
"""Stand-in for the TiltTrace Bridge phone app, for a machine with no phone.

It is not the phone app: it sends only what the app sends to the PC's bridge over UDP. Given the
pairing code, it sends a signed "discover", prints the "handshake" that comes back and whether its
signature verifies, then sends one signed "hr" packet per BPM value, with rising sequence numbers.
It signs on its own, as the phone does: HMAC-SHA256 over
type|sequence|phoneMonoNs|wallUtc|bpm|deviceName|sourceId, keyed with
SHA-256("calrirel:tilttrace:v1:" + the code's digits).

Usage: python3 stubs/phone_bridge.py CODE [--host 127.0.0.1] [--port 28791] [--interval 1] BPM...
"""
import argparse
import datetime
import hashlib
import hmac
import json
import socket
import time

DEVICE_NAME = "Stand-in phone"
SOURCE_ID = "standin-phone-1"


def key_for(code):
    digits = "".join(c for c in code if c.isdigit())
    return hashlib.sha256(f"calrirel:tilttrace:v1:{digits}".encode()).digest()


def sign(key, kind, sequence, mono_ns, wall_utc, bpm, device_name, source_id):
    text = f"{kind}|{sequence}|{mono_ns}|{wall_utc}|{bpm}|{device_name}|{source_id}"
    return hmac.new(key, text.encode(), hashlib.sha256).hexdigest()


def packet(key, kind, sequence, bpm):
    mono_ns = time.monotonic_ns()
    wall_utc = datetime.datetime.now(datetime.timezone.utc).isoformat()
    return {
        "type": kind, "sequence": sequence, "phoneMonoNs": mono_ns, "wallUtc": wall_utc, "bpm": bpm,
        "deviceName": DEVICE_NAME, "sourceId": SOURCE_ID,
        "signature": sign(key, kind, sequence, mono_ns, wall_utc, bpm, DEVICE_NAME, SOURCE_ID),
    }


def main():
    parser = argparse.ArgumentParser(description="Stand-in phone for the TiltTrace phone bridge.")
    parser.add_argument("code")
    parser.add_argument("bpm", nargs="*", type=int)
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=28791)
    parser.add_argument("--interval", type=float, default=1.0)
    args = parser.parse_intermixed_args()
    key = key_for(args.code)
    target = (args.host, args.port)
    sequence = int(time.time())

    with socket.socket(socket.AF_INET, socket.SOCK_DGRAM) as sock:
        sock.settimeout(3)
        sock.sendto(json.dumps(packet(key, "discover", sequence, 0)).encode(), target)
        try:
            reply = json.loads(sock.recv(65535))
        except socket.timeout:
            print("no handshake came back")
            return 1
        lower = {k.lower(): v for k, v in reply.items()}
        expected = sign(key, lower.get("type"), lower.get("sequence"), lower.get("phonemonons"), lower.get("wallutc"),
                        lower.get("bpm"), lower.get("devicename"), lower.get("sourceid"))
        verified = hmac.compare_digest(expected, lower.get("signature") or "")
        print("handshake:", json.dumps(reply))
        print("handshake signature verifies:", verified)
        for bpm in args.bpm:
            sequence += 1
            time.sleep(args.interval)
            sock.sendto(json.dumps(packet(key, "hr", sequence, bpm)).encode(), target)
            print(f"sent hr {bpm} (sequence {sequence})")
    return 0 if verified else 1


if __name__ == "__main__":
    raise SystemExit(main())

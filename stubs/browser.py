#!/usr/bin/env python3
"""Stand-in for the browser that starts ValvaRo as its native-messaging host.

Frames one JSON message (a 4-byte little-endian length, then UTF-8), runs ValvaRo.exe under
Mono with it on standard input and prints each decoded reply.
Usage: browser.py 'JSON message'   (or the message on standard input)
"""
import json
import os
import struct
import subprocess
import sys

here = os.path.dirname(os.path.abspath(__file__))
exe = os.environ.get("VALVARO_EXE", os.path.join(here, "..", "ValvaRo", "bin", "Debug", "net48", "ValvaRo.exe"))
message = (sys.argv[1] if len(sys.argv) > 1 else sys.stdin.read()).encode("utf-8")
env = dict(os.environ, MONO_IOMAP="all")
out = subprocess.run(["mono", exe], input=struct.pack("<I", len(message)) + message,
                     stdout=subprocess.PIPE, env=env, check=False).stdout
while len(out) >= 4:
    (size,) = struct.unpack("<I", out[:4])
    print(json.loads(out[4:4 + size].decode("utf-8")))
    out = out[4 + size:]

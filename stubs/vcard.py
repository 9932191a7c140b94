#!/usr/bin/env python3
# Stand-in for a smart card: a virtual card for Debian's vsmartcard-vpcd reader (pcscd's
# "Virtual PCD 00 00"). It answers with the ATR given on the command line and refuses every
# command APDU (6D 00); while it runs the card is inserted, ending it removes the card.
# Usage: vcard.py ATR_HEX [PORT]   (VPCD_HOST names vpcd's host, default localhost)
import os, socket, struct, sys

atr = bytes.fromhex(sys.argv[1].replace(" ", ""))
port = int(sys.argv[2]) if len(sys.argv) > 2 else 35963
sock = socket.create_connection((os.environ.get("VPCD_HOST", "localhost"), port))

def receive(size):
    data = b""
    while len(data) < size:
        chunk = sock.recv(size - len(data))
        if not chunk:
            sys.exit(0)
        data += chunk
    return data

while True:
    message = receive(struct.unpack(">H", receive(2))[0])
    if message == b"\x04":
        answer = atr
    elif len(message) == 1:
        continue
    else:
        answer = b"\x6d\x00"
    sock.sendall(struct.pack(">H", len(answer)) + answer)

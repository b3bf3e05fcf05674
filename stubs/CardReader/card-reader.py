#!/usr/bin/env python3
# Stand-in for a network ID card reader (a device), as the agent's NetCardReaderMonitor reads it:
# it listens on TCP port 10001 (AuthDevice.TcpDefaultPort for an Id Card Reader) at the address
# given, and sends each card id read from standard input, one a line, ending in CR LF, to the agent
# connected (the last one to connect, as the agent connects again after a restart). Put the
# address in the agent's run/SpConfig.xml as <CardReader address="..." printDeviceAddresses="..."/>.
# Usage: python3 stubs/CardReader/card-reader.py 127.0.0.71     then type a card id and Enter
import socket
import sys
import threading

server = socket.socket()
server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
server.bind((sys.argv[1], 10001))
server.listen(1)
agents = [server.accept()[0]]


def accept():
    while True:
        agents.append(server.accept()[0])


threading.Thread(target=accept, daemon=True).start()
for line in sys.stdin:
    if line.strip():
        try:
            agents[-1].sendall(line.strip().encode("ascii") + b"\r\n")
        except OSError:
            print("no agent connected: card not sent", file=sys.stderr)
agents[-1].close()

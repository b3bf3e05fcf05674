#!/usr/bin/env python3
"""Printer stand-in, the raw print port (TCP 9100) of the stand-in printers: listens on each
address given, answers nothing and appends every byte a connection sends (print jobs, PJL) to
<folder>/<address>.9100.
Usage: python3 port9100.py <folder> <address> [<address> ...]   (started by start.sh)
       python3 port9100.py --ask <address>   (start.sh's readiness check: exits 0 when the
       printer's SNMP agent answers a v1 get of prtGeneralReset, 1.3.6.1.2.1.43.5.1.1.3.1)
"""
import os
import socket
import sys
import threading


def keep(conn, path):
    with conn, open(path, 'ab') as f:
        while True:
            data = conn.recv(65536)
            if not data:
                break
            f.write(data)
            f.flush()


def listen(folder, address):
    srv = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    srv.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    srv.bind((address, 9100))
    srv.listen(8)
    path = os.path.join(folder, address + '.9100')
    while True:
        conn, _ = srv.accept()
        threading.Thread(target=keep, args=(conn, path), daemon=True).start()


def ask(address):
    def tlv(tag, value):
        return bytes([tag, len(value)]) + value
    oid = bytes([0x2b, 6, 1, 2, 1, 43, 5, 1, 1, 3, 1])
    bindings = tlv(0x30, tlv(0x30, tlv(0x06, oid) + b'\x05\x00'))
    pdu = tlv(0xa0, tlv(0x02, b'\x01') + tlv(0x02, b'\x00') + tlv(0x02, b'\x00') + bindings)
    s = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    s.settimeout(0.5)
    s.sendto(tlv(0x30, tlv(0x02, b'\x00') + tlv(0x04, b'public') + pdu), (address, 161))
    try:
        s.recvfrom(1500)
        return 0
    except OSError:
        return 1


def main():
    if sys.argv[1] == '--ask':
        sys.exit(ask(sys.argv[2]))
    folder, addresses = sys.argv[1], sys.argv[2:]
    threads = [threading.Thread(target=listen, args=(folder, a), daemon=True) for a in addresses]
    for t in threads:
        t.start()
    for t in threads:
        t.join()


if __name__ == '__main__':
    main()

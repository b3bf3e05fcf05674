#!/usr/bin/env python3
"""Plain stand-in for an MFP's PJL on its raw port (9100), as the device config forms use it
(ConfigMFP.aspx; the address books of ModelX/Devices/MB4x0): it answers a job's PJL as the printer
stand-in does (stubs/printer/port9100.py: DEFAULT, DINQUIRE, INFO ID with the model, ECHO), and
keeps each variable set in <data>/Devices/<address>/<NAME>.txt. Starting it makes the
device's folder, which the MJL stand-in (MfpDeviceFiles.cs) takes as the device answering there.

Usage: python3 stubs/MfpDevice/pjl_device.py <address> <model> <data directory>
       e.g. python3 stubs/MfpDevice/pjl_device.py 127.0.0.60 MB470 run/Data   (stop: Ctrl-C)
"""
import os
import re
import socket
import sys
import threading

sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "printer"))
from port9100 import UEL, answer  # the printer stand-in's PJL answers


class Variables:
    """The device's PJL variables as files of its folder, <name>.txt, where answer() keeps them."""

    def __init__(self, folder):
        self.folder = folder

    def path(self, name):
        return os.path.join(self.folder, name + ".txt") if re.fullmatch(r"\w+", name) else None

    def get(self, name, default=""):
        path = self.path(name)
        return open(path, encoding="latin-1").read() if path and os.path.exists(path) else default

    def __setitem__(self, name, value):
        if self.path(name):
            with open(self.path(name), "w", encoding="latin-1", newline="") as f:
                f.write(value)


def serve(conn, folder, model):
    with conn:
        conn.settimeout(30)
        got = b""
        try:
            # a job is framed by two UELs; a client that only writes may close before the second
            while got.count(UEL) < 2:
                chunk = conn.recv(4096)
                if not chunk:
                    break
                got += chunk
        except socket.timeout:
            pass
        job = got.split(UEL)[1] if got.count(UEL) >= 1 else got
        reply = answer(job, {"model": model, "vars": Variables(folder), "accounts": {}})
        if reply:
            try:
                conn.sendall(reply)
            except OSError:
                pass


def main():
    if len(sys.argv) != 4:
        sys.exit(__doc__)
    address, model, data = sys.argv[1:]
    folder = os.path.join(data, "Devices", address)
    os.makedirs(folder, exist_ok=True)
    server = socket.create_server((address, 9100))
    print("PJL device %s (%s) on %s:9100, keeping its values in %s" % (address, model, address, folder), flush=True)
    try:
        while True:
            conn, _ = server.accept()
            threading.Thread(target=serve, args=(conn, folder, model), daemon=True).start()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()

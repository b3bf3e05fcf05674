#!/usr/bin/env python3
"""Plain stand-in for an MFP's PJL on its raw port (9100), as the device config forms use it
(ConfigMFP.aspx; the address books of ModelX/Devices/MB4x0): it keeps each PJL variable that is set
with "@PJL DEFAULT <name> SIZE=n" and the n bytes after it in <data>/Devices/<address>/<name>.txt
and answers "@PJL DINQUIRE <name>" (or INQUIRE) with it, empty while unset; "@PJL INFO ID" answers
the model, "@PJL ECHO <text>" the text. Each answer ends with a form feed. Starting it makes the
device's folder, which the MJL stand-in (MfpDeviceFiles.cs) takes as the device answering there.

Usage: python3 stubs/MfpDevice/pjl_device.py <address> <model> <data directory>
       e.g. python3 stubs/MfpDevice/pjl_device.py 127.0.0.60 MB470 run/Data   (stop: Ctrl-C)
"""
import os
import re
import socket
import sys
import threading

UEL = b"\x1b%-12345X"


def answer(job, folder, model):
    """The answer to one job (the bytes between two UELs); values set are written to files."""
    out = []
    pos = 0
    while pos < len(job):
        end = job.find(b"\n", pos)
        end = len(job) if end < 0 else end
        line = job[pos:end].rstrip(b"\r").decode("latin-1")
        pos = end + 1
        words = line.split()
        if len(words) < 2 or words[0].upper() != "@PJL":
            continue
        cmd = words[1].upper()
        name = words[2] if len(words) > 2 else ""
        if cmd == "INFO" and name.upper() == "ID":
            out.append('@PJL INFO ID\r\n"%s"\r\n\f' % model)
        elif cmd == "ECHO":
            out.append(line + "\r\n\f")
        elif cmd in ("DINQUIRE", "INQUIRE") and re.fullmatch(r"\w+", name):
            path = os.path.join(folder, name + ".txt")
            value = open(path, encoding="latin-1").read() if os.path.exists(path) else ""
            out.append("@PJL %s %s\r\n%s\r\n\f" % (cmd, name, value))
        elif cmd in ("DEFAULT", "SET") and re.fullmatch(r"\w+", name) and re.search(r"SIZE=\d+", line, re.I):
            data = job[pos:pos + int(re.search(r"SIZE=(\d+)", line, re.I).group(1))]
            pos += len(data)
            value = data.decode("latin-1")
            value = value[:-2] if value.endswith("\r\n") else value
            with open(os.path.join(folder, name + ".txt"), "w", encoding="latin-1", newline="") as f:
                f.write(value)
    return "".join(out).encode("latin-1")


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
        reply = answer(job, folder, model)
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

#!/usr/bin/env python3
"""Printer stand-in, the raw print port (TCP 9100) of the stand-in printers: listens on each
address given and appends every byte a connection sends (print jobs, PJL) to
<folder>/<address>.9100. It answers the PJL of each job (the bytes between two UELs) as the MFP
stand-in (stubs/MfpDevice/pjl_device.py) does, with the variables it keeps while it runs:
"@PJL DEFAULT <name>=<value>" (or "SIZE=n" and n bytes) sets one, "@PJL DINQUIRE <name>" (or
INQUIRE) answers it, "@PJL INFO ID" the model (hrDeviceDescr of <folder>/<address>/data), "@PJL ECHO"
the text; and the job accounting that ColorControl.aspx sets and reads: "@PJL OKIJOBACCOUNTATTRIBUTE
JOBACCOUNTID=<id> ATTRIBUTE="<name>=<value> ..."" keeps an account's attributes,
"@PJL OKIJOBACCOUNTINQUIRE JOBACCOUNTID=<id>" answers them (a line each), "@PJL OKIJOBACCOUNTID
DELETE=<id>" deletes one. Account 0 of a printer with more than one colorant
(prtMarkerProcessColorants) starts with COLOR=ON; the job accounting starts off (OKIJOBACCOUNTSYSTEM,
OKIACCOUNTLOG OFF, OKIJOBACCOUNTSERVERID 0). Each answer ends with a form feed.
Usage: python3 port9100.py <folder> <address> [<address> ...]   (started by start.sh)
       python3 port9100.py --ask <address>   (start.sh's readiness check: exits 0 when the
       printer's SNMP agent answers a v1 get of prtGeneralReset, 1.3.6.1.2.1.43.5.1.1.3.1)
"""
import os
import re
import socket
import sys
import threading

UEL = b'\x1b%-12345X'


def answer(job, printer):
    """The answer to one job's PJL; what it sets is kept in printer (its variables, accounts)."""
    out = []
    pos = 0
    while pos < len(job):
        end = job.find(b'\n', pos)
        end = len(job) if end < 0 else end
        line = job[pos:end].rstrip(b'\r').decode('latin-1')
        pos = end + 1
        words = line.split()
        if len(words) < 2 or words[0].upper() != '@PJL':
            continue
        cmd, rest = words[1].upper(), line.split(None, 2)[2] if len(words) > 2 else ''
        name = rest.split('=')[0].split()[0] if rest else ''
        if cmd == 'INFO' and name.upper() == 'ID':
            out.append('@PJL INFO ID\r\n"%s"\r\n\f' % printer['model'])
        elif cmd == 'ECHO':
            out.append(line + '\r\n\f')
        elif cmd in ('DINQUIRE', 'INQUIRE') and name:
            out.append('@PJL %s %s\r\n%s\r\n\f' % (cmd, name, printer['vars'].get(name.upper(), '')))
        elif cmd in ('DEFAULT', 'SET') and re.search(r'SIZE=\d+', rest, re.I):
            data = job[pos:pos + int(re.search(r'SIZE=(\d+)', rest, re.I).group(1))]
            pos += len(data)
            value = data.decode('latin-1')
            printer['vars'][name.upper()] = value[:-2] if value.endswith('\r\n') else value
        elif cmd in ('DEFAULT', 'SET') and '=' in rest:
            printer['vars'][name.upper()] = rest.split('=', 1)[1].strip()
        elif cmd == 'OKIJOBACCOUNTATTRIBUTE':
            m = re.search(r'JOBACCOUNTID=(\S+)\s+ATTRIBUTE="([^"]*)"', rest)
            if m:
                account = printer['accounts'].setdefault(m.group(1), {})
                account.update(kv.split('=', 1) for kv in m.group(2).split() if '=' in kv)
        elif cmd == 'OKIJOBACCOUNTID' and rest.upper().startswith('DELETE='):
            printer['accounts'].pop(rest.split('=', 1)[1].strip(), None)
        elif cmd == 'OKIJOBACCOUNTINQUIRE':
            account = printer['accounts'].get(rest.split('=', 1)[-1].strip(), {})
            out.append('@PJL %s %s\r\n%s\f' % (cmd, rest, ''.join('%s=%s\r\n' % kv for kv in account.items())))
    return ''.join(out).encode('latin-1')


def keep(conn, path, printer):
    with conn, open(path, 'ab') as f:
        got = b''
        while True:
            data = conn.recv(65536)
            if not data:
                break
            f.write(data)
            f.flush()
            got += data
            # each job between two UELs is answered as it is complete
            while got.count(UEL) >= 2:
                start = got.index(UEL) + len(UEL)
                end = got.index(UEL, start)
                reply = answer(got[start:end], printer)
                got = got[end:]
                if reply:
                    conn.sendall(reply)


def printer_of(folder, address):
    """The printer's model and colorants from the SNMP data that start.sh copied for it."""
    values = {}
    path = os.path.join(folder, address, 'data', 'public.snmprec')
    if os.path.exists(path):
        for line in open(path, encoding='latin-1'):
            parts = line.rstrip('\n').split('|')
            if len(parts) == 3:
                values[parts[0]] = parts[2]
    colour = values.get('1.3.6.1.2.1.43.10.2.1.6.1.1', '1') not in ('', '1')
    return {'model': values.get('1.3.6.1.2.1.25.3.2.1.3.1', ''),
            'vars': {'OKIJOBACCOUNTSYSTEM': 'OFF', 'OKIACCOUNTLOG': 'OFF', 'OKIJOBACCOUNTSERVERID': '0'},
            'accounts': {'0': {'COLOR': 'ON'} if colour else {}}}


def listen(folder, address):
    srv = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    srv.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    srv.bind((address, 9100))
    srv.listen(8)
    path = os.path.join(folder, address + '.9100')
    printer = printer_of(folder, address)
    while True:
        conn, _ = srv.accept()
        threading.Thread(target=keep, args=(conn, path, printer), daemon=True).start()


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

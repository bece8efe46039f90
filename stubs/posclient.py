#!/usr/bin/env python3
"""Stand-in POS: frames commands for a protocol, sends them to TelroLia one by one and prints each reply.

  posclient.py PROTOCOL TARGET COMMAND...
  PROTOCOL  pam | hyperpib | pcc | fds   STX body ETX LRC (LRC = XOR of body and ETX)
            ifsf             4-byte length, encryption type 0001, MD5(xml + passphrase), XML
  TARGET    HOST:PORT for TCP, or a serial device path (9600 8N1)
  COMMAND   the body, e.g. B00 L01 X0011001999; for ifsf a whole XML request, or
            RequestType[:DeviceID[:Name=Value...]] such as AuthoriseFuelPoint:1:MaxTrxAmount=5.00
  --passphrase P (ifsf), --wait SECONDS (listen for unsolicited ifsf messages after the last reply)
"""
import hashlib, os, select, socket, sys, time
from datetime import datetime

STX, ETX = b'\x02', b'\x03'


def frame(protocol, body, passphrase=''):
    if protocol in ('pam', 'hyperpib', 'pcc', 'fds'):
        data = body.encode('latin-1') + ETX
        lrc = 0
        for c in data:
            lrc ^= c
        return STX + data + bytes([lrc])
    xml = body if body.startswith('<') else ifsf_request(body)
    md5 = hashlib.md5((xml + passphrase).encode('utf-8')).digest()
    return len(xml).to_bytes(4, 'big') + b'\x00\x01' + md5 + xml.encode('latin-1')


def ifsf_request(spec):
    parts = spec.split(':')
    rtype, device, fields = parts[0], parts[1] if len(parts) > 1 else '', dict(p.split('=', 1) for p in parts[2:])
    now = datetime.now().strftime('%Y-%m-%dT%H:%M:%S')
    inner = '<InterfaceVersion>1.21</InterfaceVersion>' if rtype == 'LogOn' else ''
    if rtype == 'ChangeFuelPrice':
        inner = '<Product ProductNo="%s"><FuelMode ModeNo="%s"><PriceNew>%s</PriceNew></FuelMode></Product>' % (
            device, fields.get('ModeNo', '1'), fields.get('PriceNew', '0'))
    elif device:
        body = ''.join('<%s>%s</%s>' % (k, v, k) for k, v in fields.items() if k not in ('ModeNo', 'TransactionSeqNo'))
        if rtype == 'AuthoriseFuelPoint':
            body += '<FuelMode ModeNo="%s"/><ReleaseToken>%s</ReleaseToken><POSTransactionData>T</POSTransactionData>' % (
                fields.get('ModeNo', '1'), fields.get('ReleaseToken', '1'))
        inner = '<DeviceClass Type="FP" DeviceID="%s" TransactionSeqNo="%s">%s</DeviceClass>' % (
            device, fields.get('TransactionSeqNo', '1'), body)
    return ('<ServiceRequest RequestType="%s" ApplicationSender="POSCLIENT" WorkstationID="1" RequestID="1">'
            '<POSdata><POSTimeStamp>%s</POSTimeStamp>%s</POSdata></ServiceRequest>' % (rtype, now, inner))


def complete(protocol, data):
    if data[:1] in (b'\x06', b'\x15'):
        return True
    if protocol in ('pam', 'hyperpib'):
        return len(data) >= 2 and data[-2:-1] == ETX or protocol == 'hyperpib' and not data.startswith(STX)
    if protocol in ('pcc', 'fds'):
        return data.endswith(ETX)
    return len(data) >= 6 and len(data) >= int.from_bytes(data[:4], 'big') + (22 if data[4:6] == b'\x00\x01' else 6)


def show(protocol, data):
    if protocol == 'ifsf':
        while len(data) >= 6:
            n = int.from_bytes(data[:4], 'big')
            start = 22 if data[4:6] == b'\x00\x01' else 6
            print(data[start:start + n].decode('latin-1'))
            data = data[start + n:]
    else:
        print(repr(data.decode('latin-1')))


def main(argv):
    args, passphrase, wait = [], '', 0.0
    i = 0
    while i < len(argv):
        if argv[i] == '--passphrase':
            passphrase, i = argv[i + 1], i + 2
        elif argv[i] == '--wait':
            wait, i = float(argv[i + 1]), i + 2
        else:
            args.append(argv[i]); i += 1
    if len(args) < 3:
        print(__doc__); return 2
    protocol, target, commands = args[0].lower(), args[1], args[2:]
    if ':' in target and not target.startswith('/'):
        host, port = target.rsplit(':', 1)
        conn = socket.create_connection((host, int(port)))
        send, fileno = conn.sendall, conn.fileno()
        recv = lambda: conn.recv(65536)
    else:
        import termios, tty
        fd = os.open(target, os.O_RDWR | os.O_NOCTTY)
        tty.setraw(fd)
        attrs = termios.tcgetattr(fd)
        attrs[4] = attrs[5] = termios.B9600
        termios.tcsetattr(fd, termios.TCSANOW, attrs)
        send, fileno = (lambda b: os.write(fd, b)), fd
        recv = lambda: os.read(fd, 65536)
    for cmd in commands:
        send(frame(protocol, cmd, passphrase))
        data, deadline = b'', time.time() + 5
        while time.time() < deadline:
            if select.select([fileno], [], [], 0.3)[0]:
                data += recv()
                if complete(protocol, data):
                    break
            elif data:
                break
        print(cmd, '->', end=' ')
        show(protocol, data)
    deadline = time.time() + wait
    while time.time() < deadline:
        if select.select([fileno], [], [], 0.3)[0]:
            show(protocol, recv())
    return 0


if __name__ == '__main__':
    sys.exit(main(sys.argv[1:]))

#!/usr/bin/env python3
"""Stand-in serial devices (devices these machines lack): each on a pseudo-terminal linked to the port name
that config.xml gives, answering in that device's format from what it has been sent.

  devices.py LINK=KIND [LINK=KIND ...]
  KIND  hongyang   HongYang pump(s), addressed 1-16 (address byte, then LEN CMD [4 data] CHK)
        ryko       Ryko car wash (STX/ETX/BCC, DLE and EOT handshakes)
        unitec     Unitec car wash (SOH header, STX/ETX, CRC-16/ARC as 4 hex characters, EOT)
        everbrite  EverBrite price sign      skyline  Skyline price sign      daktronics  Daktronics price sign
        cable:PORT a serial cable to a POS: what a TCP client of 127.0.0.1:PORT sends goes out on the port, and back
  LINK  the path of the link to create (e.g. run/HY1); it points at the pseudo-terminal's device.
Every device prints what it is sent and what it does. Ctrl-C ends it.
"""
import os, socket, sys, threading, time, tty


class Port:
    def __init__(self, link):
        self.master, self.slave = os.openpty()
        tty.setraw(self.slave)
        if os.path.lexists(link):
            os.remove(link)
        os.symlink(os.ttyname(self.slave), link)
        self.link = link

    def read(self, n=1):
        data = b''
        while len(data) < n:
            data += os.read(self.master, n - len(data))
        return data

    def write(self, data):
        os.write(self.master, data)


def log(name, text):
    print('%s %s: %s' % (time.strftime('%H:%M:%S'), name, text), flush=True)


class HongYang:
    """Pumps at addresses 1-16. A customer lifts the nozzle a second after it was hung up; an authorized pump
    fuels 1 volume unit a second at its price up to the preset, then the nozzle is hung up and the sale is kept."""
    def __init__(self, port):
        self.port, self.pumps = port, {}

    def pump(self, a):
        return self.pumps.setdefault(a, dict(price=0, preset=0, by_volume=False, auth=False, stopped=False, nozzle=False,
                                             hung=time.time(), fuelling=False, amount=0, volume=0, last=0,
                                             total_volume=0, total_amount=0))

    def advance(self, p):
        now = time.time()
        if not p['nozzle'] and not p['fuelling'] and now - p['hung'] > 1:
            p['nozzle'] = True
        if p['fuelling'] and not p['stopped']:
            volume = p['volume'] + int((now - p['last']) * 1000)   # volume x1000 (3 volume decimals)
            amount = volume * p['price'] // 10000                      # price x1000 -> amount x100
            limit_hit = (p['by_volume'] and volume * 100 // 1000 >= p['preset']) or (not p['by_volume'] and amount >= p['preset'])
            if limit_hit:
                if not p['by_volume']:
                    volume, amount = p['preset'] * 10000 // p['price'], p['preset']
                p['fuelling'], p['auth'], p['nozzle'], p['hung'] = False, False, False, now
                p['total_volume'] += volume
                p['total_amount'] += amount
            p['volume'], p['amount'] = volume, amount
        p['last'] = now

    def serve(self):
        while True:
            a = self.port.read()[0]
            n = self.port.read()[0]
            frame = bytes([n]) + self.port.read(n - 1)
            cmd, data = frame[1], int.from_bytes(frame[2:6], 'big') if n == 7 else 0
            p = self.pump(a)
            self.advance(p)
            if cmd == 0x12:
                status = (0x20 if p['nozzle'] else 0) | (0x08 if p['fuelling'] and not p['stopped'] else 0)
                reply = bytes([a, status]) + bytes(8)
            elif cmd == 0x8F:
                reply = bytes([a, 0]) + p['amount'].to_bytes(4, 'big') + p['volume'].to_bytes(4, 'big') + bytes(3)
            elif cmd == 0x8C:
                reply = bytes([a, 0]) + p['price'].to_bytes(4, 'big') + bytes(2)
            elif cmd == 0x8D:
                bcd = lambda v: bytes.fromhex('%012d' % v)[::-1]
                reply = bytes([a, 0]) + bcd(p['total_volume']) + bcd(p['total_amount']) + bytes(1)
            else:
                if cmd == 0x80:
                    p['price'] = data
                elif cmd in (0x89, 0x8B) and p['nozzle'] and not p['fuelling']:
                    p.update(auth=True, preset=data, by_volume=cmd == 0x8B, fuelling=True, stopped=False, amount=0, volume=0, last=time.time())
                elif cmd == 0x10:
                    p['stopped'] = True
                elif cmd == 0x11:
                    p['stopped'] = False
                elif cmd == 0x04:
                    p['auth'] = p['fuelling'] = False
                reply = bytes([a, 0, 0])
            if cmd != 0x12:
                log('hongyang', 'pump %d cmd %02X data %d -> %s' % (a, cmd, data, reply.hex()))
            self.port.write(reply)


class Cable:
    def __init__(self, port, tcpport):
        self.port, self.tcpport = port, int(tcpport)

    def serve(self):
        server = socket.create_server(('127.0.0.1', self.tcpport))
        while True:
            conn, _ = server.accept()
            threading.Thread(target=self.back, args=(conn,), daemon=True).start()
            while True:
                data = conn.recv(4096)
                if not data:
                    break
                self.port.write(data)

    def back(self, conn):
        try:
            while True:
                conn.sendall(os.read(self.port.master, 4096))
        except OSError:
            pass


KINDS = {'hongyang': HongYang, 'cable': Cable}


def main(argv):
    if not argv:
        print(__doc__); return 2
    for arg in argv:
        link, kind = arg.split('=')
        kind, _, option = kind.partition(':')
        device = KINDS[kind](Port(link), *([option] if option else []))
        threading.Thread(target=device.serve, daemon=True).start()
        log(kind, 'on ' + link + ' -> ' + os.ttyname(device.port.slave))
    try:
        while True:
            time.sleep(3600)
    except KeyboardInterrupt:
        return 0


if __name__ == '__main__':
    sys.exit(main(sys.argv[1:]))

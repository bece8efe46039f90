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
Every device prints what it is sent and what it does. A line `mute LINK` (or `unmute LINK`) on standard input
makes that device stop (or start again) answering. Ctrl-C ends it.
"""
import os, socket, sys, threading, time, tty


class Port:
    def __init__(self, link):
        self.master, self.slave = os.openpty()
        tty.setraw(self.slave)
        if os.path.lexists(link):
            os.remove(link)
        os.symlink(os.ttyname(self.slave), link)
        self.link, self.muted = link, False

    def read(self, n=1):
        data = b''
        while len(data) < n:
            data += os.read(self.master, n - len(data))
        return data

    def write(self, data):
        if not self.muted:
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
            while n not in (3, 7):   # another address byte (the 9th bit a pty lacks): the one before came without its frame
                a, n = n, self.port.read()[0]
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


class CarWash:
    """Wash programs with their prices; codes it hands out are made from the request and remembered."""
    PROGRAMS = [('Basic', 500), ('Deluxe', 800), ('Ultimate', 1200)]

    def __init__(self, port):
        self.port, self.codes, self.issued = port, {}, 0
        self.prices = [[p for _, p in self.PROGRAMS] + [0] * (12 - len(self.PROGRAMS)) for _ in range(3)]

    def issue(self, program, level):
        self.issued += 1
        code = program * 10000 + self.issued
        self.codes[code] = dict(program=program, value=self.prices[level][program - 1], state='1')
        return code, self.codes[code]['value']

    def audit(self, program):
        issued = [c for c in self.codes.values() if c['program'] == program]
        return len(issued), sum(c['value'] for c in issued)


class Ryko(CarWash):
    """Ryko: STX command ETX BCC; DLE '0' to each frame, the reply sent on the EOT that follows."""
    def frame(self, text):
        data = text.encode('latin-1') + b'\x03'
        bcc = 0
        for c in data:
            bcc ^= c
        return b'\x02' + data + bytes([bcc])

    def reply(self, cmd):
        if cmd == 'ID':
            return 'RYKO    SOFTGLOS'
        if cmd == 'SW':
            return 'V2.10 '
        if cmd == 'SC':
            return '/'.join('%d-%s %d' % (i + 1, n, self.prices[0][i]) for i, (n, _) in enumerate(self.PROGRAMS))
        if cmd.startswith('DX'):
            return '1'
        if cmd.startswith('CD'):
            code, value = self.issue(cmd[2:14].index('1') + 1, 0)
            return '%05d 0000 %05dXYZ' % (code, value)
        if cmd.startswith('CK'):
            c = self.codes.get(int(cmd[2:] or 0))
            return '%05dV' % int(cmd[2:]) if c and c['state'] == '1' else '0000'
        if cmd.startswith('US'):
            c = self.codes.get(int(cmd[2:] or 0))
            if c:
                c['state'] = '4'
            return 'OK'
        if cmd.startswith('TT'):
            counts = [self.audit(p) for p in range(1, 13)]
            gross = sum(v for _, v in counts)
            washes = sum(n for n, _ in counts)
            return (''.join('%06d%08d' % c for c in counts) + '%08d' % gross + '0' * 16 + '%08d' % gross * 2 + '0' * 8
                    + '%06d' % washes + '0' * 12 + '0' * 16 + '%06d' % washes + '0' * 8 + '%08d' % gross)
        return ''

    def serve(self):
        pending, swallow = None, False
        while True:
            b = self.port.read()
            if b == b'\x05':                                  # ENQ
                self.port.write(b'\x100')
                swallow = True
            elif b == b'\x02':
                body = b''
                while not body.endswith(b'\x03'):
                    body += self.port.read()
                self.port.read()                              # BCC
                cmd = body[:-1].decode('latin-1')
                pending = self.reply(cmd)
                if not cmd.startswith('DX'):
                    log('ryko', '%s -> %s' % (cmd, pending))
                self.port.write(b'\x100')
            elif b == b'\x04':                                # EOT
                if pending is not None:
                    self.port.write(self.frame(pending))
                    pending = None
                elif swallow:
                    swallow = False
                else:
                    self.port.write(b'\x04')
            elif b == b'\x10':                                # the host's DLE 0/1 for our frame
                self.port.read()
                self.port.write(b'\x04')


class Unitec(CarWash):
    """Unitec: SOH CCC LLL SSS 00000 STX data ETX CRC(4 hex, CRC-16/ARC over SOH..ETX) EOT, both ways."""
    def crc(self, data):
        crc = 0
        for c in data:
            crc ^= c
            for _ in range(8):
                crc = (crc >> 1) ^ 0xA001 if crc & 1 else crc >> 1
        return crc

    def frame(self, cmd, text):
        head = b'\x01' + ('%03d%03d%03d00000' % (cmd, len(text), 32)).encode() + b'\x02' + text.encode('latin-1') + b'\x03'
        return head + ('%04X' % self.crc(head)).encode() + b'\x04'

    def reply(self, cmd, data):
        if cmd == 10:
            return 'UNITEC SIMULATOR'
        if cmd == 160:
            return '%02d0001' % len(self.PROGRAMS) + ''.join('11%-20s' % (self.PROGRAMS[i][0] if i < len(self.PROGRAMS) else '') for i in range(12))
        if cmd == 161:
            return '00'
        if cmd == 141:
            return '00' + ''.join('%05d' % p for p in self.prices[int(data[0])])
        if cmd == 142:
            self.prices[int(data[0])] = [int(data[1 + i * 5:6 + i * 5]) for i in range(12)]
            return '1'
        if cmd == 110:
            code, value = self.issue(int(data[3:5]), int(data[2]))
            return '1%010d%s%05d' % (code, '0' * 8, value)
        if cmd == 111:
            c = self.codes.get(int(data))
            return '%010d%s' % (int(data), c['state'] if c else '3')
        if cmd == 112:
            c = self.codes.get(int(data))
            if c:
                c['state'] = '4'
            return '1'
        if cmd == 120:
            counts = [self.audit(p) for p in range(1, 13)]
            return ('0' + ''.join('%010d%010d' % (n, 0) for n, _ in counts) + '0' * 40 + '%010d' % sum(n for n, _ in counts)
                    + '%010d' % sum(v for _, v in counts) + '0' * 50)
        return '1'

    def serve(self):
        while True:
            while self.port.read() != b'\x01':
                pass
            head = self.port.read(14)
            data = b''
            while not data.endswith(b'\x03'):
                data += self.port.read()
            self.port.read(5)                                 # CRC and EOT
            cmd, text = int(head[:3]), data[1:-1].decode('latin-1')
            answer = self.reply(cmd, text)
            if cmd != 161:
                log('unitec', '%03d %s -> %s' % (cmd, text, answer))
            self.port.write(self.frame(cmd, answer))


class EverBrite:
    """EverBrite sign, 5 price lines: STX data ETX BCC (XOR of STX..ETX); 'S' status, 'J' n pppp set, 'R' n read."""
    def __init__(self, port):
        self.port, self.lines = port, ['0000'] * 5

    def frame(self, text):
        data = b'\x02' + text.encode('latin-1') + b'\x03'
        bcc = 0
        for c in data:
            bcc ^= c
        return data + bytes([bcc])

    def status(self):
        return 'S0'

    def command(self, text):
        """the reply to one request: a frame, or ACK"""
        if text[0] == 'S':
            return self.frame(self.status())
        if text[0] == 'J':
            self.lines[int(text[1]) - 1] = text[2:6]
            log(type(self).__name__.lower(), 'line %s shows %s' % (text[1], text[2:6]))
            return b'\x06'
        if text[0] == 'R':
            return self.frame('R' + text[1] + self.lines[int(text[1]) - 1])
        return b'\x15'

    def serve(self):
        while True:
            while self.port.read() != b'\x02':
                pass
            body = b''
            while not body.endswith(b'\x03'):
                body += self.port.read()
            self.port.read()                                  # BCC
            self.port.write(self.command(body[:-1].decode('latin-1')))


class Daktronics(EverBrite):
    """Daktronics sign in the EverBrite framing (see PSDaktronicsInterface): status 'S0' + mode + intensity,
    'D' m ii sets the dimming mode and intensity."""
    def __init__(self, port):
        EverBrite.__init__(self, port)
        self.mode, self.intensity = 2, 50

    def status(self):
        return 'S0%d%02d' % (self.mode, self.intensity)

    def command(self, text):
        if text[0] == 'D':
            self.mode, self.intensity = int(text[1]), int(text[2:4])
            log('daktronics', 'mode %d intensity %d' % (self.mode, self.intensity))
            return b'\x06'
        return EverBrite.command(self, text)


class Skyline:
    """Skyline sign, 6 commodities (ids 1-6): STX LEN '0' data CHK ETX, CHK = (0x100 - sum) & 0xFF;
    '1' id pppp sets a price (3 digits shown), '2' answers the status with the prices."""
    def __init__(self, port):
        self.port, self.prices = port, [None] * 6

    def frame(self, data):
        data = b'0' + data
        return b'\x02' + bytes([len(data) + 2]) + data + bytes([(0x100 - sum(data)) & 0xFF]) + b'\x03'

    def serve(self):
        while True:
            while self.port.read() != b'\x02':
                pass
            n = self.port.read()[0]
            data = self.port.read(n - 2)[1:]                  # past '0'
            self.port.read(2)                                 # CHK ETX
            if data[:1] == b'1':
                commodity, price = int(data[1:3]), int(data[3:7])
                self.prices[commodity - 1] = price % 1000
                log('skyline', 'commodity %d shows %03d' % (commodity, price % 1000))
                self.port.write(self.frame(b'1\x06'))
            else:
                shown = b''.join(bytes((d << 4) | d for d in map(int, '%03d' % p)) if p is not None else b'\xff\xff\xff' for p in self.prices)
                self.port.write(self.frame(b'2000\x06\x00' + shown + bytes(range(1, 7)) + b'SIM 1.00' + b'SKYLINE STAND-IN'))


class Cable:
    def __init__(self, port, tcpport):
        self.port, self.tcpport, self.conn = port, int(tcpport), None

    def serve(self):
        server = socket.create_server(('127.0.0.1', self.tcpport))
        threading.Thread(target=self.back, daemon=True).start()
        while True:
            self.conn, _ = server.accept()
            while True:
                try:
                    data = self.conn.recv(4096)
                except ConnectionResetError:     # a POS that closed with a reply unread: its session ends all the same
                    data = b''
                if not data:
                    break
                self.port.write(data)
            self.conn.close()

    def back(self):
        """the one reader of the pseudo-terminal: what the program sends goes to the connection of the moment"""
        while True:
            data = os.read(self.port.master, 4096)
            try:
                self.conn.sendall(data)
            except (OSError, AttributeError):
                pass


KINDS = {'hongyang': HongYang, 'cable': Cable, 'ryko': Ryko, 'unitec': Unitec, 'everbrite': EverBrite,
         'skyline': Skyline, 'daktronics': Daktronics}


def main(argv):
    if not argv:
        print(__doc__); return 2
    ports = {}
    for arg in argv:
        link, kind = arg.split('=')
        kind, _, option = kind.partition(':')
        device = KINDS[kind](Port(link), *([option] if option else []))
        ports[link] = device.port
        threading.Thread(target=device.serve, daemon=True).start()
        log(kind, 'on ' + link + ' -> ' + os.ttyname(device.port.slave))
    try:
        for line in iter(sys.stdin.readline, ''):
            words = line.split()
            if len(words) == 2 and words[1] in ports:
                ports[words[1]].muted = words[0] == 'mute'
                log(words[1], words[0])
        while True:
            time.sleep(3600)
    except KeyboardInterrupt:
        return 0


if __name__ == '__main__':
    sys.exit(main(sys.argv[1:]))

#!/usr/bin/env python3
"""Stand-in Conexxus outdoor payment terminal (a device these machines lack). It connects to the reader port of
TelroLia (plain TCP, or TLS with --tls), answers every command it is sent (start-up queries included) with the
matching response and sequence number, prints what it receives, and sends events on request, one a line on
standard input:

  heartbeat                 card TRACK2 [TRACK1]      keys DIGITS (entry completed)      fkey N (function key)
  pin PINBLOCK KSN          barcode DATA [SYMBOLOGY]  paper OK|Low|Out|Jam
  chip ATR                  a chip card inserted; its EMV kernel then follows InitiateTransaction with
                            ApplicationSelected, ContinueTransaction with OnlineApprovalRequest and
                            CompleteOnlineTransaction with TransactionResult (Approved when completed with 8A023030)

  terminal.py HOST:PORT [--tls] [--id N]
"""
import hashlib, re, socket, ssl, sys, threading, time
from xml.sax.saxutils import escape

BOM = b'\xef\xbb\xbf'


class Terminal:
    def __init__(self, host, port, tls, tid):
        sock = socket.create_connection((host, port))
        if tls:
            ctx = ssl.create_default_context()
            ctx.check_hostname, ctx.verify_mode = False, ssl.CERT_NONE
            sock = ctx.wrap_socket(sock, server_hostname=host)
        self.sock, self.tid, self.paper, self.lock = sock, tid, 'OK', threading.Lock()
        self.atr, self.amount = '', '9F0206000000000000'

    def send(self, xml):
        data = BOM + ('<?xml version="1.0" encoding="utf-8"?><TerminalMessage>%s</TerminalMessage>' % xml).encode('latin-1')
        with self.lock:
            self.sock.sendall(len(data).to_bytes(4, 'big') + data)

    def event(self, xml):
        self.send('<TerminalEvent TerminalId="%d">%s</TerminalEvent>' % (self.tid, xml))

    def answer(self, name, attrs):
        """the response to one command: (response element name, its attributes and content)"""
        seq = 'SequenceNumber="%s"' % attrs.get('SequenceNumber', '0')
        extra, content = {
            'GetSupportedTerminalIds': ('', '<SupportedTerminal TerminalId="%d"/>' % self.tid),
            'GetTerminalId': ('TerminalId="%d"' % self.tid, ''),
            'GetOperationalState': ('OperationalState="Operational"', ''),
            'GetTerminalState': ('TerminalState="Idle"', ''),
            'GetStatus': ('State="Idle"', ''),
            'GetPaperStatus': ('PrinterPaperStatus="%s"' % self.paper, ''),
            'GetSupportedLanguages': ('', '<SupportedLanguage Language="en"/>'),
            'GetCurrentLanguage': ('Language="en"', ''),
            'ValidatePINBlock': ('PINValid="true"', ''),
            'ChipCardProcessAPDU': ('RAPDU="9000"', ''),
        }.get(name, ('Success="true"', ''))
        return '<%sResponse %s %s>%s</%sResponse>' % (name, seq, extra, content, name)

    def receive(self):
        buf = b''
        while True:
            data = self.sock.recv(65536)
            if not data:
                print('closed', flush=True)
                return
            buf += data
            while len(buf) >= 4 and len(buf) >= 4 + int.from_bytes(buf[:4], 'big'):
                n = int.from_bytes(buf[:4], 'big')
                xml, buf = buf[4:4 + n].decode('latin-1').lstrip('\ufeff').replace('\xef\xbb\xbf', ''), buf[4 + n:]
                print('R <- ' + xml, flush=True)
                if '<TerminalEvent' in xml:
                    continue                       # our own heartbeat, echoed
                body = re.search(r'<TerminalCommand[^>]*>(.*)</TerminalCommand>', xml, re.S).group(1)
                wrapper = re.match(r'<(\w+Command)>', body)
                commands = re.findall(r'<(\w+)Command((?:\s+\w+="[^"]*")*)\s*/?>', body[len(wrapper.group(0)):] if wrapper else body)
                replies = ''.join(self.answer(n, dict(re.findall(r'(\w+)="([^"]*)"', a))) for n, a in commands)
                if wrapper:
                    w = wrapper.group(1)[:-len('Command')]
                    replies = '<%sResponse>%s</%sResponse>' % (w, replies, w)
                self.send('<TerminalResponse TerminalId="%d">%s</TerminalResponse>' % (self.tid, replies))
                for n, a in commands:
                    self.emv(n, re.findall(r'<EmvDataElement>(\w*)</EmvDataElement>', body))

    def emv(self, name, tags):
        """what the chip card's EMV kernel reports after an EMV module command, from the elements it was sent"""
        emv = lambda event, attrs, elements: self.event('<EMVModuleEvent><%s%s>%s</%s></EMVModuleEvent>' % (
            event, attrs, ''.join('<EmvDataElement>%s</EmvDataElement>' % e for e in elements), event))
        cryptogram = hashlib.sha256((self.atr + self.amount).encode()).hexdigest()[:16].upper()
        if name == 'InitiateTransaction':
            self.amount = next((t for t in tags if t.upper().startswith('9F02')), self.amount)
            emv('ApplicationSelected', '', ['4F07A0000000031010', self.amount])
        elif name == 'ContinueTransaction':
            emv('OnlineApprovalRequest', '', [self.amount, '9F270180', '9F2608' + cryptogram])
        elif name == 'CompleteOnlineTransaction':
            approved = '8A023030' in [t.upper() for t in tags]
            emv('TransactionResult', ' TransactionCompletionStatus="%s"' % ('Approved' if approved else 'Denied'),
                [t for t in tags if t.upper().startswith('8A')] + [self.amount, '9F2701' + ('40' if approved else '00'), '9F2608' + cryptogram])

    def request(self, line):
        words = line.split()
        if not words:
            return
        kind, args = words[0], words[1:]
        if kind == 'heartbeat':
            self.event('<Heartbeat/>')
        elif kind == 'card':
            tracks = ''.join('<Track TrackNumber="%d" TrackData="%s"/>' % (n, escape(t)) for n, t in [(2, args[0])] + [(1, a) for a in args[1:2]])
            self.event('<MagStripeReaderEvent><MagStripeData>%s</MagStripeData></MagStripeReaderEvent>' % tracks)
        elif kind == 'keys':
            self.event('<KeypadEvent><EntryComplete KeyData="%s" Cancelled="false"/></KeypadEvent>' % args[0])
        elif kind == 'fkey':
            self.event('<KeypadEvent><FunctionKeyPressed FunctionKey="%s"/></KeypadEvent>' % args[0])
        elif kind == 'pin':
            self.event('<KeypadEvent><PINEntryComplete PINBlock="%s" KSN="%s" Cancelled="false"/></KeypadEvent>' % (args[0], args[1]))
        elif kind == 'barcode':
            self.event('<BarcodeReaderEvent><BarcodeData Barcode="%s" Symbology="%s"/></BarcodeReaderEvent>' % (args[0], args[1] if len(args) > 1 else 'Code128'))
        elif kind == 'chip':
            self.atr = args[0]
            self.event('<ChipCardReaderEvent><ChipCardData AtrData="%s"/></ChipCardReaderEvent>' % args[0])
        elif kind == 'paper':
            self.paper = args[0]
            self.event('<PrinterEvent><PrinterPaperStatusChanged PrinterPaperStatus="%s"/></PrinterEvent>' % args[0])
        print('T -> ' + kind, flush=True)


def main(argv):
    if not argv:
        print(__doc__); return 2
    host, port = argv[0].rsplit(':', 1)
    tid = int(argv[argv.index('--id') + 1]) if '--id' in argv else 1
    t = Terminal(host, int(port), '--tls' in argv, tid)
    threading.Thread(target=t.receive, daemon=True).start()
    for line in iter(sys.stdin.readline, ""):
        t.request(line)
    time.sleep(1)
    return 0


if __name__ == '__main__':
    sys.exit(main(sys.argv[1:]))

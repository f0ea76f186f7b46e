"""Stand-in, not the maker's code: the ASCII menu of a serial scanner (what CJTIProtocol and
CJADAK1415Device speak). A command is '#', its text and a CR; bytes before the last '#' of a line
are noise. To add a command, add a function and its name to COMMANDS.

  #revsoft              the version
  #help                 the version and the stored settings, one a line
  #TRGON / #TRGOFF      the label in view (STANDIN_LABEL; nothing when there is none) / nothing
  #GETBARS 1            the bar pattern of the label: u16 segment count, u16 start colour (1 =
                        black), u16 widths, big-endian; each byte of the label gives two bars,
                        its high and its low nibble + 1 modules wide
  #DOWNLDS              0x06, then download records: 'S', type digit, length byte, that many
                        bytes (address, data, checksum as in an S-record). A record whose checksum
                        holds gets 0x06, a bad one 0x15 (the host may send it again); bytes that
                        start no record end the download. An S0 record names the firmware; a
                        closing S7/S8/S9 record makes that name the version.
  #EV15DLD              nothing; the records of #DOWNLDS may follow within 10 s (then 0x06 first)
  #TAG<value><.!@>      stores the setting (TAG: the leading letters) and answers 0x06
  #TAG? or #TAG%        the stored value (0 where never set) and a CR
Settings joined by ';' are handled one by one; other commands get no answer.
"""
import os
import struct

ACK, NAK = b'\x06', b'\x15'


def revsoft(dev, arg):
    dev.write(dev.version.encode() + b'\r')


def help(dev, arg):
    lines = ['REVSOFT ' + dev.version] + [tag + ' ' + value for tag, value in dev.settings.items()]
    dev.write(''.join(line + '\r' for line in lines).encode())


def trgon(dev, arg):
    dev.write(os.environ.get('STANDIN_LABEL', '').encode())


def trgoff(dev, arg):
    pass


def getbars(dev, arg):
    label = os.environ.get('STANDIN_LABEL', '').encode()
    if label:
        widths = [w for b in label for w in ((b >> 4) + 1, (b & 15) + 1)]
        dev.write(struct.pack('>%dH' % (len(widths) + 2), len(widths), 1, *widths))


def downlds(dev, arg):
    dev.write(ACK)
    name = None
    while True:
        head = dev.take(3, timeout=2)
        if head is not None and head[:1] != b'S':
            dev.buf[:0] = head
            return  # no record: the host has left the download
        data = head and dev.take(head[2], timeout=2)
        if data is None:
            return  # the host stopped sending
        if not head[1:2].isdigit() or (head[2] + sum(data)) & 0xFF != 0xFF:
            dev.write(NAK)
            continue
        dev.write(ACK)
        if head[1:2] == b'0':
            name = data[2:-1].decode('latin-1')
        elif head[1:2] in (b'7', b'8', b'9'):
            if name:
                dev.version = name
            return


def ev15dld(dev, arg):
    """The unlock of the two-file flash: the downloader opens the line within 10 s and sends the
    firmware as #DOWNLDS records."""
    head = dev.take(1, timeout=10)
    if head is not None:
        dev.buf[:0] = head
        downlds(dev, arg)


def setting(dev, cmd):
    if cmd[-1:] in ('?', '%'):
        dev.write(dev.settings.get(cmd[:-1].upper(), '0').encode() + b'\r')
    elif cmd[-1:] in ('.', '!', '@'):
        n = len(cmd) - len(cmd.lstrip('ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_'))
        dev.settings[cmd[:n].upper()] = cmd[n:-1]
        dev.write(ACK)


COMMANDS = {'REVSOFT': revsoft, 'HELP': help, 'TRGON': trgon, 'TRGOFF': trgoff,
            'GETBARS': getbars, 'DOWNLDS': downlds, 'EV15DLD': ev15dld}


def run(dev):
    while True:
        line = dev.until(b'\r')
        if b'#' not in line:
            continue
        text = line[line.rfind(b'#') + 1:-1].decode('latin-1')
        name = text.split(' ')[0].upper()
        if name in COMMANDS:
            COMMANDS[name](dev, text[len(name):].strip())
        else:
            for cmd in text.split(';'):
                setting(dev, cmd)

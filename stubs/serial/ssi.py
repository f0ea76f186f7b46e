"""Stand-in, not the maker's code: an SSI scanner engine on a serial line (what SsiLite's
SsiLiteEngine and SsiUploadEngine speak).

SSI packets: [len][opcode][source][status][data...][checksum hi][lo], the checksum being the
16-bit two's complement of the sum of the bytes before it. The device ACKs (0xD0) what it takes,
NAKs (0xD1) a parameter of a page it doesn't have (numbers from 0xF3 on are page prefixes; it
has pages F0..F2), answers REVREQ (0xA3) with REVRESP (0xA4, the version), a parameter request
(0xC7) with the stored value (0xC6), a session start (0xE4) in decode mode with DECDATA (0xF3,
the label of STANDIN_LABEL) when a label is in view.

Boot mode: frames 02 L body checksum (the checksum taken over L and body). Each frame
gets a reply frame with the echoed opcode and a status: 0, or 1 for a record not meant for this
device (address byte other than 0x64). Once frames have come and the line is quiet, the device
sends a single 04 and runs the new firmware: its version becomes the first run of 16 printable
characters in the records. Entry: the reflash packet (0xEE, logged as "reflash", or 0xFE,
logged as "reflash old"), "#MOTDNLD\\r" (answered '+'), or any boot frame.
"""
import os
import re

ACK, NAK, REVREQ, REVRESP, SETPARAM, GETPARAM, DECDATA = 0xD0, 0xD1, 0xA3, 0xA4, 0xC6, 0xC7, 0xF3
STARTSESS, SETMODE, REFLASH, REFLASH_OLD = 0xE4, 0xF7, 0xEE, 0xFE


def checksum(data):
    c = (-sum(data)) & 0xFFFF
    return bytes([c >> 8, c & 0xFF])


def packet(op, data=b''):
    body = bytes([4 + len(data), op, 0, 0]) + data
    return body + checksum(body)


def param_id(data):
    """The parameter number at the start of data: a page prefix (F0..F2) and a byte, or a byte."""
    return data[:2] if data[0] in (0xF0, 0xF1, 0xF2) else data[:1]


def standard(dev, first):
    rest = dev.take(first + 1, 1)
    if rest is None:
        return
    pkt = bytes([first]) + rest
    if checksum(pkt[:-2]) != pkt[-2:]:
        return
    op, data = pkt[1], pkt[4:-2]
    if op in (ACK, NAK, 0xEB):
        return
    if op in (GETPARAM, SETPARAM) and data[op == SETPARAM:][:1] >= b'\xf3':
        dev.write(packet(NAK, b'\x02'))  # no such parameter page
        return
    if op == REVREQ:
        dev.write(packet(REVRESP, dev.version.encode()))
    elif op == GETPARAM:
        pid = param_id(data)
        dev.write(packet(SETPARAM, b'\xff' + pid + bytes([dev.settings.get(pid, 0)])))
    elif op == SETPARAM:
        data = data[1:]  # after the beep code
        while data:
            pid = param_id(data)
            dev.settings[pid] = data[len(pid)] if len(data) > len(pid) else 0
            data = data[len(pid) + 1:]
        dev.write(packet(ACK))
    else:
        dev.write(packet(ACK))
        if op == SETMODE:
            dev.mode = data[0] if data else 0
        elif op == STARTSESS and dev.mode == 0 and os.environ.get('STANDIN_LABEL'):
            dev.write(packet(DECDATA, b'\x00' + os.environ['STANDIN_LABEL'].encode()))
        elif op in (REFLASH, REFLASH_OLD):
            dev.log('reflash old' if op == REFLASH_OLD else 'reflash')


def boot(dev, records):
    head = dev.take(1, 1)
    body = dev.take(head[0] + 1, 1) if head else None
    if body is None or checksum(head + body[:-2]) != body[-2:]:
        return
    frame = body[:-2]
    status = 0 if len(frame) < 3 or frame[2] == 0x64 else 1
    records.append(frame)
    echo = frame[4] if len(frame) > 4 else 0
    reply = bytes([7, 0, 6, 0x64, 0, echo | 0x80, status])
    dev.write(b'\x02' + reply + checksum(reply))


def finish(dev, records):
    dev.write(b'\x04')
    found = re.search(rb'[ -~]{16}', b''.join(records))
    if found:
        dev.version = found.group(0).decode()
    dev.log('flashed %d records, version %s' % (len(records), dev.version))


def run(dev):
    dev.mode = 0
    dev.settings = {}
    records = []
    while True:
        first = dev.take(1, 0.5 if records else None)
        if first is None:
            finish(dev, records)
            records = []
        elif first == b'\x02':
            boot(dev, records)
        elif first == b'#':
            if dev.until(b'\r', 1) == b'MOTDNLD\r':
                dev.write(b'+')
        elif first[0] >= 4:
            standard(dev, first[0])

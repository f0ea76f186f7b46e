"""Stand-in, not the maker's code: the boot loader of a serial imager (what CED40MVPDevice's
".bin" flash talks to on the raw port). "@" is answered with BF 10 00 00; the bytes that follow,
until the line is quiet for 3 seconds, are the boot file, and the device logs how many it took.
"""


def run(dev):
    while True:
        if dev.take(1) == b'@':
            dev.write(b'\xbf\x10\x00\x00')
            dev.log('boot file: %d bytes' % len(dev.rest(3.0)))

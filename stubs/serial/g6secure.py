"""Stand-in, not the maker's code: the secure-data write of a serial scanner (what
CG6Device.LoadSecurityFirmware sends): 16 4D 0D "DSKWRI." and then the file. Once the data has
arrived (the line is quiet again) the device answers 06 2E; it answers nothing when no data
followed the command.
"""

COMMAND = b'\x16\x4d\x0dDSKWRI.'


def run(dev):
    while True:
        dev.until(COMMAND)
        data = dev.rest(0.5)
        dev.log('secure data: %d bytes' % len(data))
        if data:
            dev.write(b'\x06\x2e')

#!/usr/bin/env python3
"""Stand-in, not the maker's code: one simulated device on a serial line.

    device.py COM<n> PROTOCOL [seconds]

Opens a pseudo-terminal, links COM<n> in the current directory to it (the library opens ports by
that name) and answers in PROTOCOL, the module stubs/serial/PROTOCOL.py, whose run(dev) reads
what the library sends and writes the answers through dev. It keeps its own end of the line
open while the library closes and reopens the port, and stops after `seconds` (default 60).
Input comes from the STANDIN_* variables of the environment it starts in (see the README);
the device only hears what is sent at the STANDIN_BAUD rate (unset: any).
"""
import importlib, os, select, signal, sys, termios, time

sys.dont_write_bytecode = True
sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))

BAUDS = {getattr(termios, 'B%d' % b): b for b in
         (300, 600, 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200, 230400, 460800, 921600)
         if hasattr(termios, 'B%d' % b)}


class Device:
    """What a protocol sees: the bytes the library sent, a way to answer, and the device state."""

    def __init__(self, master):
        self.master = master
        self.buf = bytearray()
        self.version = os.environ.get('STANDIN_VERSION') or '1.00'
        self.settings = {}
        self.baud = os.environ.get('STANDIN_BAUD')

    def _fill(self, timeout):
        if not select.select([self.master], [], [], timeout)[0]:
            return False
        data = os.read(self.master, 4096)
        # the line's settings are the ones the library set on its end of the pty
        if not self.baud or BAUDS.get(termios.tcgetattr(self.master)[4]) == int(self.baud):
            self.buf += data
        return True

    def _wait(self, ready, timeout):
        end = None if timeout is None else time.time() + timeout
        while not ready():
            left = None if end is None else end - time.time()
            if left is not None and left <= 0:
                return False
            self._fill(left)
        return True

    def take(self, n, timeout=None):
        """Exactly n bytes, or None when they don't all arrive within timeout seconds."""
        if not self._wait(lambda: len(self.buf) >= n, timeout):
            return None
        data = bytes(self.buf[:n])
        del self.buf[:n]
        return data

    def until(self, term, timeout=None):
        """The bytes up to and including term, or None on timeout."""
        if not self._wait(lambda: term in self.buf, timeout):
            return None
        return self.take(self.buf.index(term) + len(term))

    def rest(self, quiet=0.3):
        """Everything that arrives until the line has been quiet for `quiet` seconds."""
        while self._fill(quiet):
            pass
        data = bytes(self.buf)
        del self.buf[:]
        return data

    def write(self, data):
        os.write(self.master, data)

    def log(self, text):
        """A line of the device's log (what tests/StandInDevice.cs Stop() gives back)."""
        print(text, flush=True)


def main():
    port, protocol = sys.argv[1], sys.argv[2]
    seconds = float(sys.argv[3]) if len(sys.argv) > 3 else 60
    handler = importlib.import_module(protocol)
    master, slave = os.openpty()  # the slave stays open here, so the line survives the library's close
    if os.path.lexists(port):
        os.unlink(port)
    os.symlink(os.ttyname(slave), port)
    signal.signal(signal.SIGTERM, lambda *a: sys.exit(0))
    signal.signal(signal.SIGALRM, lambda *a: sys.exit(0))
    signal.setitimer(signal.ITIMER_REAL, seconds)
    try:
        handler.run(Device(master))
    finally:
        if os.path.islink(port) and os.readlink(port) == os.ttyname(slave):
            os.unlink(port)


if __name__ == '__main__':
    main()

"""Stand-in, not the maker's code: the serial line of an ISCP reader (CEVDevice) as its raw read
sees it. The reader sends the label in view (STANDIN_LABEL; nothing when there is none) once,
when it starts, and takes no commands on this line (its commands go through the plugin).
"""
import os


def run(dev):
    label = os.environ.get('STANDIN_LABEL', '')
    if label:
        dev.write(label.encode())
    while True:
        dev.rest(1)

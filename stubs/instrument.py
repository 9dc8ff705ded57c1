#!/usr/bin/env python3
"""Stand-in for an SCPI instrument (a device): python3 stubs/instrument.py LINK 'IDN REPLY'.

Links a raw pseudo-terminal's serial end at LINK, and keeps it open so the port can be reopened. Answers
*IDN? with the IDN reply and NAME? with the value last set by 'NAME VALUE' (0 before one was set).
"""
import os, signal, sys, tty

link, idn = sys.argv[1], sys.argv[2]
master, serial = os.openpty()
tty.setraw(serial)
if os.path.lexists(link):
    os.unlink(link)
os.symlink(os.ttyname(serial), link)
signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
values, pending = {'*IDN': idn}, b''
try:
    while True:
        pending += os.read(master, 1024)
        *lines, pending = pending.split(b'\n')
        for line in lines:
            line = line.decode('latin-1').strip()
            if line.endswith('?'):
                os.write(master, (values.get(line[:-1], '0') + '\n').encode('latin-1'))
            elif line:
                name, _, value = line.partition(' ')
                values[name] = value
finally:
    os.unlink(link)

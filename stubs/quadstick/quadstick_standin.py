#!/usr/bin/env python3
"""Stand-in for the QuadStick (a USB serial game controller that takes text commands).

The real device can't be had here, so this program plays its serial side on a pseudo-terminal:
it prints the terminal's path (e.g. /dev/pts/5) as its first line, then for every command line
that arrives (ending in CR LF, as QuadStickSerialOutput sends them) it writes the command to its
standard output and answers on the terminal with "got <command>" CR LF, the way the device reports
back. Point QuadStickLinkSettings.PortName at the printed path. It ends when its standard input
closes (the program that started it went away) or when it is killed.

    python3 stubs/quadstick/quadstick_standin.py
"""
import os
import select
import sys
import tty


def main():
    master, slave = os.openpty()
    # Raw mode: no echo and no line editing, like a USB serial port. The slave end stays open
    # here so the terminal lives on between the clients that open and close it.
    tty.setraw(slave)
    print(os.ttyname(slave), flush=True)
    pending = b""
    while True:
        ready, _, _ = select.select([master, sys.stdin], [], [])
        if sys.stdin in ready and not sys.stdin.buffer.read1(1024):
            return
        if master not in ready:
            continue
        pending += os.read(master, 1024)
        while b"\n" in pending:
            line, pending = pending.split(b"\n", 1)
            command = line.rstrip(b"\r").decode("ascii", "replace")
            print(command, flush=True)
            os.write(master, b"got " + command.encode("ascii", "replace") + b"\r\n")


if __name__ == "__main__":
    main()

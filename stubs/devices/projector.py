#!/usr/bin/env python3
"""Stands in for an Optoma projector's RS-232 control (id "optoma" in ProjectorModels), on a
pseudo-terminal. Prints the pty's slave path on its first line: open it as the serial port.
Lines end with CR: `~XX00 1` / `~XX00 0` power on / off (answered `P`), `~XX108 1` lamp hours
(answered `Ok<hours>`), any other `~` command `P`, anything else `F`. The lamp hours start at
--lamp-hours and grow by the time the lamp is on.
Each line received is appended to --log. Exits when its stdin closes."""
import argparse, re, time
from ptydevice import serve

ap = argparse.ArgumentParser()
ap.add_argument('--log', required=True)
ap.add_argument('--lamp-hours', type=float, default=1234)
a = ap.parse_args()

hours, onSince = a.lamp_hours, None

def answer(line):
	global hours, onSince
	m = re.match(r'~\d\d(\d+) (\d+)$', line)
	if not m:
		return 'F'
	cmd, arg = m.groups()
	if cmd == '00':
		if arg == '1' and onSince is None:
			onSince = time.time()
		if arg == '0' and onSince is not None:
			hours, onSince = hours + (time.time() - onSince) / 3600, None
	if cmd == '108':
		return 'Ok%d' % (hours + (0 if onSince is None else (time.time() - onSince) / 3600))
	return 'P'

serve(a.log, answer, '\r')

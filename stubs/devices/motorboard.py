#!/usr/bin/env python3
"""Stands in for the printer's motor board (a G-code controller on a USB serial port), on a
pseudo-terminal. Prints the pty's slave path on its first line: open it as the serial port.
Replies, each ending in CR LF: `ok` to each line it carries out, to `$h` only after the homing
delay; `error: ...` to a move beyond its travel or to a line it doesn't know.
Each line received is appended to --log. Exits when its stdin closes."""
import argparse, re, time
from ptydevice import serve

ap = argparse.ArgumentParser()
ap.add_argument('--log', required=True)
ap.add_argument('--homing', type=float, default=2.0, help='homing time, seconds')
ap.add_argument('--travel-x', type=float, default=200.0, help='mm')
ap.add_argument('--travel-z', type=float, default=94.0, help='mm')
a = ap.parse_args()

travel = {'X': a.travel_x, 'Z': a.travel_z}
pos = {'X': 0.0, 'Z': 0.0}
relative = False
reMove = re.compile(r'G1 ([XZ])(-?\d+(?:\.\d+)?) F\d+$')

def answer(line):
	global relative
	if line == '$h':
		time.sleep(a.homing)
		pos.update(X=0.0, Z=0.0)
		return 'ok'
	if line in ('G90', 'G91'):
		relative = line == 'G91'
		return 'ok'
	if line == 'G21':
		return 'ok'
	m = reMove.match(line)
	if not m:
		return 'error: Unsupported command'
	axis, v = m.group(1), float(m.group(2))
	to = round(pos[axis] + v if relative else v, 6)
	if not 0 <= to <= travel[axis]:
		return 'error: %s travel exceeded' % axis
	pos[axis] = to
	return 'ok'

serve(a.log, answer, '\r\n')

"""The pseudo-terminal loop that the device stand-ins beside this file share: prints the pty's slave
path on its first line, then answers each line received with answer(line) + eol and appends the line
to the log. Ends when stdin closes."""
import os, pty, re, select, sys, tty

def serve(log, answer, eol):
	try:
		os.nice(-10)	# a device answers within the few ms the program waits, however busy the machine
	except OSError:
		pass
	master, slave = pty.openpty()
	tty.setraw(slave)	# no echo; the slave stays open so the pty lives while the port closes and reopens
	print(os.ttyname(slave), flush=True)
	buf = b''
	with open(log, 'a') as f:
		while True:
			r = select.select([master, sys.stdin], [], [])[0]
			if sys.stdin in r and not os.read(sys.stdin.fileno(), 1024):
				break
			if master in r:
				*lines, buf = re.split(rb'[\r\n]', buf + os.read(master, 1024))
				for l in filter(None, (l.decode().strip() for l in lines)):
					print(l, file=f, flush=True)
					os.write(master, (answer(l) + eol).encode())

#!/bin/sh
# Stand-in for the package's start script (the real baslat.bat belongs to the larger package),
# for running the launcher on this machine. It only records that it was started, by writing its
# working directory to baslat.started there; it reads or checks no key.
pwd > baslat.started

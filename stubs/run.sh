#!/usr/bin/env bash
# Sets up the stand-ins of stubs/ in run/ and starts AdapterCheck there (`stubs/run.sh`), or runs
# the tests against them (`stubs/run.sh test`); stops what it started at the end.
# Ports, in the order they are plugged in: COM5 emulator stand-in (firmware 2.7), COM3 hardware
# stand-in (firmware 3.1), COM4 with nothing answering, COM6 older-layout stand-in; for the tests
# also COM9, whose device end dev9 the tests write themselves. Each port is a pty pair made by
# socat: the program opens COMn, the stand-in devN.
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
run=$top/run
rm -rf "$run"
mkdir -p "$run"
dotnet build "$top/src" -v q -nologo
cp "$top/src/bin/Debug/net48/AdapterCheck.exe" "$run/"
gcc -shared -fPIC -O2 -o "$run/libmodemlines.so" "$top/stubs/modemlines.c" -ldl
mcs -nologo -r:"$run/AdapterCheck.exe" -out:"$run/DongleStandIn.exe" "$top/stubs/DongleStandIn.cs"
mcs -nologo -out:"$run/UsbDriverCheck.exe" "$top/stubs/UsbDriverCheck.cs"
export MONO_REGISTRY_PATH=$run/registry MONO_IOMAP=all ADAPTERCHECK_RUN=$run
cd "$run"

pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
trap 'exit 1' INT TERM

# port N [stand-in arguments]: a pty pair COMn/devN, and the dongle stand-in on devN, which
# registers COMn in the registry before the next port is plugged in.
port() {
	socat "pty,rawer,link=COM$1" "pty,rawer,link=dev$1" & pids+=($!)
	timeout 10 sh -c "until [ -e COM$1 ] && [ -e dev$1 ]; do sleep 0.1; done"
	[ $# -gt 1 ] || return 0
	mono DongleStandIn.exe "dev$1" "COM$1" "${@:2}" > "COM$1.log" 2>&1 & pids+=($!)
	timeout 10 sh -c "until grep -q 'plugged in' COM$1.log; do sleep 0.1; done"
}
port 5 1 2.7 1122334455
port 3 0 3.1 0A0B020C0D
port 4 --mute
port 6 0 1.0 6666666666 --old
tail -n +1 -f COM*.log & pids+=($!)

export LD_PRELOAD=$run/libmodemlines.so
if [ "${1:-}" = test ]; then
	port 9
	dotnet test "$top/tests" -nologo
elif [ -n "${DISPLAY:-}" ]; then
	mono AdapterCheck.exe
else
	xvfb-run -a mono AdapterCheck.exe
fi

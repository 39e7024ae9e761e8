#!/usr/bin/env bash
# Stand-in for five USB serial adapters, which this machine lacks: starts five stand-in pods linked as
# /dev/ttyUSB0 to /dev/ttyUSB4 and runs the given command in a private mount namespace (as root) where
# /sys/class/tty lists just those five, so that SerialPort.GetPortNames finds them.
# Usage: bash stubs/five-pods.sh COMMAND [ARGUMENTS...]
set -e
here=$(cd "$(dirname "$0")" && pwd)
dotnet build "$here/Pod" -nologo -v q >/dev/null
sys=$(mktemp -d)
pids=()
trap 'kill "${pids[@]}" 2>/dev/null; wait; rm -rf "$sys"' EXIT
for i in 0 1 2 3 4; do
  mkdir -p "$sys/ttyUSB$i/device/tty"
  dotnet "$here/Pod/bin/Debug/net10.0/StandInPod.dll" "/dev/ttyUSB$i" </dev/null >"$sys/pod$i" &
  pids+=($!)
done
for i in 0 1 2 3 4; do
  until [ -s "$sys/pod$i" ]; do kill -0 "${pids[$i]}"; sleep 0.1; done
done
unshare -m sh -c 'mount --bind "$0" /sys/class/tty && exec "$@"' "$sys" "$@"

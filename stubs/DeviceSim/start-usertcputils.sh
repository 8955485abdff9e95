#!/bin/sh
# Starts a socat pty pair, the device stand-in (DeviceSim) on one end and UserTCPUtils on the other:
#   stubs/DeviceSim/start-usertcputils.sh <tcp-port>
# `nc 127.0.0.1 <tcp-port>` then talks to the simulated meter's Lua console, which echoes what is
# typed. Ctrl-C stops all three.
set -e
port=${1:?Usage: $0 <tcp-port>}
root=$(cd "$(dirname "$0")/../.." && pwd)
dotnet build -v q -nologo "$root/stubs/DeviceSim"
dotnet build -v q -nologo "$root/UserTCPUtils"
dir=$(mktemp -d)
trap 'rm -rf "$dir"; kill $sim_pid $socat_pid 2>/dev/null' EXIT
trap 'exit 130' INT TERM
socat pty,raw,echo=0,link="$dir/host" pty,raw,echo=0,link="$dir/device" &
socat_pid=$!
while [ ! -e "$dir/host" ] || [ ! -e "$dir/device" ]; do sleep 0.1; done
dotnet "$root/stubs/DeviceSim/bin/Debug/net10.0/DeviceSim.dll" "$dir/device" >"$dir/device.log" &
sim_pid=$!
until grep -q ready "$dir/device.log"; do kill -0 $sim_pid; sleep 0.1; done
echo "Simulated meter on $dir/device; its log: $dir/device.log"
dotnet "$root/UserTCPUtils/bin/Debug/net10.0/UserTCPUtils.dll" -s "$dir/host" -t "$port"

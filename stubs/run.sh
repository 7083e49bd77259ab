#!/usr/bin/env bash
# Starts the stand-ins of stubs/ on 127.0.0.1, then the program under Xvfb with the given switches.
# Their data and a copy of stubs/settings live in $JT_WORK (default /tmp/jt-work); the program gets
# /A: for that copy unless the switches name a settings folder of their own.
set -e
top=$(cd "$(dirname "$0")/.." && pwd)
work=${JT_WORK:-/tmp/jt-work}
mkdir -p "$work/settings"
[ -f "$work/settings/CMSettings.xml" ] || sed "s|@WORK@|$work|g" "$top/stubs/settings/CMSettings.xml" > "$work/settings/CMSettings.xml"

dotnet "$top/stubs/SqlServer/bin/Debug/net10.0/SqlServerStandIn.dll" 14330 "$work/sql" > "$work/sqlserver.log" 2>&1 &
pids=$!
trap 'kill $pids 2>/dev/null' EXIT
for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/14330) 2>/dev/null && break; sleep 0.2; done

settings="/A:$work/settings"
for a in "$@"; do case "${a^^}" in /A:*) settings="";; esac; done
cd "$top/003_TalveRaJalbeTec/bin/Debug"
MONO_IOMAP=all xvfb-run -a -s "-screen 0 1024x768x24" mono TalveRa.JalbeTec.exe $settings "$@"

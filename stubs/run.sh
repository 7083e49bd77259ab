#!/usr/bin/env bash
# Starts the stand-ins of stubs/ on 127.0.0.1, then the program under Xvfb with the given switches.
# Their data and a copy of stubs/settings live in $JT_WORK (default /tmp/jt-work); the program gets
# /A: for that copy unless the switches name a settings folder of their own.
set -e
top=$(cd "$(dirname "$0")/.." && pwd)
work=${JT_WORK:-/tmp/jt-work}
mkdir -p "$work/settings"
[ -f "$work/settings/CMSettings.xml" ] || sed "s|@WORK@|$work|g" "$top/stubs/settings/CMSettings.xml" > "$work/settings/CMSettings.xml"

# A portal site DEMO (VERSION: normalised calls, compression, merge), an update file naming this
# version, and a placeholder for the installer that it names.
mkdir -p "$work/portal/DEMO/settings" "$work/portal/JalbeTec"
[ -f "$work/portal/DEMO/settings/VERSION.txt" ] || echo "1.00.000 3.00.000|1.04.000|N" > "$work/portal/DEMO/settings/VERSION.txt"
[ -f "$work/portal/JalbeTec/JalbeTecUpdate.txt" ] || printf '[JalbeTec Update]\r\nName = CM Web Shop Link\r\nProductVersion = 1.0.0.0\r\nURL = http://127.0.0.1:8085/JalbeTec/JalbeTecSetup.exe\r\n' > "$work/portal/JalbeTec/JalbeTecUpdate.txt"
[ -f "$work/portal/JalbeTec/JalbeTecSetup.exe" ] || echo "Stand-in for the installer (stubs/run.sh): a placeholder file, not an installer." > "$work/portal/JalbeTec/JalbeTecSetup.exe"

dotnet "$top/stubs/SqlServer/bin/Debug/net10.0/SqlServerStandIn.dll" 14330 "$work/sql" > "$work/sqlserver.log" 2>&1 &
pids=$!
dotnet "$top/stubs/WebPortal/bin/Debug/net10.0/WebPortalStandIn.dll" 8085 "$work/portal" > "$work/webportal.log" 2>&1 &
pids="$pids $!"
dotnet "$top/stubs/SmtpSink/bin/Debug/net10.0/SmtpSinkStandIn.dll" 8025 "$work/mail" > "$work/smtp.log" 2>&1 &
pids="$pids $!"
trap 'kill $pids 2>/dev/null' EXIT
for p in 14330 8085 8025; do
  for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/$p) 2>/dev/null && break; sleep 0.2; done
done

settings="/A:$work/settings"
for a in "$@"; do case "${a^^}" in /A:*) settings="";; esac; done
cd "$top/TalveRa.JalbeTec/bin/Debug"
MONO_IOMAP=all xvfb-run -a -s "-screen 0 1024x768x24" mono TalveRa.JalbeTec.exe $settings "$@"

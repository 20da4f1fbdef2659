#!/bin/bash
# Starts a WVL2 unit stand-in on loopback, then WVL2 Explorer (inside Xvfb when there is no display).
cd "$(dirname "$0")" || exit 1
dotnet build WVL2Explorer.sln -nologo -v q -clp:ErrorsOnly || exit 1
# Mono runs each registered wait (WvlListenerDiag has four) on a thread-pool thread, and the pool
# grows slowly from one thread a core: WvlCommTcp's 100 ms connect then times out. A larger pool
# minimum avoids that.
export MONO_THREADS_PER_CPU=8
mkdir -p "${TMPDIR:-/tmp}/wvl2-files"
mono stubs/Wvl2Device/bin/Debug/net48/Wvl2Device.exe --address 127.0.0.1 --files "${TMPDIR:-/tmp}/wvl2-files" &
unit=$!
trap 'kill $unit' EXIT
program=Dorvodor.WVL2.GUI/bin/Debug/net48/Dorvodor.WVL2.GUI.exe
if [ -n "$DISPLAY" ]; then mono "$program"; else xvfb-run -a mono "$program"; fi

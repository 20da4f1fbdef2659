#!/bin/bash
# Builds the whole tree, runs the tests under Mono inside Xvfb and ends with "N passed, N failed".
# Exits non-zero when the build or a test fails, or when no test ran.
cd "$(dirname "$0")/.." || exit 1
dotnet build WVL2Explorer.sln -nologo -v q -clp:ErrorsOnly || exit 1

packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
# Mono runs each registered wait (WvlListenerDiag has four) on a thread-pool thread, and the pool
# grows slowly from one thread a core: WvlCommTcp's 100 ms connect then times out. A larger pool
# minimum avoids that.
export MONO_THREADS_PER_CPU=8
# WvlManager keeps its INI under LocalApplicationData, which Mono takes from XDG_DATA_HOME.
export XDG_DATA_HOME=$(mktemp -d)
results="$XDG_DATA_HOME/results.xml"

xvfb-run -a mono "$runner" tests/bin/Debug/net48/Dorvodor.WVL2.Tests.dll -noshadow -xml "$results"
status=$?

total=$(grep -o 'total="[0-9]*"' "$results" 2>/dev/null | head -1 | tr -dc 0-9)
failed=$(grep -o 'failed="[0-9]*"' "$results" 2>/dev/null | head -1 | tr -dc 0-9)
skipped=$(grep -o 'skipped="[0-9]*"' "$results" 2>/dev/null | head -1 | tr -dc 0-9)
total=${total:-0}; failed=${failed:-0}; skipped=${skipped:-0}
echo "$((total - failed - skipped)) passed, $failed failed"
[ "$status" -eq 0 ] && [ "$failed" -eq 0 ] && [ "$total" -gt 0 ]

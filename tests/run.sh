#!/bin/bash
# Builds the solution and runs the xunit tests under Mono; the last line is "N passed, N failed".
set -o pipefail
cd "$(dirname "$0")/.."
rm -f bin/DDSCore.Tests.dll.config   # the tests change their copy of conf/App.config: start from the shipped one
dotnet build DDSCore.sln -c Release -nologo -v q || exit 1
RUNNER=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
cd bin
LOG=$(mktemp)
MONO_IOMAP=all mono "$RUNNER" DDSCore.Tests.dll -noshadow -parallel none "$@" | tee "$LOG"
RC=$?
TOTAL=$(grep -oP 'Total: \K[0-9]+' "$LOG" | tail -1)
FAILED=$(( $(grep -oP 'Failed: \K[0-9]+' "$LOG" | tail -1) + $(grep -oP 'Errors: \K[0-9]+' "$LOG" | tail -1) ))
SKIPPED=$(grep -oP 'Skipped: \K[0-9]+' "$LOG" | tail -1)
echo "$(( ${TOTAL:-0} - FAILED - ${SKIPPED:-0} )) passed, $FAILED failed"
exit $RC

#!/usr/bin/env bash
# Builds every part and runs the tests under Mono. Exit code 0 when the build succeeds and all
# tests pass.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build BookDesigner.sln -nologo -v:q
runner=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
out=$(mktemp)
status=0
MONO_IOMAP=all mono "$runner" tests/Tests/bin/Debug/net48/Tests.dll | tee "$out" || status=$?
# the plain closing line: N passed, N failed
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$out" |
  awk '{ print "tests: " ($1-$2-$3-$4) " passed, " ($2+$3) " failed, " $4 " skipped" }'
exit $status

#!/usr/bin/env bash
# Builds every part that compiles, prints BookEditor's remaining compile errors, and runs the tests
# under Mono. Exit code 0 when the builds succeed and all tests pass.
set -euo pipefail
cd "$(dirname "$0")/.."
for p in 004_fitPDFLib/fitPDFLib.csproj 001_BackIllustMake/BackIllustMake.csproj 003_PDFController32/PDFController32.csproj stubs/C1.WPF/C1.WPF.csproj \
         stubs/WaterTrans.TypeLoader/WaterTrans.TypeLoader.csproj stubs/Xceed.Wpf.Toolkit/Xceed.Wpf.Toolkit.csproj tests/Tests/Tests.csproj; do
  dotnet build "$p" -nologo -v:q
done
echo "BookEditor does not compile yet; its remaining errors:"
../shared/tools/all-errors 002_fitBookDesigner/BookEditor.csproj --summary | tail -n 25 || true
runner=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
out=$(mktemp)
status=0
MONO_IOMAP=all mono "$runner" tests/Tests/bin/Debug/net48/Tests.dll | tee "$out" || status=$?
# the plain closing line: N passed, N failed
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$out" |
  awk '{ print "tests: " ($1-$2-$3-$4) " passed, " ($2+$3) " failed, " $4 " skipped" }'
exit $status

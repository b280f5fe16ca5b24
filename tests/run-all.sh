#!/usr/bin/env bash
# Builds the solution, runs the .NET suite (Core and service) and the Mono suite (tray, under Xvfb),
# and ends with one line "N passed, N failed". Exits non-zero when the build or any test fails.
set -uo pipefail
cd "$(dirname "$0")/.."

dotnet build SybeLio.sln -nologo -v q || exit 1

results=$(mktemp -d)
dotnet test tests/SybeLio.Tests/SybeLio.Tests.csproj --no-build -nologo \
    --logger "trx;LogFileName=service.trx" --results-directory "$results"
net_status=$?

packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
xvfb-run -a mono "$runner" tests/SybeLio.Tray.Tests/bin/Debug/net48/SybeLio.Tray.Tests.dll \
    -noappdomain -xml "$results/tray.xml"
tray_status=$?

count() { grep -o "$2=\"[0-9]*\"" "$1" 2>/dev/null | head -n 1 | grep -o '[0-9]*' || echo 0; }
passed=$(( $(count "$results/service.trx" passed) + $(count "$results/tray.xml" passed) ))
failed=$(( $(count "$results/service.trx" failed) + $(count "$results/tray.xml" failed) ))
if [ "$net_status" -ne 0 ] || [ "$tray_status" -ne 0 ]; then
    [ "$failed" -gt 0 ] || failed=1
fi
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]

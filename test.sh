#!/usr/bin/env bash
# Builds the program and its tests, then runs every test under Mono inside a virtual X display.
# On a new machine it first installs what is missing from Debian's packages.
set -euo pipefail
cd "$(dirname "$0")"

./setup.sh tests/LomoType.Tests/LomoType.Tests.csproj
runner="$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"

# Settings and the log go to a scratch folder, not the user's own.
export XDG_CONFIG_HOME="$(mktemp -d)"
export MONO_IOMAP=all
log="$(mktemp)"
run_tests() {
    status=0
    xvfb-run -a -s "-screen 0 1280x1024x24" mono "$runner" tests/LomoType.Tests/bin/Release/net48/LomoType.Tests.dll -noappdomain 2>&1 | tee "$log" || status=$?
}
run_tests
# On a single busy CPU, Mono's Windows Forms now and then fails its first connection to a
# display that is up; that failure stays for the whole process, so the run starts over once.
if [ "$status" -ne 0 ] && grep -q "Could not open display" "$log"; then
    echo "Mono could not open the virtual display; running the tests again."
    run_tests
fi
# xunit's summary line, restated as "N passed, N failed".
awk -F'[:,]' '/Total:/ { print $2 - $4 - $6 - $8 " passed, " $6 + $4 " failed, " $8 + 0 " skipped" }' "$log" | tail -1
exit $status

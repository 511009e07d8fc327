#!/usr/bin/env bash
# Builds the solution and runs all tests under Mono (xvfb-run gives WinForms a display).
# Extra arguments go to the xunit console runner, e.g. ./test.sh -class GalbeTor.Tests.AppInfoTests
set -eo pipefail
cd "$(dirname "$0")"
dotnet build GalbeTor.sln -nologo -v q -clp:ErrorsOnly
export MONO_IOMAP=all
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe)
# The tests write the program's settings, disk list and registry: they get a home of their own.
export HOME=$(mktemp -d)
unset XDG_CONFIG_HOME
trap 'rm -rf "$HOME"' EXIT
status=0
xvfb-run -a -f "$HOME/.Xauthority" mono "$runner" tests/GalbeTor.Tests/bin/Debug/net48/GalbeTor.Tests.dll -noshadow -parallel none "$@" | tee "$HOME/tests.log" || status=$?
awk -F'[:,] *' '/Total: [0-9]+/ { print $2 - $4 - $6 - $8 " passed, " $4 + $6 " failed, " $8 " skipped" }' "$HOME/tests.log"
exit $status

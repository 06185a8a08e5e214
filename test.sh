#!/usr/bin/env bash
# Builds the library and runs its tests under Mono; installs the Debian packages it lacks first.
set -euo pipefail
cd "$(dirname "$0")"
missing=""
for package in mono-complete xvfb xauth; do
	dpkg -s "$package" >/dev/null 2>&1 || missing="$missing $package"
done
if [ -n "$missing" ]; then
	apt-get update -qq
	DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi
dotnet build tests/Elrevia.Data.Web.Eco.Tests.csproj -c Release -nologo -v q
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
status=0
xvfb-run -a mono "$runner" tests/bin/Release/net48/Elrevia.Data.Web.Eco.Tests.dll -noappdomain -xml tests/bin/results.xml || status=$?
python3 - <<'PY'
import xml.etree.ElementTree as ET
a = ET.parse("tests/bin/results.xml").getroot().find("assembly")
print(f"{a.get('passed')} passed, {int(a.get('failed')) + int(a.get('errors'))} failed, {a.get('skipped')} skipped")
PY
exit $status

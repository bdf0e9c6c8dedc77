#!/usr/bin/env bash
# Builds the whole solution and runs every test, with the local Dovecot and CUPS that the tests use.
set -euo pipefail
cd "$(dirname "$0")/.."
state=${FAXASSIST_STATE:-/tmp/faxassist-services}
bash scripts/services.sh start "$state"
trap 'bash scripts/services.sh stop "$state"' EXIT
source "$state/env"
dotnet build FaxAssist.slnx
dotnet test tests/FaxAssist.Tests/FaxAssist.Tests.csproj --no-build

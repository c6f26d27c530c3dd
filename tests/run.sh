#!/usr/bin/env bash
# The one command that builds everything and runs all tests: starts the loopback test servers
# (installing what is missing), runs the whole solution's tests, and stops what it started.
set -euo pipefail
cd "$(dirname "$0")/.."
bash tests/servers.sh start
trap 'bash tests/servers.sh stop' EXIT
dotnet test RenveNex.sln "$@"

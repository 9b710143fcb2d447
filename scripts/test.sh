#!/usr/bin/env bash
# Builds, starts the stack on a fresh database, runs the tests in tests/, and stops the stack.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
exec "$root/scripts/start.sh" --fresh dotnet test "$root/tests" -nologo

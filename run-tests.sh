#!/usr/bin/env bash
# Builds the whole solution and runs every test. Installs what is missing on a clean machine.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build DradaTo.slnx
dotnet test DradaTo.slnx --no-build

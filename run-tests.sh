#!/usr/bin/env bash
# Builds the whole solution and runs every test. Installs what is missing on a clean machine.
set -euo pipefail
cd "$(dirname "$0")"

# The installer (net48 Windows Forms) runs under Mono and Xvfb; gcc builds its Shell stand-in.
missing=$(for package in mono-devel libgdiplus xvfb xauth gcc; do dpkg -s "$package" >/dev/null 2>&1 || echo "$package"; done)
if [ -n "$missing" ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi
gcc -shared -fPIC -O2 -o stubs/ole32/libole32.so stubs/ole32/ole32.c

dotnet build DradaTo.slnx
# The installer tests install into a temporary HOME; dotnet and NuGet keep the real one. Xvfb gives
# the installer window's test a display.
export DOTNET_CLI_HOME="${DOTNET_CLI_HOME:-$HOME}" NUGET_PACKAGES="${NUGET_PACKAGES:-$HOME/.nuget/packages}"
test_home=$(mktemp -d)
trap 'rm -rf "$test_home"' EXIT
HOME="$test_home" XDG_DATA_HOME="$test_home/.local/share" LD_LIBRARY_PATH="$PWD/stubs/ole32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" \
  xvfb-run -a dotnet test DradaTo.slnx --no-build

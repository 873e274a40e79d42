#!/usr/bin/env bash
# Publishes the WPF app, zips it as payload.zip beside DradaToSetup.exe, builds the Shell stand-in
# (stubs/ole32) and starts the setup under Mono on the display, or under xvfb-run where there is none.
set -euo pipefail
cd "$(dirname "$0")/.."

# xdg-utils: for the setup's last step, opening the app, Mono's shell execute looks for xdg-open.
missing=$(for package in mono-devel libgdiplus xvfb xauth gcc xdg-utils; do dpkg -s "$package" >/dev/null 2>&1 || echo "$package"; done)
if [ -n "$missing" ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi

rm -rf publish/DradaTo publish/setup
dotnet publish DradaTo.Windows -r win-x64 --self-contained false -o publish/DradaTo
dotnet build DradaTo.Installer -o publish/setup
(cd publish/DradaTo && python3 -m zipfile -c ../setup/payload.zip *)
gcc -shared -fPIC -O2 -o stubs/ole32/libole32.so stubs/ole32/ole32.c
export LD_LIBRARY_PATH="$PWD/stubs/ole32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"

# Mono has no Start menu folder, so the setup puts Programs/DradaTo.lnk in its working folder.
cd publish/setup
if [ -n "${DISPLAY:-}" ]; then mono DradaToSetup.exe; else xvfb-run -a mono DradaToSetup.exe; fi

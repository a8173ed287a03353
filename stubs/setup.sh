#!/usr/bin/env bash
# Lays out app/ as a user has the launcher installed, with the stand-ins of stubs/ for what only
# Windows and the rest of the product have (README.md names each). Safe to run twice.
set -euo pipefail
cd "$(dirname "$0")/.."
if ! command -v mono >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-runtime
fi
if [ ! -x .tools/pwsh ]; then
    dotnet tool install --tool-path .tools PowerShell --version 7.6.10
fi
ln -sf pwsh .tools/powershell.exe
dotnet build src -c Release -o app
gcc -shared -fPIC -O2 -o app/libuser32.so stubs/user32.c
cp -r stubs/brainshell_native stubs/scripts app/
python3 stubs/wheels.py app/wheelhouse
# The WebView2 runtime's registration for the current user, in Mono's registry.
key="$HOME/.mono/registry/CurrentUser/software/microsoft/edgeupdate/clients/{f3017226-fe2a-4295-8bdf-00c3a9a7e4c5}"
mkdir -p "$key"
echo '<values><value name="pv" type="string">1.0.0.0</value></values>' > "$key/values.xml"

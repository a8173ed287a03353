#!/usr/bin/env bash
# Starts the launcher from app/ as a user would: Python 3.12 and PowerShell (.tools) first on PATH.
cd "$(dirname "$0")/.."
export PATH="$(pyenv prefix 3.12)/bin:$PWD/.tools:$PATH" MONO_IOMAP=all
exec mono app/DesktopLauncher.exe
